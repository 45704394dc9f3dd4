using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// A browser sign-in through the identity service failed.
    /// </summary>
    public class Auth0Exception : Exception
    {
        public Auth0Exception(string message) : base(message)
        {
        }

        /// <param name="stateMismatch">The callback's state did not match the request's.</param>
        public Auth0Exception(string message, bool stateMismatch) : base(message)
        {
            StateMismatch = stateMismatch;
        }

        public Auth0Exception(string message, int httpStatus) : base(message)
        {
            HttpStatus = httpStatus;
        }

        public bool StateMismatch { get; }

        public int HttpStatus { get; }
    }
}
