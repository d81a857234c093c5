using System;
using System.Net;

namespace Weltetor.Wildcat.Shared.Exceptions
{
    /// <summary>A failed request, with the HTTP status code that stands for it.</summary>
    public class RequestException : Exception
    {
        /// <summary>Creates the exception without additional data.</summary>
        public RequestException(HttpStatusCode statusCode, string message)
            : this(statusCode, message, null)
        {
        }

        /// <summary>Creates the exception with additional data.</summary>
        public RequestException(HttpStatusCode statusCode, string message, object additionalData)
            : base(message)
        {
            // The status code need not be a named HttpStatusCode member. The tests expect
            // (HttpStatusCode)499 for a cancelled call.
            StatusCode = statusCode;
            // This is null whenever the two-argument constructor is used.
            AdditionalData = additionalData;
        }

        /// <summary>Gets the status code.</summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>Gets additional data about the failure.</summary>
        public object AdditionalData { get; }
    }

    /// <summary>A request that was refused as invalid (400).</summary>
    public class BadRequestException : RequestException
    {
        /// <summary>Creates the exception with the error code.</summary>
        public BadRequestException(Guid errorCode, string message, object additionalData)
            : base(HttpStatusCode.BadRequest, message, additionalData)
        {
            // Every BadRequestException carries 400, so this GUID is what tells the causes apart.
            // The tests compare it with the server's code for an inverted date range.
            ErrorCode = errorCode;
        }

        /// <summary>Gets the error code.</summary>
        public Guid ErrorCode { get; }
    }

    /// <summary>A request whose credentials were refused (401).</summary>
    public class UnauthorizedException : RequestException
    {
        /// <summary>Creates the exception.</summary>
        public UnauthorizedException(string message)
            : base(HttpStatusCode.Unauthorized, message)
        {
        }
    }

    /// <summary>A request for something that does not exist (404).</summary>
    public class NotFoundException : RequestException
    {
        /// <summary>Creates the exception with the error code.</summary>
        public NotFoundException(Guid errorCode, string message)
            : base(HttpStatusCode.NotFound, message)
        {
            // This always passes no additional data, so AdditionalData is null for every
            // NotFoundException.
            ErrorCode = errorCode;
        }

        /// <summary>Gets the error code.</summary>
        public Guid ErrorCode { get; }
    }

    /// <summary>A request on an object that is locked (423).</summary>
    public class LockedException : RequestException
    {
        /// <summary>Creates the exception for the locked object.</summary>
        public LockedException(Guid objectId, Type objectType, TimeSpan timeout)
            : base(HttpStatusCode.Locked, $"{objectType?.Name} {objectId} is locked for {timeout}.")
        {
            // The message is built before these are stored. For type SaftEvent and a five-second
            // timeout, it reads "SaftEvent {id} is locked for 00:00:05.". A null type leaves the
            // message starting with a space.
            ObjectId = objectId;
            ObjectType = objectType;
            Timeout = timeout;
        }

        /// <summary>Gets the ID of the locked object.</summary>
        public Guid ObjectId { get; }

        /// <summary>Gets the type of the locked object.</summary>
        public Type ObjectType { get; }

        /// <summary>Gets how long the lock lasts.</summary>
        public TimeSpan Timeout { get; }
    }
}
