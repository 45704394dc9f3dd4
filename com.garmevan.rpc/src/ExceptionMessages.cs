using System;
using System.Net;

namespace xmlrpc
{
    /// <summary>
    /// Recognises the platform's "session expired" answers, for XML-RPC and REST alike.
    /// </summary>
    public static class ExceptionMessages
    {
        /// <summary>
        /// Text the platform puts in the HTTP status (and so in the exception message) when the
        /// session behind a request has expired.
        /// </summary>
        public const string SessionExpired = "Session expired";

        public static bool IsSessionExpired(string message)
        {
            return message != null && message.IndexOf(SessionExpired, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns a 401 answer that reports an expired session into XmlRpcUnauthorizedException, so
        /// REST callers see the same exception as XML-RPC callers. Any other answer is left alone.
        /// </summary>
        public static void ThrowIfHttpResponseIsSessionExpired(this HttpWebResponse response)
        {
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized
                && IsSessionExpired(response.StatusDescription))
            {
                throw new XmlRpcUnauthorizedException(response.StatusDescription);
            }
        }
    }
}
