// Stand-in for the Wildcat Archive server: not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using ProtoBuf.Grpc;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport.V0.Queries.SaftEvents;

namespace ArchiveServer
{
    /// <summary>Answers SAF-T event queries for the user and from the events of appsettings.json.</summary>
    public class SaftEventService : ISaftEventService
    {
        /// <summary>The error code of a query whose start is after its end.</summary>
        public static readonly Guid InvalidRangeErrorCode = new Guid("0c6e7f3a-52d1-4b8e-a9f4-3d2c1b0a9e8f");

        /// <summary>The configuration that holds the user and the events.</summary>
        private readonly IConfiguration _configuration;

        /// <summary>Creates the service on the configuration.</summary>
        public SaftEventService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>Gets the events of the outlet published from start to end, in date order.</summary>
        public ValueTask<SaftEventsQueryResponse> GetSaftEvents(SaftEventsQuery query, CallContext context = default)
        {
            var credentials = Encoding.ASCII.GetBytes($"{_configuration["UserName"]}:{_configuration["Password"]}");
            if (context.RequestHeaders?.GetValue("authorization") != $"Basic {Convert.ToBase64String(credentials)}")
            {
                throw Failure(StatusCode.Unauthenticated, new { Message = "Wrong user name or password." });
            }
            if (query.PublishedStartDate > query.PublishedEndDate)
            {
                throw Failure(StatusCode.InvalidArgument, new { ErrorCode = InvalidRangeErrorCode, Message = "The start date is after the end date." });
            }

            var events = _configuration.GetSection("Events").Get<List<SaftEvent>>()
                .Where(e => e.OutletId == query.OutletId && e.PublishedDate >= query.PublishedStartDate && e.PublishedDate <= query.PublishedEndDate)
                .OrderBy(e => e.PublishedDate)
                .ToList();
            return new ValueTask<SaftEventsQueryResponse>(new SaftEventsQueryResponse { Events = events });
        }

        /// <summary>Makes a failure with the status code and the model's JSON as its applicationexception trailer.</summary>
        private static RpcException Failure(StatusCode statusCode, object model)
        {
            var json = JsonSerializer.Serialize(model);
            return new RpcException(new Status(statusCode, json), new Metadata { { "applicationexception", json } });
        }
    }
}
