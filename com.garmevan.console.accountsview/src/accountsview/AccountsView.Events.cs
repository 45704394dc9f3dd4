using System;
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.framework;

namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// The framework events this view acts on: a new account server fills the report submenus of
	/// the group and account pop-ups and the left tree with its groups; SelectGroup (from the
	/// search) and GoToAccount (from the main window) open the group or account named by the
	/// event's path.
	/// </summary>
	public partial class AccountsView
	{
		private void OnAccountsFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
		{
			if (anArgs.Id == FrameworkEventId.AccountServersAdded && AccountServerManager.Instance.ActiveServer != null)
			{
				AccountServerInfo current = AccountServerManager.Instance.ActiveServer;
				FillReportMenu("/GroupPopup/GroupReports", current.GroupReports);
				FillReportMenu("/GroupAdmin/GroupReports", current.GroupReports);
				FillReportMenu("/UsersPopup/AccountReportsSubMenu", current.AccountReports);
				ReloadGroups(current);
			}
			else if ((anArgs.Id == FrameworkEventId.SelectGroup || anArgs.Id == FrameworkEventId.GoToAccount) && anArgs.Server?.Title != null)
			{
				// Fired on the GTK thread (a menu, a dialog or a list of the console), so the
				// selection is made at once.
				SelectPath(anArgs.Server.Title);
			}
		}

		/// <summary>As the storage view's report menu: one item a report, named by its key, running it.</summary>
		private void FillReportMenu(string path, Dictionary<string, string> reports)
		{
			MenuItem menuItem = (MenuItem)_uim?.GetWidget(path);
			if (menuItem != null)
				Utils.FillReportMenu(menuItem, reports, OnReport);
		}

		/// <summary>
		/// Once the view has been built for an earlier connection, the root node takes the new
		/// platform's root group, the lists kept from the earlier one are dropped and the root is
		/// selected again, which loads its groups.
		/// </summary>
		private void ReloadGroups(AccountServerInfo acct)
		{
			if (_leftTreeStore == null)
				return;
			_leftTreeStore.SetValue(_groupRootIter, 1, acct.RootGroup ?? "Storage Platform");
			_leftTreeStore.SetValue(_groupRootIter, 5, acct.RootGroup ?? "\\");
			_leftTreeStore.SetValue(_groupRootIter, 6, acct.RootGroupId ?? 0);
			_leftTreeStore.SetValue(_groupRootIter, 11, GetFriendlyRootCompanyPath(acct));
			UpdateLicencingTabVisibility();
			RemoveAllGroupsFromStore();
			RemoveAllLicencesFromStore();
			_accountStores.Clear();
			serversForLastGroup = null;
			serversForGroups?.Clear();
			TreePath root = _leftTreeStore.GetPath(_groupRootIter);
			_leftTree.Selection.UnselectAll();
			_leftTree.SetCursor(root, _leftTree.Columns[0], false);
			_leftTree.ExpandRow(root, false);
		}

		/// <summary>
		/// Selects the left tree's nodes down a path ("group\group"), as clicks on each would; a last
		/// name that is no group is an account of the group reached, selected in its list.
		/// </summary>
		private void SelectPath(string path)
		{
			if (_leftTreeStore == null || !_leftTreeStore.GetIterFirst(out TreeIter iter))
				return;
			_leftTree.SetCursor(_leftTreeStore.GetPath(iter), _leftTree.Columns[0], false);
			foreach (string name in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
			{
				bool found = false;
				if (_leftTreeStore.IterChildren(out TreeIter child, iter))
				{
					do
					{
						found = (string)_leftTreeStore.GetValue(child, 1) == name;
					} while (!found && _leftTreeStore.IterNext(ref child));
				}
				if (!found)
				{
					// a bare name that is no group of the root is an account's name or GUID: its path is asked for
					if (!path.Contains("\\"))
					{
						try
						{
							var api = new REST.AsAccountsApi(AccountServerManager.Instance.ActiveServer);
							SelectPath(Guid.TryParse(name, out Guid guid) ? api.GetAccountPath(guid) : api.GetAccountPath(name));
						}
						catch (Exception ex)
						{
							guiutil.DialogUtils.ShowException(MainWindow, ex);
						}
						return;
					}
					SelectAccount(name);
					return;
				}
				iter = child;
				TreePath nodePath = _leftTreeStore.GetPath(iter);
				_leftTree.ExpandToPath(nodePath);
				_leftTree.SetCursor(nodePath, _leftTree.Columns[0], false);
			}
		}

		private void SelectAccount(string name)
		{
			// a group that has groups of its own (a collection) shows them: its accounts are listed first
			if (SelectedLevel == Level.AdminGroups)
			{
				_noteBookGroupSummary.Hide();
				_noteBookGroupSpecific.ShowAll();
				showAccounts();
			}
			TreeModel model = _groupSpecificTree.Model;
			if (model == null || !model.GetIterFirst(out TreeIter row))
				return;
			do
			{
				if ((string)model.GetValue(row, 0) == name)
				{
					_groupSpecificTree.GrabFocus();
					_groupSpecificTree.Selection.UnselectAll();
					_groupSpecificTree.Selection.SelectIter(row);
					_groupSpecificTree.ScrollToCell(model.GetPath(row), null, false, 0, 0);
					return;
				}
			} while (model.IterNext(ref row));
		}
	}
}
