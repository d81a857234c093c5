using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Shared.Exceptions;
using Weltetor.Wildcat.Shared.Services;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using Serilog;
using System;
using System.Linq;
using System.Text;
using ILogger = Serilog.ILogger;

namespace Weltetor.Wildcat.Archive.Communication.Client
{
    /// <summary>
    /// Abstract base class for gRPC clients.
    /// </summary>
    public abstract class BaseClient : IDisposable
    {
        /// <summary>
        /// The gRPC channel.
        /// </summary>
        protected GrpcChannel _grpcChannel;

        /// <summary>
        /// The client options.
        /// </summary>
        private readonly ClientOptions _options;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseClient"/> class.
        /// </summary>
        /// <param name="options">The client options.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">Thrown when options are null.</exception>
        public BaseClient(IOptions<ClientOptions> options, ILogger logger)
        {
            // Checked before anything reads options, so a null argument fails here instead of with
            // a NullReferenceException on Value.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            _options = options.Value;

            // This is a static setting, so it applies to every client the factory creates in the
            // process, not just this one.
            GrpcClientFactory.AllowUnencryptedHttp2 = true;
            // One channel per client instance, shared by all its calls and released in Dispose.
            _grpcChannel = GrpcChannel.ForAddress(_options.Host);
            _logger = logger;
        }

        /// <summary>
        /// Disposes the client.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here; suppressing it keeps the pattern correct for derived
            // types that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the call context.
        /// </summary>
        /// <param name="correlationIdProvider">The correlation ID provider.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The call context.</returns>
        protected CallContext GetCallContext(IXCorrelationIdProvider correlationIdProvider, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Built on every call from the current options, e.g. UserName "a" and Password "b"
            // give "a:b", sent as "Basic YTpi". Characters outside ASCII are encoded as '?'.
            var basicAuthToken = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_options.UserName}:{_options.Password}"));
            var headers = new Metadata();
            headers.Add("Authorization", $"Basic {basicAuthToken}");

            // The header is sent only when a correlation ID exists; otherwise the call carries the
            // authorization header alone.
            if (correlationIdProvider.CorrelationId.HasValue)
            {
                headers.Add("X-Correlation-Id", correlationIdProvider.CorrelationId.ToString());
            }

            // The timeout is applied as cancellation rather than as a gRPC deadline, so on expiry
            // the call ends the same way as when the caller cancels. A zero timeout cancels at
            // once.
            var timeoutCts = new CancellationTokenSource();
            timeoutCts.CancelAfter(timeout);

            // The call stops on whichever fires first, the timeout or the caller's token.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

            return new CallContext(new CallOptions(headers: headers, cancellationToken: linkedCts.Token));
        }

        /// <summary>
        /// Executes a call with error handling.
        /// </summary>
        /// <typeparam name="T">The type of the result.</typeparam>
        /// <param name="call">The call to execute.</param>
        /// <returns>The result of the call.</returns>
        protected async Task<T> ExecuteWithErrorHandlingAsync<T>(Func<Task<T>> call)
        {
            try
            {
                // Awaited inside the try so faults of the returned task are caught below, not only
                // synchronous throws.
                return await call();
            }
            catch (RpcException rpcException)
            {
                // Throws a mapped exception when the server sent an application error trailer;
                // otherwise it only logs and returns, and the generic 424 below is thrown.
                HandleRpcException(rpcException);
                throw new RequestException(HttpStatusCode.FailedDependency, rpcException.Message);
            }
            catch (Exception ex)
            {
                // Exceptions thrown from the RpcException clause above are not caught by this
                // clause, so only non-RPC failures are logged here; throw; keeps the original
                // stack.
                _logger.Error(ex, "Error executing call");
                throw;
            }
        }

        /// <summary>
        /// Executes a call with error handling.
        /// </summary>
        /// <param name="call">The call to execute.</param>
        /// <returns>The task representing the call.</returns>
        protected async Task ExecuteWithErrorHandlingAsync(Func<Task> call)
        {
            try
            {
                await call();
            }
            catch (RpcException rpcException)
            {
                // Same mapping as in the generic overload.
                HandleRpcException(rpcException);
                throw new RequestException(HttpStatusCode.FailedDependency, rpcException.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error executing call");
                throw;
            }
        }

        /// <summary>
        /// Disposes the client resources.
        /// </summary>
        /// <param name="disposing">Indicates whether the dispose is called explicitly.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _grpcChannel?.Dispose();
            }
        }

        /// <summary>
        /// Handles the RPC exception.
        /// </summary>
        /// <param name="rpcException">The RPC exception.</param>
        private void HandleRpcException(RpcException rpcException)
        {
            // Metadata keys are stored in lower case, so the key must be matched in lower case.
            // FirstOrDefault yields null when the trailer is absent.
            var meta = rpcException.Trailers.FirstOrDefault(m => m.Key == "applicationexception");
            if (meta != null)
            {
                // The trailer value is JSON for an ExceptionModel.
                var exceptionModel = JsonConvert.DeserializeObject<ExceptionModel>(meta.Value);
                switch (rpcException.StatusCode)
                {
                    case StatusCode.Cancelled:
                        // HttpStatusCode has no named member for 499, hence the cast.
                        throw new RequestException((HttpStatusCode)499, exceptionModel.Message);
                    case StatusCode.InvalidArgument:
                        throw new BadRequestException(exceptionModel.ErrorCode, exceptionModel.Message, exceptionModel.AdditionalData);
                    case StatusCode.Unauthenticated:
                        throw new UnauthorizedException(exceptionModel.Message);
                    case StatusCode.NotFound:
                        throw new NotFoundException(exceptionModel.ErrorCode, exceptionModel.Message);
                    case StatusCode.Unavailable:
                        // For this status the trailer must carry Timeout; reading Value on a null
                        // Timeout throws InvalidOperationException.
                        throw new LockedException(exceptionModel.ObjectId, exceptionModel.ObjectType, exceptionModel.Timeout.Value);
                    default:
                        // Any other status keeps the whole model on the exception.
                        throw new RequestException(HttpStatusCode.FailedDependency, exceptionModel.Message, exceptionModel);
                }
            }

            // Reached only without the trailer; the caller then throws the generic 424.
            _logger.Error(rpcException, "Error executing call");
        }
    }

    /// <summary>
    /// Options for the client.
    /// </summary>
    public class ClientOptions
    {
        /// <summary>
        /// Gets or sets the host URL.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the timeout value in seconds.
        /// </summary>
        public double TimeOut { get; set; }
    }

    /// <summary>
    /// Model for exception data.
    /// </summary>
    public class ExceptionModel
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        public Guid ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets additional data.
        /// </summary>
        public object AdditionalData { get; set; }

        /// <summary>
        /// Gets or sets the object ID.
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// Gets or sets the object type.
        /// </summary>
        public Type ObjectType { get; set; }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        public TimeSpan? Timeout { get; set; }
    }
}
