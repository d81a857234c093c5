using System.Threading.Tasks;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Configuration;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport.V0.Queries.SaftEvents;

namespace Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport
{
    /// <summary>The Archive server's code-first gRPC service for SAF-T events.</summary>
    [Service]
    public interface ISaftEventService
    {
        /// <summary>Gets the SAF-T events of one outlet published in a date range.</summary>
        ValueTask<SaftEventsQueryResponse> GetSaftEvents(SaftEventsQuery query, CallContext context = default);
    }
}
