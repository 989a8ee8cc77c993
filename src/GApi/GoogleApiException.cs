/*
 * A web service answer whose status is not OK: the status, and the request that got it.
 */
using System;

namespace GoogleParser.GApi
{
    public class GoogleApiException : Exception
    {
        public string ErrorMessage { get; }
        public string Url { get; }

        public GoogleApiException(string errorMessage, string url) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
            Url = url;
        }
    }
}
