/*
 * Moves a group or collection row under another collection. Execute asks the subclass for
 * candidate targets and for the user's choice. It then checks that the target already uses every
 * non-global feature licence the group uses, and only then calls the server. On an "OK" reply it
 * removes the row from the current groups store and the selected left-tree row, clears the server
 * licence store, and passes the old identifiers to the certificate callback. Errors from target
 * lookup or from the move are shown in an exception dialog instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CookComputing.XmlRpc;
using Gtk;
using Action = System.Action;
using com.garmevan.console.accountsview.Model;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview.Moves
{
    public abstract class GroupMoveAction
    {
        private readonly Window mainWindow;
        private readonly TreeStore currentGroupsStore;
        private readonly TreeView leftTree;
        private readonly TreeStore leftTreeStore;

        protected GroupMoveAction(Window mainWindow, TreeStore currentGroupsStore, TreeView leftTree, TreeStore leftTreeStore)
        {
            this.mainWindow = mainWindow;
            this.currentGroupsStore = currentGroupsStore;
            this.leftTree = leftTree;
            this.leftTreeStore = leftTreeStore;
        }

        #region virtual methods

        /// <summary>
        /// Returns the candidate targets and an index the subclass uses as the initial selection.
        /// Any exception thrown here is caught by Execute.
        /// </summary>
        protected abstract (Int32 initialIndex, List<GroupMoveTarget> groups) GetTargets(TreeIter iter);

        /// <summary>
        /// Returning null, on cancel or no choice, makes Execute stop without a message.
        /// </summary>
        protected abstract GroupMoveTarget SelectTarget(TreeIter iter, String groupType, Int32 parentIndex, List<GroupMoveTarget> targets);
        #endregion

        #region End User methods
        /// <summary>
        /// Column 16 holds a boolean. True labels the row "Collection" and false labels it "Group",
        /// and that label appears in every message.
        /// </summary>
        private String GetGroupType(ref TreeIter iter)
        {
            return (Boolean)this.currentGroupsStore.GetValue(iter, 16) ? "Collection" : "Group";
        }

        public void Execute(
            ref TreeIter iter,
            ref TreeStore spLicencesStore,
            Action<string, string, GroupMoveTarget> moveGroupCertificates,
            Action afterMoveCalled)
        {
            Int32 index;
            List<GroupMoveTarget> groups;

            try
            {
                (index, groups) = GetTargets(iter);
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(this.mainWindow, ex, false);
                return;
            }

            var groupType = GetGroupType(ref iter);

            // With zero or one candidate the move is abandoned with an information dialog, and no
            // selection dialog is opened.
            if (groups.Count <= 1)
            {
                DialogUtils.ShowInfoDialog(this.mainWindow, "There are no Collections available to move this " + groupType + " to.", false);
                return;
            }

            var target = SelectTarget(iter, groupType, index, groups);
            if (target == null)
                return;

            // Column 21 holds the id sent both to the feature check and to the server move call.
            var currentGroupId = (String) this.currentGroupsStore.GetValue(iter, 21);
            if (!AllowGroupMove(currentGroupId, target.GroupPathOrGuid, groupType))
                return;

            try
            {
                var result = AccountsView.moveGroup(currentGroupId, target.GroupPathOrGuid);
                // Any reply other than "OK" skips the store updates, but afterMoveCalled still
                // runs. An exception skips it.
                if (result == "OK")
                {
                    // Both values are read before Remove, because Gtk's Remove moves the iterator
                    // to the next row or invalidates it, so later reads would hit another row.
                    var currentBackupGroupId = (String) this.currentGroupsStore.GetValue(iter, 17);
                    var currentGroupPath = (String) this.currentGroupsStore.GetValue(iter, 0);
                    this.currentGroupsStore.Remove(ref iter);
                    AccountsView.CalcGroupSummaryRow(this.currentGroupsStore);

                    if (spLicencesStore != null)
                    {
                        // De-populate the Server Licences Store
                        spLicencesStore.Clear();
                        // The store is passed by ref, so nulling it here also clears the caller's
                        // reference.
                        spLicencesStore = null;
                    }

                    // Removes whichever row is currently selected in the left tree, if any.
                    if (this.leftTree.Selection.GetSelected(out var iterLeftTree))
                        this.leftTreeStore.Remove(ref iterLeftTree);

                    moveGroupCertificates(currentBackupGroupId, currentGroupPath, target);
                }

                afterMoveCalled();
            }
            catch (Exception ex)
            {
                DialogUtils.ShowException(this.mainWindow, ex, false);
            }
        }
        #endregion

        /// <summary>
        /// Collects the feature licences the group has in use. These are entries with both a
        /// constant and a total key, isFeature true and total above zero, excluding constants in
        /// the global licence list.
        /// </summary>
        private bool AllowGroupMove(string groupId, string targetGroupId, string groupType)
        {
            var groupRequiredFeatures = AccountsView.fetchGroupLicenceDetails(groupId)
                .Where(x => x.Contains("constant") && x.Contains("total") && (Boolean)x["isFeature"] && (Int32)x["total"] > 0)
                .Select(x => (Int32)x["constant"])
                .Where(i=> !AccountsView.globalLicenceNrs.Contains(i))
                .ToList();
            if (!groupRequiredFeatures.Any())
                return true;

            var targetGroupRequiredFeatures = AccountsView.fetchGroupLicenceDetails(targetGroupId)
                .Where(x => x.Contains("constant") && x.Contains("total") && (Boolean)x["isFeature"] && (Int32)x["total"] > 0)
                .Select(x => (Int32)x["constant"])
                .Where(i => !AccountsView.globalLicenceNrs.Contains(i))
                .ToList();

            // Only features in use on the group but absent on the target block the move. For
            // example, group features 4 and 9 against target feature 9 leave 4, which produces the
            // single-feature message.
            var featuresWeNeed = groupRequiredFeatures.Where(r => !targetGroupRequiredFeatures.Contains(r)).ToList();

            if (featuresWeNeed.Count == 0)
                return true;

            var sb = new System.Text.StringBuilder();
            if (featuresWeNeed.Count == 1)
                sb.AppendLine("Before moving this " + groupType + ", you will need to enable the "
                              + AccountsView.PluginDefinitions.PluginConstToString(featuresWeNeed.First())
                              + " feature on the target Collection or disable it on the Group.");
            else
            {
                sb.AppendLine("Before moving this " + groupType + ", you will need to enable the same features on the target Collection or disable them on the Group:");
                sb.AppendLine();

                foreach (var i in featuresWeNeed)
                    sb.AppendLine("- " + AccountsView.PluginDefinitions.PluginConstToString(i));
            }

            // Returning false after the error dialog makes Execute stop before any server call.
            DialogUtils.ShowDialog(this.mainWindow, MessageType.Error, ButtonsType.Ok, sb.ToString(), false, false);
            return false;
        }
    }
}
