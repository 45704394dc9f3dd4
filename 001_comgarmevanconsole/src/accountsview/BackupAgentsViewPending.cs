// Placeholder for the backup agents view (012_com, BackupAgentsView), which is not in the build
// yet (it has an issue of its own). It has only the members the accounts view calls and stands
// for "no backup agent view": no agent actions, an empty agent panel, and no agent open. When 012
// joins the build, this file is deleted and the accounts view references 012 instead.
using System;
using System.Collections;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.backupagentsview
{
    public class BackupAgentsView : IDisposable
    {
        private const string NotInBuild = "The backup agents view is not part of this build.";

        /// <summary>No agent is ever open.</summary>
        public AgentModel CurrentAgent => null;

        public bool JustReconnected => false;

        /// <summary>No agent actions to merge into the accounts view's menus.</summary>
        public ActionGroup[] getActionGroups() => new ActionGroup[0];

        /// <summary>The agent panel of the accounts view: empty.</summary>
        public Container createBackupPanelView() => new VBox();

        public void update()
        {
        }

        public void UpdateButtonVisibilities()
        {
        }

        public void Dispose()
        {
        }

        public bool AgentVersionOk(string localVersion, string client) => throw new NotSupportedException(NotInBuild);

        public void InitBackupPanel(Hashtable agent, Window parent) => throw new NotSupportedException(NotInBuild);

        public void Refresh(Hashtable agentSettings) => throw new NotSupportedException(NotInBuild);

        public void OnConfigure(object sender, EventArgs e) => throw new NotSupportedException(NotInBuild);
    }
}
