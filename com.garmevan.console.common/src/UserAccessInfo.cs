/*
 * Holds one user's account fields as MapUsers fills them from an XML-RPC user struct. Tenant
 * fields stay null or false when the server leaves them out, and booleans read false when absent.
 */
using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Provider-agnostic user access information.
    /// Maps to the fields returned by the admin service getUserAccess.
    /// </summary>
    public class UserAccessInfo
    {
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string EmailAddress { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsStorageAdmin { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsLocked { get; set; }
        public string AdminGroup { get; set; }
        public string[] Brands { get; set; }
        public string[] Groups { get; set; }

        // Tenant-specific
        public int? TenantId { get; set; }
        public bool HasProviderId { get; set; }
        public string TenantUrl { get; set; }
        public bool IsImsEnabled { get; set; }
        /// <summary>
        /// LastLogin stays null unless the server sends a DateTime value, just as TenantId needs an
        /// int.
        /// </summary>
        public DateTime? LastLogin { get; set; }
        public string Id { get; set; }
        public string TenantName { get; set; }
    }
}
