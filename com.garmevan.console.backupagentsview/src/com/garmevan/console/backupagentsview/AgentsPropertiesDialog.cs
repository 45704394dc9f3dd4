/*
 * Builds a tabbed properties dialog for the view's current agent and sends the edited settings
 * back over XML-RPC. The constructor creates each page from the shared settings objects and
 * appends them in a fixed order. It then calls Setup and adjusts sensitivity and visibility from
 * the agent's rights and SE flag. On save, SaveProperties runs DoSaveProperties through the view's
 * checked caller, which packs user settings, system settings and the exclusion list into one
 * structure for setAllSettings.
 */
using System;
using System.Collections;
using Gtk;
using CookComputing.XmlRpc;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;

namespace com.garmevan.console.backupagentsview
{
	class AgentsPropertiesDialog : com.garmevan.console.guiutil.PropertiesDialog
	{		
		private GlobalFiltersPage sysPage;
		private global::backupagentsview.AccountPropertiesPage accountPage;
		private global::backupagentsview.ExclusionsPropertiesPage exclPage;
		private global::backupagentsview.ExpertPropertiesPage expertPage;
		private SchedulerPropertiesPage schedPage;
		private AdvancedPropertiesPage advPage;
		private DiskUsagePropertiesPage diskPage;
		private PatchingPropertiesPage patchingPage;
		private global::backupagentsview.MandatoryFilesPropertiesPage mfPage;
		private PerformancePropertiesPage perfPage;

		private AgentSettings settings;
		private SystemSettings systemSettings;
		/// <summary>
		/// DoSaveProperties copies this list into a string array, so it must hold only strings.
		/// </summary>
		IList excludedSettings;
		private BackupAgentsView view;

		public AgentsPropertiesDialog(string title, Gtk.Window owner, BackupAgentsView view, AgentSettings settings, SystemSettings systemSettings, System.Collections.IList excludedSettings) : 
				base(title, owner)
		{
			this.view = view;
			this.settings = settings;
			this.systemSettings = systemSettings;
			this.excludedSettings = excludedSettings;

			// True when the agent lacks the group.SE_Options right, which switches the dialog to
			// read-only mode below.
			bool right = !view.CurrentAgent.HasRight("group.SE_Options");
			bool se = view.CurrentAgent.SE;

			notebook.Scrollable  = true;
			notebook.EnablePopup =  true;
			
			// Done before any page is built, because page constructors such as the scheduler's
			// suspend and resume notification while registering their setting keys.
			SettingsFilter.GetInstance().Reset();	// reset suspending of notification
			
			accountPage = new global::backupagentsview.AccountPropertiesPage(settings);
			accountPage.BorderWidth = 5;
			notebook.AppendPage(accountPage, new Label("Account/Security"));	
				
			schedPage = new SchedulerPropertiesPage(settings, this.view.SoftwareVersion);
			schedPage.BackupsEnabled = settings.getBoolean("scheduler.active", false);
			schedPage.BackupTime = settings.getString("scheduler.time", "19h00");
			schedPage.AdvancedEnabled = settings.getBoolean("scheduler.advancedschedule", false);
			schedPage.BorderWidth = 5;

			notebook.AppendPage(schedPage, new Label("Backup Schedule"));

			diskPage = new DiskUsagePropertiesPage(settings, view);
			diskPage.BorderWidth = 5;
			notebook.AppendPage(diskPage, new Label("Disk Usage"));

			perfPage = new PerformancePropertiesPage(settings, se, this.view.SoftwareVersion);
			perfPage.BorderWidth = 5;
			notebook.AppendPage(perfPage, new Label("Performance and Limits"));

			sysPage = new GlobalFiltersPage(settings, systemSettings, excludedSettings, this.view.SoftwareVersion);
			sysPage.BorderWidth = 5;
			// Before major version 6 the system filters and the exclusion list are separate tabs.
			// From 6 on, the filters page alone carries the Global Filters label and exclPage
			// stays null.
			if (view.SoftwareVersion.Major < 6)
			{
				notebook.AppendPage(sysPage, new Label("System Filters"));
				exclPage = new global::backupagentsview.ExclusionsPropertiesPage(excludedSettings);
				exclPage.BorderWidth = 5;
				notebook.AppendPage(exclPage, new Label("Global Filters"));
			} else 
			{
				notebook.AppendPage(sysPage, new Label("Global Filters"));
			}
			
			advPage = new AdvancedPropertiesPage(settings, se);
			advPage.BorderWidth = 5;
			notebook.AppendPage(advPage, new Label("Advanced Options"));

			patchingPage = new PatchingPropertiesPage(settings);
			patchingPage.BorderWidth = 5;
			notebook.AppendPage(patchingPage, new Label("Patching"));
			
			mfPage = new global::backupagentsview.MandatoryFilesPropertiesPage(settings);
			mfPage.BorderWidth = 5;
			notebook.AppendPage(mfPage, new Label("Mandatory Patching"));
			
			string group = this.view.CurrentAgent.Agent["group"] as string;
			string account = this.view.CurrentAgent.Agent["account"] as string;
			expertPage = new global::backupagentsview.ExpertPropertiesPage(settings, group, account, right);
			expertPage.BorderWidth = 5;
			notebook.AppendPage(expertPage, new Label("Expert"));

			Setup();

			//CurrentAgent state
			if (right)
			{
				// Read-only mode disables every page, re-enables only the expert page, and hides
				// OK so only Close remains.
				for (int i = 0; i < notebook.NPages; i++)
				{
					Widget nthChild = notebook.GetNthPage(i);
					nthChild.Sensitive = false;
				}
				expertPage.Sensitive = true;
				SetResponseSensitive(ResponseType.Ok, false);
				okBtn.Visible = false;
				cancelBtn.Label = Stock.Close;
			}

			//Product state
			patchingPage.Visible = se;
			sysPage.Visible = se;
			mfPage.Visible = se;
		}
		
		/// <summary>
		/// Sends all three settings groups in one setAllSettings call under usersettings,
		/// systemsettings and excluded. It does nothing when the agent lacks the group.SE_Options
		/// right, matching the constructor's read-only mode.
		/// </summary>
		private void DoSaveProperties(params object[] param)
		{
			if (!view.CurrentAgent.HasRight("group.SE_Options")) return;

			var a5Rpc = view.CurrentAgent.getAgentRpc();
			XmlRpcStruct propertiesMap = new XmlRpcStruct();
			string[] szEx = new System.String[excludedSettings.Count];

			propertiesMap.Add("usersettings", settings.Props);
			propertiesMap.Add("systemsettings", systemSettings.Props);
			excludedSettings.CopyTo(szEx, 0);
			propertiesMap.Add("excluded", szEx);
			
			a5Rpc.setAllSettings(propertiesMap);
		}				

		public override bool SaveProperties()
		{
			// The save goes through the view's checked caller with no arguments, and true is
			// returned whatever that call does.
			view.checkedCaller.Call(new CheckedCall (DoSaveProperties), new object [] {});
			return true;
		}
	}
}
