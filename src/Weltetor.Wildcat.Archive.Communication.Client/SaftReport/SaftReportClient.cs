using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport.V0.Queries.SaftEvents;
using System;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Shared.Services;
using Microsoft.Extensions.Options;
using ProtoBuf.Grpc.Client;
using Serilog;

namespace Weltetor.Wildcat.Archive.Communication.Client.SaftReport
{
    /// <summary>
    /// Interface for SAFT report client operations.
    /// </summary>
    public interface ISaftReportClient
    {
        /// <summary>
        /// Gets SAFT events for a specific outlet within a date range.
        /// </summary>
        /// <param name="outletId">The outlet ID.</param>
        /// <param name="startDate">The start date of the query range.</param>
        /// <param name="endDate">The end date of the query range.</param>
        /// <param name="correlationIdProvider">The correlation ID provider.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The SAFT events query response.</returns>
        ValueTask<SaftEventsQueryResponse> GetSaftEvents(Guid outletId, DateTime startDate, DateTime endDate, IXCorrelationIdProvider correlationIdProvider, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Client for interacting with SAFT report services.
    /// </summary>
    public class SaftReportClient : BaseClient, ISaftReportClient
    {
        /// <summary>
        /// The timeout for client operations.
        /// </summary>
        private readonly TimeSpan _timeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="SaftReportClient"/> class.
        /// </summary>
        /// <param name="options">The options for the client.</param>
        /// <param name="logger">The logger for logging client operations.</param>
        public SaftReportClient(IOptions<ClientOptions> options, ILogger logger)
            : base(options, logger)
        {
            // TimeOut is in seconds and may be fractional, e.g. 2.5 gives a 2.5 second limit per
            // call. The base constructor has already rejected null options before this runs.
            _timeout = TimeSpan.FromSeconds(options.Value.TimeOut);
        }

        /// <summary>
        /// Gets SAFT events for a specific outlet within a date range.
        /// </summary>
        /// <param name="outletId">The outlet ID.</param>
        /// <param name="publishedStartDate">The start date of the query range.</param>
        /// <param name="publishedEndDate">The end date of the query range.</param>
        /// <param name="correlationIdProvider">The correlation ID provider.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The SAFT events query response.</returns>
        public async ValueTask<SaftEventsQueryResponse> GetSaftEvents(Guid outletId, DateTime publishedStartDate, DateTime publishedEndDate, IXCorrelationIdProvider correlationIdProvider,
            CancellationToken cancellationToken)
        {
            var query = new SaftEventsQuery(outletId, publishedStartDate, publishedEndDate);
            // A service proxy is created per call on the shared channel, so the method keeps no
            // per-call state on the instance.
            var archiveService = GrpcClientFactory.CreateGrpcService<ISaftEventService>(_grpcChannel);

            // RPC failures are converted to the shared exception types by the base class,
            // including FailedDependency when the server sent no error details.
            return await ExecuteWithErrorHandlingAsync(async () =>
            {
                // The call context is built for each call, so the timeout starts with this request
                // and the caller's token and correlation ID apply to it alone.
                return await archiveService.GetSaftEvents(query, GetCallContext(correlationIdProvider, _timeout, cancellationToken));
            });
        }
    }
}
