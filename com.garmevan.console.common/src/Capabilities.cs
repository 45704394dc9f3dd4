/*
 * Declares one shared Capability object per feature the console checks for, each built from the
 * name the platform announces, so callers refer to these fields rather than building new
 * instances.
 */
namespace com.garmevan.console.common
{
    /// <summary>
    /// The capabilities the console checks for; each is announced by the platform under its name.
    /// </summary>
    public static class Capabilities
    {
        /// <summary>
        /// The string passed in is what identifies the capability; renaming a field here changes
        /// neither the name sent nor the name matched.
        /// </summary>
        public static readonly Capability AuthTenantUsers = new Capability("AuthTenantUsers");
        public static readonly Capability AuthSwitchClassicUserToTenant = new Capability("AuthSwitchClassicUserToTenant");
        public static readonly Capability AccessUserFilter = new Capability("AccessUserFilter");
        public static readonly Capability AccessUserDisable = new Capability("AccessUserDisable");
        public static readonly Capability AccessUserLocked = new Capability("AccessUserLocked");
        public static readonly Capability GranularRetention = new Capability("GranularRetention");
        public static readonly Capability MirrorPriority = new Capability("MirrorPriority");
        public static readonly Capability Regions = new Capability("Regions");
        public static readonly Capability StoragePoolChangePassword = new Capability("StoragePoolChangePassword");
    }
}
