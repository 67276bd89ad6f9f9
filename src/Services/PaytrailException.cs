/*
 * Carries a failed Paytrail call as an exception whose numeric Status drives a set of boolean
 * checks, so callers branch on the kind of failure instead of reading message text. Real HTTP
 * codes classify gateway responses, while 0 and -1 mark transport and signature failures. The
 * constructor records a transport failure and keeps the underlying exception as InnerException.
 */
using System;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Services
{
    /// <summary>
    /// Signals a failed or rejected Paytrail call or a signature failure, so callers branch
    /// on status rather than parsing exception text.
    /// </summary>
    public class PaytrailException : Exception
    {
        /// <summary>
        /// Both sentinel values sit outside the HTTP status range, so they never collide with a
        /// code that a gateway response could carry.
        /// </summary>
        private const int StatusTransport = 0;
        private const int StatusSignature = -1;
        /// <summary>
        /// These are the HTTP codes that a Paytrail response can return. IsUnauthorized accepts
        /// both 401 and 403, and IsTransport also treats any 5xx response, such as 503, as
        /// transport-level.
        /// </summary>
        private const int StatusValidation = 400;
        private const int StatusUnauthorized = 401;
        private const int StatusForbidden = 403;
        private const int StatusNotFound = 404;
        private const int StatusUnsupported = 422;

        /// <summary>
        /// Creates a new instance of PaytrailException.
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner exception</param>
        public PaytrailException(string message, Exception inner)
            : base(message, inner)
        {
            // With no response there is no HTTP code, so the status is set to the transport
            // sentinel and IsTransport reports true.
            Status = StatusTransport;
        }

        /// <summary>
        /// Creates a new instance of PaytrailException for a response or check with the given status.
        /// </summary>
        /// <param name="status">HTTP status code, or a sentinel status</param>
        /// <param name="message">Message</param>
        public PaytrailException(int status, string message)
            : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// Creates a new instance of PaytrailException for a Paytrail response.
        /// </summary>
        /// <param name="status">HTTP status code, or a sentinel status</param>
        /// <param name="message">Message</param>
        /// <param name="requestId">Paytrail request identifier</param>
        /// <param name="rawBody">Raw response body</param>
        public PaytrailException(int status, string message, string requestId, string rawBody)
            : this(status, message)
        {
            RequestId = requestId;
            RawBody = rawBody;
        }

        /// <summary>
        /// Gets the message to show to the admin, or null for a refused credential (the caller shows its own text).
        /// </summary>
        public string AdminMessage => IsUnauthorized ? null : Message;

        /// <summary>
        /// Gets the HTTP status code of a Paytrail response, or StatusTransport for a transport failure.
        /// </summary>
        public int Status { get; }

        /// <summary>
        /// Gets the Paytrail request identifier when the response carried one, otherwise null.
        /// </summary>
        public string RequestId { get; }

        /// <summary>
        /// Gets the raw serialized error body.
        /// </summary>
        public string RawBody { get; }

        /// <summary>
        /// Gets a value indicating whether the request was unauthorized or forbidden.
        /// </summary>
        public bool IsUnauthorized => Status == StatusUnauthorized || Status == StatusForbidden;

        /// <summary>
        /// Gets a value indicating whether the requested resource was not found.
        /// </summary>
        public bool IsNotFound => Status == StatusNotFound;

        /// <summary>
        /// Gets a value indicating whether the request body failed validation.
        /// </summary>
        public bool IsValidation => Status == StatusValidation;

        /// <summary>
        /// Gets a value indicating whether the account does not support the operation.
        /// </summary>
        public bool IsUnsupported => Status == StatusUnsupported;

        /// <summary>
        /// Gets a value indicating whether this exception is a signature failure.
        /// </summary>
        public bool IsSignature => Status == StatusSignature;

        /// <summary>
        /// Gets a value indicating whether the failure was transport-level.
        /// </summary>
        public bool IsTransport => Status == StatusTransport || Status >= 500;
    }
}
