using System;

namespace LordeVan.Utilities.General.Exceptions
{
    /// <summary>
    /// An HTTP request that the server answered with an error status; Response holds what it answered.
    /// </summary>
    public class HttpResponseException : Exception
    {
        /// <summary>
        /// The body of the server's answer, or its status line when the body is empty.
        /// </summary>
        public string Response { get; private set; }

        public HttpResponseException(string message, string response, Exception innerException)
            : base(message, innerException)
        {
            Response = response;
        }
    }
}
