namespace Vimeo.ApiBase
{
    using System;

    /// <summary>
    /// A failed call to the service: the service's error text, or the transport failure.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message)
            : base(message)
        {
        }

        public ApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
