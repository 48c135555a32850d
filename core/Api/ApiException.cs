using System;

namespace TalmeNex.Raya.Core.Api
{
    /// <summary>
    /// A call to the site that did not succeed: its HTTP status and the server's error text.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public int StatusCode { get; }

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
