using System;
using System.Collections.Generic;
using System.Linq;
using com.garmevan.console.framework;
using Gtk;

namespace tests
{
    /// <summary>Steps on the snapshots window (upload of exported snapshots) and the main toolbar's Snapshots item.</summary>
    public partial class ConsoleDriver
    {
        public const string SnapshotsWindow = "Upload Multiple Snapshots";

        /// <summary>The main toolbar's item of that action (the MainView plugin's toolbar).</summary>
        private static ToolItem MainToolItem(string action) =>
            Descendants(((IToolBar)ViewPlugin.AllViewPlugins.First().getContext().getPlugin("MainView")).getToolbar())
                .OfType<ToolItem>().First(t => t.Name == action);

        public bool MainToolItemVisible(string action) => OnGtk(() => MainToolItem(action).Visible);

        /// <summary>Clicks the main toolbar's item of that action; a window it opens stays open.</summary>
        public void ClickMainToolItem(string action) => Post(() => Reachable((Button)((Bin)MainToolItem(action)).Child).Click());

        /// <summary>The snapshots window's folder list (a plain TreeView, first) and results list (an A5TreeView, second).</summary>
        private static TreeView[] SnapshotLists() => Descendants(Window(SnapshotsWindow)).OfType<TreeView>().OrderBy(t => t.GetType() != typeof(TreeView)).ToArray();

        /// <summary>The queued snapshots as shown: "number|account (guid)|percent|removable|date".</summary>
        public string[] SnapshotQueue() => OnGtk(() =>
        {
            var rows = new List<string>();
            SnapshotLists()[0].Model.Foreach((m, path, iter) =>
            {
                rows.Add(string.Join("|", new[] { 0, 1, 2, 3, 4 }.Select(c => Convert.ToString(m.GetValue(iter, c)))));
                return false;
            });
            return rows.ToArray();
        });

        /// <summary>The results as shown: "number|account|guid|result" for a snapshot, "  message" for an error below it.</summary>
        public string[] SnapshotResults() => OnGtk(() =>
        {
            var rows = new List<string>();
            SnapshotLists()[1].Model.Foreach((m, path, iter) =>
            {
                object result = m.GetValue(iter, 0);
                Func<string, string> member = name => Convert.ToString(result.GetType().GetProperty(name).GetValue(result));
                rows.Add(path.Depth > 1
                    ? "  " + member("GroupAccountName")
                    : string.Join("|", member("Id"), member("GroupAccountName"), member("AccountGuid"), member("Result")));
                return false;
            });
            return rows.ToArray();
        });

        /// <summary>
        /// Browse: picks the folder in the folder chooser the window opens (its current folder, with
        /// nothing selected in it) and opens it.
        /// </summary>
        public void ChooseSnapshotFolder(string folder)
        {
            Click(SnapshotsWindow, "Browse");
            WaitFor(() => Window("Select Snapshot Folder") is FileChooserDialog, "the folder chooser");
            OnGtk(() => ((FileChooserDialog)Window("Select Snapshot Folder")).SetCurrentFolder(folder));
            WaitFor(() => ((FileChooserDialog)Window("Select Snapshot Folder")).CurrentFolder == folder, "the chooser to show " + folder);
            OnGtk(() => ((FileChooserDialog)Window("Select Snapshot Folder")).Respond(ResponseType.Accept));
            WaitForNoWindow("Select Snapshot Folder");
        }

        /// <summary>
        /// Drags the folder onto the window's folder list with the X server's own pointer (XTEST),
        /// as a user's mouse does, from a small window standing in for a file manager: a drag
        /// source that gives the folder's file URI, as a file manager does.
        /// </summary>
        public void DropSnapshotFolder(string folder)
        {
            OnGtk(() =>
            {
                var source = new Button(System.IO.Path.GetFileName(folder));
                Gtk.Drag.SourceSet(source, Gdk.ModifierType.Button1Mask, new[] { new TargetEntry("text/uri-list", 0, 0) }, Gdk.DragAction.Copy);
                source.DragDataGet += (o, e) => e.SelectionData.Set(Gdk.Atom.Intern("text/uri-list", false), 8, System.Text.Encoding.UTF8.GetBytes(new Uri(folder).AbsoluteUri + "\r\n"));
                var files = new Gtk.Window("Files") { source };
                files.Move(0, 0);
                files.ShowAll();
            });
            WaitFor(() => Window("Files")?.IsMapped == true, "the file manager's window");
            System.Threading.Thread.Sleep(500);
            int[] from = OnGtk(() => OnScreen(((Bin)Window("Files")).Child));
            int[] to = OnGtk(() => OnScreen(Reachable(SnapshotLists()[0])));
            IntPtr display = XOpenDisplay(null);
            try
            {
                Pointer(display, from[0], from[1]);
                XTestFakeButtonEvent(display, 1, 1, UIntPtr.Zero);
                for (int step = 1; step <= 20; step++)
                    Pointer(display, from[0] + (to[0] - from[0]) * step / 20, from[1] + (to[1] - from[1]) * step / 20);
                System.Threading.Thread.Sleep(500);
                XTestFakeButtonEvent(display, 1, 0, UIntPtr.Zero);
                XSync(display, 0);
            }
            finally
            {
                XCloseDisplay(display);
            }
            System.Threading.Thread.Sleep(2000);
            OnGtk(() => Window("Files").Destroy());
        }

        /// <summary>Clicks the start button twice at once, as a quick user would: the import starts and is paused at once.</summary>
        public void StartAndPauseImport() => OnGtk(() =>
        {
            Button start = Reachable(ButtonIn(SnapshotsWindow, "Start Import"));
            start.Click();
            start.Click();
        });

        private readonly List<string> progressSeen = new List<string>();

        /// <summary>From now on, records every progress shown in the folder list ("number:percent").</summary>
        public void WatchSnapshotProgress() => OnGtk(() =>
        {
            lock (progressSeen)
                progressSeen.Clear();
            var store = (TreeStore)SnapshotLists()[0].Model;
            store.RowChanged += (o, args) =>
            {
                lock (progressSeen)
                    progressSeen.Add(store.GetValue(args.Iter, 0) + ":" + store.GetValue(args.Iter, 2));
            };
        });

        public string[] SnapshotProgressSeen()
        {
            lock (progressSeen)
                return progressSeen.ToArray();
        }

        /// <summary>Clicks the remove icon of a queued snapshot (its row number from 0).</summary>
        public void RemoveQueuedSnapshot(int row) => OnGtk(() =>
        {
            TreeView list = SnapshotLists()[0];
            TreeViewColumn column = list.Columns.First(c => c.CellRenderers.Any(r => r is CellRendererPixbuf));
            Gdk.Rectangle cell = list.GetCellArea(new TreePath(row.ToString()), column);
            list.ProcessEvent(MouseButton(Gdk.EventType.ButtonPress, list.BinWindow, 1, cell.X + cell.Width / 2.0, cell.Y + cell.Height / 2.0));
        });
    }
}
