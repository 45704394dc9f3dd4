using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// This occurs when we detect a build is too old for the server.
    /// </summary>
    public class ConsoleUpdateRequiredException : Exception
    {
        /// <summary>
        /// The address the user should be sent to for a newer build, stored as given.
        /// </summary>
        public string UpdateUrl;
        public ConsoleUpdateRequiredException(string updateURL)
        {
            UpdateUrl = updateURL;
        }
    }
}
