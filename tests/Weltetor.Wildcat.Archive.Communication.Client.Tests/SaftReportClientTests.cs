using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ArchiveServer;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ProtoBuf.Grpc;
using Serilog.Core;
using Weltetor.Wildcat.Archive.Communication.Client.SaftReport;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport.V0.Queries.SaftEvents;
using Weltetor.Wildcat.Shared.Exceptions;
using Weltetor.Wildcat.Shared.Services;
using Xunit;

namespace Weltetor.Wildcat.Archive.Communication.Client.Tests
{
    /// <summary>Tests <see cref="SaftReportClient"/> against the stand-in Archive server.</summary>
    public class SaftReportClientTests
    {
        /// <summary>The events of one outlet from start to end, both included, come back in date order.</summary>
        [Fact]
        public async Task GetSaftEvents_ReturnsTheOutletsEventsInTheRange()
        {
            // DisposeAsync stops the server and frees its port even when an assertion throws.
            await using (var server = await StartAsync<SaftEventService>())
            {
                var response = await GetSaftEventsAsync(server.Urls.Single(), "wildcat", new DateTime(2026, 3, 1, 9, 15, 0), new DateTime(2026, 3, 3, 12, 40, 0));

                Assert.Equal(new[] { "Till 1 opened", "Refund of receipt 1037", "Receipt 1042, 18.50 EUR" }, response.Events.Select(e => e.Description));
            }
        }

        /// <summary>The server's refusals come back as the Wildcat exceptions, with the server's error code.</summary>
        [Fact]
        public async Task GetSaftEvents_WrongPasswordOrStartAfterEnd_ThrowsUnauthorizedOrBadRequest()
        {
            await using (var server = await StartAsync<SaftEventService>())
            {
                await Assert.ThrowsAsync<UnauthorizedException>(() => GetSaftEventsAsync(server.Urls.Single(), "wrong"));
                var exception = await Assert.ThrowsAsync<BadRequestException>(() => GetSaftEventsAsync(server.Urls.Single(), "wildcat", DateTime.MaxValue, DateTime.MinValue));

                Assert.Equal(SaftEventService.InvalidRangeErrorCode, exception.ErrorCode);
            }
        }

        /// <summary>An RPC failure without an applicationexception trailer comes back as FailedDependency.</summary>
        [Fact]
        public async Task GetSaftEvents_NoServer_ThrowsFailedDependency()
        {
            // Port 1 on loopback is taken to have no listener. The call then fails without an
            // applicationexception trailer.
            var exception = await Assert.ThrowsAsync<RequestException>(() => GetSaftEventsAsync("http://127.0.0.1:1", "wildcat"));

            Assert.Equal(HttpStatusCode.FailedDependency, exception.StatusCode);
        }

        /// <summary>The status code of a failure with an applicationexception trailer picks the exception.</summary>
        [Theory]
        [InlineData(StatusCode.Cancelled, typeof(RequestException), (HttpStatusCode)499)]
        [InlineData(StatusCode.NotFound, typeof(NotFoundException), HttpStatusCode.NotFound)]
        [InlineData(StatusCode.Unavailable, typeof(LockedException), HttpStatusCode.Locked)]
        [InlineData(StatusCode.Internal, typeof(RequestException), HttpStatusCode.FailedDependency)]
        public async Task GetSaftEvents_ServerFailure_ThrowsMappedException(StatusCode statusCode, Type exceptionType, HttpStatusCode httpStatusCode)
        {
            // This is static because the server creates the service itself. xUnit runs one class's
            // tests one at a time, so the cases do not overwrite each other mid-call.
            FailingSaftEventService.StatusCode = statusCode;
            await using (var server = await StartAsync<FailingSaftEventService>())
            {
                // The empty password does no harm because FailingSaftEventService never checks
                // credentials. ThrowsAnyAsync accepts subclasses, so the exact type is checked
                // below.
                var exception = await Assert.ThrowsAnyAsync<RequestException>(() => GetSaftEventsAsync(server.Urls.Single(), ""));

                Assert.IsType(exceptionType, exception);
                Assert.Equal(httpStatusCode, exception.StatusCode);
            }
        }

        /// <summary>Starts the stand-in server, serving <typeparamref name="TService"/>, on a free loopback port.</summary>
        private static async Task<WebApplication> StartAsync<TService>()
            where TService : class, ISaftEventService
        {
            // Port 0 lets the OS pick a free port. After start, Urls holds the bound address that
            // Single() reads.
            var server = Program.Build<TService>(new[] { "--urls", "http://127.0.0.1:0" });
            await server.StartAsync();
            return server;
        }

        /// <summary>Asks the host for an outlet's events through a client that is disposed after the call.</summary>
        private static async Task<SaftEventsQueryResponse> GetSaftEventsAsync(string host, string password, DateTime start = default, DateTime end = default)
        {
            // Only the password varies between tests. The user name stays the same.
            var options = Options.Create(new ClientOptions { Host = host, UserName = "archive", Password = password, TimeOut = 10 });
            // Logger.None discards the client's log output.
            using (var client = new SaftReportClient(options, Logger.None))
            {
                // The outlet ID must match the configured events. Both dates default to
                // DateTime.MinValue, which are equal, so the range check passes.
                return await client.GetSaftEvents(new Guid("6f1c2a9e-3b7d-4c1a-9e2f-1a2b3c4d5e6f"), start, end, new CorrelationIdProvider(), CancellationToken.None);
            }
        }

        /// <summary>Gives a new correlation ID.</summary>
        private class CorrelationIdProvider : IXCorrelationIdProvider
        {
            /// <summary>Gets the correlation ID.</summary>
            public Guid? CorrelationId { get; } = Guid.NewGuid();
        }
    }

    /// <summary>A test-only SAF-T event service that fails with the status code that the test sets.</summary>
    public class FailingSaftEventService : ISaftEventService
    {
        /// <summary>Gets or sets the status code to fail with.</summary>
        public static StatusCode StatusCode { get; set; }

        /// <summary>Fails with the status code and an applicationexception trailer.</summary>
        public ValueTask<SaftEventsQueryResponse> GetSaftEvents(SaftEventsQuery query, CallContext context = default)
        {
            var model = new ExceptionModel { Message = "failed", ObjectType = typeof(SaftEvent), Timeout = TimeSpan.FromSeconds(5) };
            // The status detail is only the message, and the JSON goes in the trailer whose
            // presence the mapping tests rely on.
            throw new RpcException(new Status(StatusCode, model.Message), new Metadata { { "applicationexception", JsonConvert.SerializeObject(model) } });
        }
    }
}
