using System;
using System.Linq;

namespace com.garmevan.console.common
{
    /// <summary>
    /// A feature that a platform announces in its capability list. A beta feature may also be
    /// switched on from the command line with "-" plus its beta key.
    /// </summary>
    public class Capability
    {
        private readonly string name;
        private bool allowBeta;

        public Capability(string name)
        {
            this.name = name;
        }

        public void SetAllowBeta(bool allow)
        {
            allowBeta = allow;
        }

        public string GetBetaKey()
        {
            return name + "Beta";
        }

        /// <summary>
        /// True when the list holds this capability's name, or holds its beta key while beta is
        /// allowed.
        /// </summary>
        public bool HasCapability(params string[] serverCapabilities)
        {
            if (serverCapabilities == null)
                return false;
            return serverCapabilities.Contains(name, StringComparer.OrdinalIgnoreCase)
                   || (allowBeta && serverCapabilities.Contains(GetBetaKey(), StringComparer.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return name;
        }
    }
}
