/*
 * Declares the user, group and role operations a platform offers the console: listing, creating,
 * updating and deleting each kind, plus membership links between users and groups and rights
 * attached to roles. Everything is addressed by name, and the batch calls take arrays so that
 * several users, groups or rights change in one call.
 */
namespace com.garmevan.console.common
{
    /// <summary>
    /// Console users, access groups and roles of the active platform.
    /// </summary>
    public interface IUserManagementService
    {
        UserAccessInfo[] GetUsers(UserType userType = UserType.All, string filter = "");
        void CreateUser(string userName, CreateUserRequest request);
        void UpdateUser(string userName, UpdateUserRequest request);
        void DeleteUser(string userName);
        void UpdateUserBrands(string userName, string[] brandIds);

        GroupAccessInfo[] GetGroups();
        void CreateGroup(string groupName, string description);
        void UpdateGroup(string groupName, string description);
        void DeleteGroup(string groupName);
        void AddUsersToGroups(string[] userNames, string[] groupNames);
        void RemoveUsersFromGroups(string[] userNames, string[] groupNames);

        RoleAccessInfo[] GetRoles();
        void CreateRole(string roleName, string description);
        void UpdateRole(string roleName, string description = null, string[] views = null);
        void DeleteRole(string roleName);
        void AddRightsToRole(string[] rights, string roleName);
        void RemoveRightsFromRole(string[] rightNames, string roleName);
    }
}
