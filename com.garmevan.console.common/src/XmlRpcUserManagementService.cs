/*
 * Implements user, group and role administration against the active account server over XML-RPC.
 * Each call that reaches the server opens a fresh client from AccountServerManager's active
 * server, so switching servers takes effect on the next call. The class keeps no fields. Reads
 * fetch arrays of XmlRpcStruct and map them through MapUsers, MapGroups or MapRoles, whose key
 * lookups fall back to null or false for missing or wrongly typed values. Writes either pass their
 * arguments straight through or build a struct holding only the fields the caller set.
 */
using System;
using System.Linq;
using CookComputing.XmlRpc;
using com.garmevan.rpc;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Admin server implementation of <see cref="IUserManagementService"/>.
    /// Wraps the existing NSServiceXmlRPC calls needed for user management.
    /// </summary>
    public class XmlRpcUserManagementService : IUserManagementService
    {
        /// <summary>
        /// Built for each call from the active server's URL and credentials.
        /// </summary>
        private NSServiceXmlRPC CreateRpcClient()
        {
            AccountServerInfo server = AccountServerManager.Instance.ActiveServer;
            return new NSServiceXmlRPC(server.Url, server.UserName, server.Password, false);
        }

        public UserAccessInfo[] GetUsers(UserType userType = UserType.All, string filter = "")
        {
            AccountServerInfo server = AccountServerManager.Instance.ActiveServer;
            NSServiceXmlRPC rpc = CreateRpcClient();

            XmlRpcStruct[] raw;
            // With the filter capability, a single call passes the enum's integer value and the
            // filter, with null sent as an empty string. Without it, the filter is ignored and the
            // user type picks one of three calls; All, or any other value, falls back to
            // GetUserAccess.
            if (server.HasCapability(Capabilities.AccessUserFilter))
            {
                raw = rpc.GetUserAccessFiltered((int)userType, filter ?? "");
            }
            else
            {
                switch (userType)
                {
                    case UserType.Classic:
                        raw = rpc.GetClassicUserAccess();
                        break;
                    case UserType.Tenant:
                        raw = rpc.GetTenantUserAccess();
                        break;
                    default:
                        raw = rpc.GetUserAccess();
                        break;
                }
            }

            return MapUsers(raw);
        }

        public void CreateUser(string userName, CreateUserRequest request)
        {
            AccountServerInfo server = AccountServerManager.Instance.ActiveServer;
            NSServiceXmlRPC rpc = CreateRpcClient();

            // The backwards compatible path sends only name, full name, description, password,
            // admin flag and admin group. Email, storage admin, disabled, managed-by, brands and
            // groups are not sent on this path.
            if (server.BackwardsCompatibleAddUserMethod)
            {
                rpc.AddUserAccess2(userName, request.FullName, request.Description,
                    request.Password, request.IsAdmin, request.AdminGroup);

                // Read-only is set by a second edit after the user exists, and only when it is
                // true.
                if (request.IsReadOnly)
                {
                    rpc.EditUserAccess(userName, new XmlRpcStruct { { "readOnly", true } });
                }
            }
            else
            {
                CreateUserAccessInfo info = new CreateUserAccessInfo
                {
                    userName = userName,
                    fullName = request.FullName,
                    description = request.Description,
                    password = request.Password,
                    emailAddress = request.EmailAddress,
                    admin = request.IsAdmin,
                    readOnly = request.IsReadOnly,
                    storageAdmin = request.IsStorageAdmin,
                    disabled = request.IsDisabled,
                    adminGroup = request.AdminGroup,
                    managedBy = request.ManagedBy,
                    Brands = request.Brands,
                    groups = request.Groups
                };

                rpc.AddUserAccess3(userName, info);
            }
        }

        public void UpdateUser(string userName, UpdateUserRequest request)
        {
            // Null strings and null flags mean unchanged, and only set fields go into the struct,
            // so a request with just IsLocked = true sends only locked.
            XmlRpcStruct updates = new XmlRpcStruct();
            if (request.UserName != null) updates.Add("userName", request.UserName);
            if (request.FullName != null) updates.Add("fullName", request.FullName);
            if (request.Description != null) updates.Add("description", request.Description);
            if (request.EmailAddress != null) updates.Add("emailAddress", request.EmailAddress);
            if (request.Password != null) updates.Add("password", request.Password);
            if (request.IsAdmin.HasValue) updates.Add("admin", request.IsAdmin.Value);
            if (request.IsReadOnly.HasValue) updates.Add("readOnly", request.IsReadOnly.Value);
            if (request.IsStorageAdmin.HasValue) updates.Add("storageAdmin", request.IsStorageAdmin.Value);
            if (request.IsDisabled.HasValue) updates.Add("disabled", request.IsDisabled.Value);
            if (request.IsLocked.HasValue) updates.Add("locked", request.IsLocked.Value);
            if (request.AdminGroup != null) updates.Add("adminGroup", request.AdminGroup);
            // The capitalised Brands key matches the key MapUsers reads back.
            if (request.Brands != null) updates.Add("Brands", request.Brands);

            // When nothing was set, no client is created and no call is made.
            if (updates.Count > 0)
                CreateRpcClient().EditUserAccess(userName, updates);
        }

        public void DeleteUser(string userName)
        {
            CreateRpcClient().RemoveUserAccess(userName);
        }

        public void UpdateUserBrands(string userName, string[] brandIds)
        {
            CreateRpcClient().UpdateUserAccessBrands(userName, brandIds);
        }

        public GroupAccessInfo[] GetGroups()
        {
            NSServiceXmlRPC rpc = CreateRpcClient();
            XmlRpcStruct[] raw = rpc.GetGroupAccess();
            return MapGroups(raw);
        }

        public void CreateGroup(string groupName, string description)
        {
            CreateRpcClient().AddGroupAccess(groupName, description);
        }

        public void UpdateGroup(string groupName, string description)
        {
            XmlRpcStruct fields = new XmlRpcStruct();
            fields.Add("description", description);
            CreateRpcClient().EditGroupAccess(groupName, fields);
        }

        public void DeleteGroup(string groupName)
        {
            CreateRpcClient().RemoveGroupAccess(groupName);
        }

        public void AddUsersToGroups(string[] userNames, string[] groupNames)
        {
            CreateRpcClient().AddUsersToGroupsAccess(userNames, groupNames);
        }

        public void RemoveUsersFromGroups(string[] userNames, string[] groupNames)
        {
            CreateRpcClient().RemoveUsersFromGroupsAccess(userNames, groupNames);
        }

        public RoleAccessInfo[] GetRoles()
        {
            NSServiceXmlRPC rpc = CreateRpcClient();
            XmlRpcStruct[] raw = rpc.GetRoleAccess();
            return MapRoles(raw);
        }

        public void CreateRole(string roleName, string description)
        {
            CreateRpcClient().AddRoleAccess(roleName, description);
        }

        public void UpdateRole(string roleName, string description = null, string[] views = null)
        {
            XmlRpcStruct fields = new XmlRpcStruct();
            if (description != null)
                fields.Add("description", description);
            if (views != null)
                fields.Add("views", string.Join(",", views));

            // If both arguments are null, the struct stays empty and the call is skipped.
            if (fields.Count > 0)
                CreateRpcClient().EditRoleAccess(roleName, fields);
        }

        public void DeleteRole(string roleName)
        {
            CreateRpcClient().RemoveRoleAccess(roleName);
        }

        public void AddRightsToRole(string[] rights, string roleName)
        {
            CreateRpcClient().AddRightsToRoleAccess(rights, roleName);
        }

        public void RemoveRightsFromRole(string[] rightNames, string roleName)
        {
            CreateRpcClient().RemoveRightsFromRoleAccess(rightNames, roleName);
        }

        // --- Mapping helpers ---

        private static UserAccessInfo[] MapUsers(XmlRpcStruct[] structs)
        {
            // A null response maps to an empty array, so callers need no null check; groups and
            // roles behave the same way.
            if (structs == null) return new UserAccessInfo[0];

            // TenantId and LastLogin are set only when the value arrives boxed as an int or a
            // DateTime. A missing key or any other type gives null.
            return structs.Select(s => new UserAccessInfo
            {
                UserName = GetString(s, "userName"),
                FullName = GetString(s, "fullName"),
                Description = GetString(s, "description"),
                EmailAddress = GetString(s, "emailAddress"),
                IsAdmin = GetBool(s, "admin"),
                IsReadOnly = GetBool(s, "readOnly"),
                IsStorageAdmin = GetBool(s, "storageAdmin"),
                IsDisabled = GetBool(s, "disabled"),
                IsLocked = GetBool(s, "locked"),
                AdminGroup = GetString(s, "adminGroup"),
                Brands = GetStringArray(s, "Brands"),
                Groups = GetStringArray(s, "groups"),
                TenantId = s.ContainsKey("tenantId") ? (s["tenantId"] is int ? (int?)((int)s["tenantId"]) : null) : null,
                HasProviderId = GetBool(s, "hasProviderId"),
                TenantUrl = GetString(s, "tenantUrl"),
                IsImsEnabled = GetBool(s, "isImsEnabled"),
                LastLogin = s.ContainsKey("lastLogin") ? (s["lastLogin"] is DateTime ? (DateTime?)((DateTime)s["lastLogin"]) : null) : null,
                Id = GetString(s, "id"),
                TenantName = GetString(s, "tenantName")
            }).ToArray();
        }

        private static GroupAccessInfo[] MapGroups(XmlRpcStruct[] structs)
        {
            if (structs == null) return new GroupAccessInfo[0];

            return structs.Select(s => new GroupAccessInfo
            {
                Name = GetString(s, "groupName"),
                Description = GetString(s, "description"),
                Users = GetStringArray(s, "users")
            }).ToArray();
        }

        private static RoleAccessInfo[] MapRoles(XmlRpcStruct[] structs)
        {
            if (structs == null) return new RoleAccessInfo[0];

            return structs.Select(s => new RoleAccessInfo
            {
                Name = GetString(s, "roleName"),
                Description = GetString(s, "description"),
                Rights = GetStringArray(s, "rights"),
                Views = GetStringArray(s, "views"),
                ManagedBy = GetString(s, "managedBy")
            }).ToArray();
        }

        private static string GetString(XmlRpcStruct s, string key)
        {
            // A missing key or a non-string value gives null.
            return s.ContainsKey(key) ? s[key] as string : null;
        }

        private static bool GetBool(XmlRpcStruct s, string key)
        {
            // False unless the key exists and holds a boxed true.
            return s.ContainsKey(key) && s[key] is bool && (bool)s[key];
        }

        private static string[] GetStringArray(XmlRpcStruct s, string key)
        {
            // Returns null for a missing key, a null value, or any type other than string[] or
            // object[].
            if (!s.ContainsKey(key) || s[key] == null)
                return null;

            var val = s[key];
            // A string[] is returned as is. The elements of an object[] are converted with
            // ToString and null elements stay null, so 1 and null become "1" and null.
            if (val is string[])
                return (string[])val;

            // XML-RPC arrays are object[]
            if (val is object[])
                return ((object[])val).Select(o => o != null ? o.ToString() : null).ToArray();

            return null;
        }
    }
}
