/*
 * Bundles what is known about one group: the raw group struct, its path, group and server licence
 * stores, group and parent feature lists, server info, and the tree row it came from. Permissions
 * are not fetched when the object is built. The first read of Permissions asks the provider and
 * caches the struct it returns.
 */
using System;
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;
using CookComputing.XmlRpc;

namespace com.garmevan.console.accountsview.Model
{
    public class GroupData
    {
        private XmlRpcStruct _permissions;
 
        public GroupData(
            XmlRpcStruct data,
            string groupPath,
            TreeStore groupLicences,
            TreeStore serverLicences,
            BackupGroupsPermissions permissions,
            List<XmlRpcStruct> groupFeatures,
            List<XmlRpcStruct> parentFeatures,
            AccountServerInfo accountServerInfo, 
            TreeIter currenGroupIter)
        {
            this.Data = data;
            this.GroupPath = groupPath;
            this.CurrentGroupIter = currenGroupIter;
            this.GroupLicences = groupLicences;
            this.GroupFeatures = groupFeatures;
            this.ServerLicences = serverLicences;
            this.PermissionsProvider = permissions;
            this.GroupFeatures = groupFeatures;
            this.ParentFeatures = parentFeatures;
            this.AccountServerInfo = accountServerInfo;
        }

        public List<XmlRpcStruct> GroupFeatures { get; }
        public List<XmlRpcStruct> ParentFeatures { get; }
        public XmlRpcStruct Data { get; }
        public TreeIter CurrentGroupIter { get; }
        public string GroupPath { get; }
        public TreeStore GroupLicences { get; }
        public TreeStore ServerLicences { get; }
        public AccountServerInfo AccountServerInfo { get; }
        public BackupGroupsPermissions PermissionsProvider { get; }
        /// <summary>
        /// A null from GetPermissions is not cached, so each later read calls the provider again
        /// and may make another server request.
        /// </summary>
        public XmlRpcStruct Permissions => this._permissions ?? (this._permissions = this.PermissionsProvider.GetPermissions());
        /// <summary>
        /// Rights are checked against the server info passed in, not against the fetched
        /// permissions struct.
        /// </summary>
        public Boolean UserHasRight(string right) => this.AccountServerInfo.UserHasRight(right);
    }
}
