/*
 * Supplies move targets and the choice dialog for GroupMoveAction. Targets come from the V2 admin
 * group listing, each shown with a display path built from its chain of group ids. If that call or
 * its parsing fails in any way, the plain path list is used instead. The current group and every
 * path beneath it are dropped from the candidates. The parent's position is returned so the dialog
 * can preselect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gtk;

using CookComputing.XmlRpc;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview.Moves
{
    public class GroupMoveActionV1 : GroupMoveAction
    {
        #region class AdminBackupGroupV2

        /// <summary>
        /// The base class keeps its copies private, so the window and store are held again here.
        /// </summary>
        private readonly Window mainWindow;
        private readonly rpc.NSServiceXmlRPC serviceXmlRpc;
        private readonly TreeStore currentGroupsStore;

        /// <summary>
        /// One entry of the V2 listing, with its groupIdPath string kept as an array of integer
        /// ids.
        /// </summary>
        private struct AdminBackupGroupV2
        {
            private readonly Int32[] groupIdPath;
            private readonly String groupGuid;
            private readonly String groupName;
            private readonly String groupPath;
            private readonly String companyName;

            public String GroupGuid{get{return this.groupGuid;}}
            public String GroupPath {get {return this.groupPath;}}

            public AdminBackupGroupV2(String groupIdPath, String groupGuid, String groupName, String groupPath, String companyName)
            {
                // A null or empty path gives an empty array. Otherwise each backslash-separated
                // part must parse as an integer, and a bad part throws, which sends GetTargets to
                // the fallback listing.
                this.groupIdPath = String.IsNullOrEmpty(groupIdPath)
                                ? new Int32[0]
                                : groupIdPath.Split('\\').Select(Int32.Parse).ToArray();
                this.groupGuid = groupGuid;
                this.groupName = groupName;
                this.groupPath = groupPath;
                this.companyName = companyName;
            }

            /// <summary>
            /// Names each id in turn, preferring the company name to the group name. For ids "3\8",
            /// where 3 is named Top and 8 is named Sub, the result is "Top\Sub". An id absent from
            /// map adds only its separator.
            /// </summary>
            public String GroupFullPath(IReadOnlyDictionary<Int32, AdminBackupGroupV2> map)
            {
                if (this.groupIdPath.Length == 0)
                    return this.companyName ?? this.groupName;
                var result = new StringBuilder();
                foreach (var id in this.groupIdPath)
                {
                    if (result.Length != 0)
                        result.Append('\\');
                    if (map.TryGetValue(id, out var g))
                        result.Append(g.companyName ?? g.groupName);
                }
                return result.ToString();
            }
        }

        public GroupMoveActionV1(Window mainWindow, rpc.NSServiceXmlRPC serviceXmlRpc, TreeStore currentGroupsStore, TreeView leftTree, TreeStore leftTreeStore)
            : base(mainWindow, currentGroupsStore, leftTree, leftTreeStore)
        {
            this.mainWindow = mainWindow;
            this.serviceXmlRpc = serviceXmlRpc;
            this.currentGroupsStore = currentGroupsStore;
        }



        protected override (Int32 initialIndex, List<GroupMoveTarget> groups) GetTargets(TreeIter iter)
        {
            var groupName = (String)this.currentGroupsStore.GetValue(iter, 0);
            var groupPath = (String)this.currentGroupsStore.GetValue(iter, 17);

            var groups = new List<GroupMoveTarget>();

            try
            {
                // Any exception in this block, whether from the call, a missing key, a cast or a
                // parse, switches to the path-only listing below.
                var structs = this.serviceXmlRpc.GetAdminBackupGroupsV2();
                var map = new Dictionary<Int32, AdminBackupGroupV2>();
                foreach (XmlRpcStruct @struct in structs)
                {
                    var id = (Int32)@struct["groupId"];
                    var path = (String)@struct["groupIdPath"];
                    var guid = (String)@struct["groupGuid"];
                    var name = (String)@struct["groupName"];
                    var fullPath = (String)@struct["groupPath"];
                    var companyName = (String)@struct["companyName"];
                    // Entries are keyed by groupId, so a repeated id keeps the last struct.
                    map[id] = new AdminBackupGroupV2(path, guid, name, fullPath, companyName);
                }

                foreach (var s in map.Values)
                {
                    groups.Add(new GroupMoveTarget(
                        groupPathOrGuid: s.GroupGuid,
                        groupFullPath: s.GroupFullPath(map),
                        groupPath: s.GroupPath
                    ));
                }

                // The first entry stays in place, and the rest are ordered by display path.
                groups.Sort(1, groups.Count - 1, new GroupMoveTargetComparer());
            }
            catch (Exception)
            {
                // The fallback uses each path string for all three fields, so the value later
                // passed to the move is a path, not a guid.
                var list = this.serviceXmlRpc.GetAdminBackupGroups();
                foreach (String byPath in list)
                {
                    groups.Add(new GroupMoveTarget(
                        groupPathOrGuid: byPath,
                        groupFullPath: byPath,
                        groupPath: byPath));
                }
            }

            // A group path with no backslash takes the first entry's path as its parent.
            var currentParentPath = groups[0].GroupPath;
            if (groupPath.Contains(@"\"))
            {
                // Removes the group's own name and the trailing separator. For "Top\Sub\Leaf" with
                // name "Leaf", the parent becomes "Top\Sub".
                currentParentPath = groupPath.Substring(0, groupPath.Length - groupName.Length).TrimEnd('\\');
            }

            Int32 myParentIndex = 0;

            var targets = new List<GroupMoveTarget>();
            // The parent index counts positions in the full groups list, before the group and its
            // descendants are filtered out of targets.
            for (var id = 0 ; id < groups.Count ; id++)
            {
                var group = groups[id];
                if (group.GroupPath.Equals(currentParentPath, StringComparison.OrdinalIgnoreCase))
                    myParentIndex = id;

                // Excludes the group itself and any path beneath it, compared case-insensitively.
                // The added backslash keeps a sibling such as "Top\Sub2" from matching "Top\Sub".
                if (!group.GroupPath.Equals(groupPath, StringComparison.OrdinalIgnoreCase) &&
                    !group.GroupPath.StartsWith(groupPath + "\\", StringComparison.OrdinalIgnoreCase))
                    targets.Add(group);
            }
            return (myParentIndex, targets);
        }
        #endregion

        protected override GroupMoveTarget SelectTarget(
            TreeIter iter,
            String groupType,
            Int32 parentIndex,
            List<GroupMoveTarget> groups)
        {
            // The nickname in column 25 is shown in preference to the name in column 0 whenever it
            // is not null.
            var groupNickname = (String) this.currentGroupsStore.GetValue(iter, 25);
            var groupName = (String)this.currentGroupsStore.GetValue(iter, 0);
            var groupDisplayName = groupNickname ?? groupName;

            // Column order matches GroupMoveModelColumns: Id, Name, Path.
            var gListStore = new ListStore(typeof(String), typeof(String), typeof(String));
            foreach (var group in groups)
                gListStore.AppendValues(
                    group.GroupPathOrGuid,
                    group.GroupFullPath,
                    group.GroupPath);

            var groupMoveDialog = new GroupMoveDialog(groupType, this.mainWindow, gListStore, parentIndex);
            try
            {
                groupMoveDialog.lblSourceGroup.Text = groupDisplayName;
                // Any response other than OK, including closing the window, returns null.
                if ((ResponseType) groupMoveDialog.Run() != ResponseType.Ok)
                    return null;

                if (!groupMoveDialog.cmbGroup.GetActiveIter(out var selectedIter))
                    return null;

                return new GroupMoveTarget(
                    (String) gListStore.GetValue(selectedIter, (Int32) GroupMoveModelColumns.Id),
                    (String) gListStore.GetValue(selectedIter, (Int32) GroupMoveModelColumns.Name),
                    (String) gListStore.GetValue(selectedIter, (Int32) GroupMoveModelColumns.Path));
            }
            finally
            {
                // The dialog is destroyed on every path, including the early null returns.
                groupMoveDialog.Destroy();
            }
        }
    }
}
