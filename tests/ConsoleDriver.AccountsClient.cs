using System.Linq;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the accounts view's certificate, keys, report and client jobs.</summary>
    public partial class ConsoleDriver
    {
        /// <summary>Shows the accounts view (its side button), unless it is showing.</summary>
        public void AccountsClientShowView() => Post(() =>
        {
            var button = Descendants(MainWindow).OfType<ToggleButton>().FirstOrDefault(b => b.GetType().Name == "ViewButton" && Text(b) == "Account Management");
            if (button != null && !button.Active)
                Reachable(button).Click();
        });

        /// <summary>How many nodes the left tree has (none before the view is first shown).</summary>
        public int AccountsClientNodeCount() => OnGtk(AccountsClientNodeCountOnGtk);

        private static int AccountsClientNodeCountOnGtk()
        {
            ViewPlugin view = ViewPlugin.AllViewPlugins.Cast<ViewPlugin>().FirstOrDefault(p => p.GetType().Name == "AccountsView");
            TreeModel model = view == null ? null : AccountsTree("_leftTree")?.Model;
            int count = 0;
            model?.Foreach((m, path, iter) => { count++; return false; });
            return count;
        }

        public string AccountsClientDebug() => OnGtk(() => string.Join(" || ", Gtk.Window.ListToplevels().Where(w => w.Visible && w != MainWindow)
            .Select(w => "[" + w.Title + "] " + string.Join(" / ", Descendants(w).OfType<Label>().Select(l => l.Text)))));

        /// <summary>The folder where the console keeps a group's certificate files (ending with a separator).</summary>
        public string AccountsClientCertificateFolder(string groupPath) => OnGtk(() =>
            System.IO.Path.Combine(AppSettings.AppDataDir, "Certificates") + System.IO.Path.DirectorySeparatorChar + groupPath
            + AccountServerManager.Instance.ActiveServer.Ip + System.IO.Path.DirectorySeparatorChar);

        /// <summary>The texts of the group notebook's certificate display.</summary>
        public string AccountsClientCertificateShown() => OnGtk(() =>
            string.Join("|", Descendants(AccountsField<Widget>("_certificateDisplay")).OfType<Label>().Select(l => l.Text).Where(t => t != "")));

        /// <summary>The names of the account list's selected rows.</summary>
        public string[] AccountsClientSelectedAccounts() => OnGtk(() =>
        {
            TreeView tree = AccountsTree("_groupSpecificTree");
            return tree.Selection.GetSelectedRows(out TreeModel model)
                .Select(p => { model.GetIter(out TreeIter iter, p); return (string)model.GetValue(iter, 0); }).ToArray();
        });

        /// <summary>A window's first list as rows of its first two columns joined by '|'.</summary>
        public string[] AccountsClientRows(string window) => OnGtk(() =>
            StoreRows(Descendants(Window(window)).OfType<TreeView>().First().Model, 0, 1));

        /// <summary>Puts the focus on the left tree, as the user's click on its selected node does.</summary>
        public void AccountsClientFocusTree()
        {
            AccountsFocusMainWindow();
            Post(() => AccountsTree("_leftTree").GrabFocus());
        }
    }
}
