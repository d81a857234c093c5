using System;

namespace Weltetor.Wildcat.Shared.Services
{
    /// <summary>Provides the correlation ID of the current operation; the caller of a Wildcat client hands it in.</summary>
    public interface IXCorrelationIdProvider
    {
        /// <summary>Gets the correlation ID, or null when there is none.</summary>
        Guid? CorrelationId { get; }
    }
}
