using System;
using System.Linq;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Features switched on from the command line, e.g. "-ShowOnDisk".
    /// </summary>
    public class FeatureFlags
    {
        public static FeatureFlags Instance { get; set; } = new FeatureFlags(new string[0]);

        public FeatureFlags(string[] args)
        {
            ShowOnDisk = IsSet(args, nameof(ShowOnDisk));
            AuthSingleSignOn = IsSet(args, nameof(AuthSingleSignOn));
        }

        /// <summary>On-disk size columns for users who are not storage admins.</summary>
        public bool ShowOnDisk { get; }

        /// <summary>Tenant sign-in in the system's browser session.</summary>
        public bool AuthSingleSignOn { get; }

        private static bool IsSet(string[] args, string flag)
        {
            return args != null && args.Any(a => string.Equals(a.TrimStart('-', '/'), flag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
