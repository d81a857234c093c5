using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport.V0.Queries.SaftEvents
{
    /// <summary>Asks for the SAF-T events of one outlet published in a date range.</summary>
    [ProtoContract(SkipConstructor = true)]
    public class SaftEventsQuery
    {
        /// <summary>Creates the query.</summary>
        public SaftEventsQuery(Guid outletId, DateTime publishedStartDate, DateTime publishedEndDate)
        {
            // protobuf-net skips this constructor when it reads a query (SkipConstructor = true)
            // and fills the private setters directly. Any check or default added here therefore
            // holds only for queries built in code, never for received ones.
            OutletId = outletId;
            // Nothing here checks that start is not after end. Both ends are included, so equal
            // dates select only events published at exactly that instant.
            PublishedStartDate = publishedStartDate;
            PublishedEndDate = publishedEndDate;
        }

        /// <summary>Gets the outlet ID.</summary>
        [ProtoMember(1)]
        public Guid OutletId { get; private set; }

        /// <summary>Gets the start of the range, included.</summary>
        [ProtoMember(2)]
        public DateTime PublishedStartDate { get; private set; }

        /// <summary>Gets the end of the range, included.</summary>
        [ProtoMember(3)]
        public DateTime PublishedEndDate { get; private set; }
    }

    /// <summary>The SAF-T events that a <see cref="SaftEventsQuery"/> found.</summary>
    [ProtoContract]
    public class SaftEventsQueryResponse
    {
        /// <summary>Gets or sets the events found.</summary>
        [ProtoMember(1)]
        public List<SaftEvent> Events { get; set; } = new List<SaftEvent>();
    }

    /// <summary>One SAF-T event of an outlet.</summary>
    [ProtoContract]
    public class SaftEvent
    {
        /// <summary>Gets or sets the outlet ID.</summary>
        [ProtoMember(1)]
        public Guid OutletId { get; set; }

        /// <summary>Gets or sets when the event was published.</summary>
        [ProtoMember(2)]
        public DateTime PublishedDate { get; set; }

        /// <summary>Gets or sets the event type.</summary>
        [ProtoMember(3)]
        public string EventType { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [ProtoMember(4)]
        public string Description { get; set; }
    }
}
