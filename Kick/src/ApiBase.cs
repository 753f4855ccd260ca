using System;

namespace Kick.ApiBase
{
    /// <summary>
    /// A call to the service failed: the message is the service's own, or the HTTP status.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
