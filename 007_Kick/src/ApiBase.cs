using System;
using System.Net;

namespace Kick.ApiBase
{
    /// <summary>
    /// A call to the service failed: the message is the service's own, or the HTTP status.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message, HttpStatusCode statusCode = 0, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
