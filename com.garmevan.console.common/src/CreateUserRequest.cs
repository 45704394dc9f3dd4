/*
 * Plain property bags for user management: a new user's settings, plus group and role records that
 * MapGroups and MapRoles fill from server structs.
 */
namespace com.garmevan.console.common
{
    /// <summary>
    /// Request to create a new user in the admin server.
    /// </summary>
    public class CreateUserRequest
    {
        public string FullName { get; set; }
        public string Description { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// EmailAddress, IsStorageAdmin, IsDisabled, ManagedBy, Brands and Groups reach the server
        /// only when CreateUser takes its non-backwards-compatible path.
        /// </summary>
        public string EmailAddress { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsStorageAdmin { get; set; }
        public bool IsDisabled { get; set; }
        public string AdminGroup { get; set; }
        public string ManagedBy { get; set; }
        public string[] Brands { get; set; }
        public string[] Groups { get; set; }
    }

    public class GroupAccessInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string[] Users { get; set; }
    }

    public class RoleAccessInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string[] Rights { get; set; }
        public string[] Views { get; set; }
        public string ManagedBy { get; set; }
    }
}
