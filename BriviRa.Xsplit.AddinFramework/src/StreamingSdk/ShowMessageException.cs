using System;

namespace BriviRa.StreamingSdk
{
    /// <summary>
    /// An error whose message the host shows to the user as it is.
    /// </summary>
    public class ShowMessageException : Exception
    {
        public ShowMessageException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
