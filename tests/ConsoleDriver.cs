using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using com.garmevan.console.common;
using Gtk;

namespace tests
{
    /// <summary>
    /// Works the console's windows from inside its application domain, as a user would: it opens
    /// menus, types into entries found by their labels and clicks buttons found by their text.
    /// Every step runs on the GTK thread; the methods take and return plain values only.
    /// </summary>
    public partial class ConsoleDriver : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Writes the settings of an earlier run into the folder: the stand-in server as the
        /// default connection "Stand-in" (user admin), reconnected on start. GLib's types are
        /// registered here first: GTK# registers them once a process, so the console's domain
        /// must be the first to do it.
        /// </summary>
        public void PrepareSettings(string folder, int port, bool savingAsPercentage)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GLib.GType).TypeHandle);
            AppSettings.AppDataDir = folder;
            var server = new AccountServerInfo(NodeType.AccountServer, "Stand-in", "127.0.0.1", port.ToString()) { UserName = "admin" };
            AccountServerManager.Instance.Add(server);
            AppSettings.Instance.reconnectOnStartUp = true;
            AppSettings.Instance.defaultNameServer = server.UniqueName;
            AppSettings.Instance.displayStoragePercentages = savingAsPercentage;
            AppSettings.Instance.Save();
        }

        // Work for the GTK thread is queued and picked up by a timer on that thread. The timers
        // hold the GDK lock as the dispatch of a user's click does, so a step that opens a modal
        // dialog (whose Run releases and takes that lock again) leaves the main loop working.
        private readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> work = new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
        private int pumping;

        private void Queue(System.Action a)
        {
            if (Interlocked.Exchange(ref pumping, 1) == 0)
                Gdk.Threads.AddTimeout(0, 50, Pump);
            work.Enqueue(a);
        }

        private bool Pump()
        {
            // each item runs from its own one-shot timer, so an item that opens a modal dialog
            // leaves this timer free to run the items that work that dialog
            while (work.TryDequeue(out System.Action a))
                Gdk.Threads.AddTimeout(0, 0, () => { a(); return false; });
            return true;
        }

        public T OnGtk<T>(Func<T> f)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue(() =>
                {
                    try { result = f(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                if (!done.Wait(30000))
                    throw new TimeoutException("The GTK thread did not answer");
            }
            if (error == null && postError != null)
            {
                error = postError;
                postError = null;
            }
            if (error != null)
                throw new Exception(error.ToString());
            return result;
        }

        public void OnGtk(System.Action a) => OnGtk(() => { a(); return true; });

        /// <summary>Runs a on the GTK thread without waiting for it, for steps that open a modal dialog.</summary>
        public void Post(System.Action a) => Queue(() =>
        {
            try { a(); }
            catch (Exception ex) { postError = ex; }
        });

        private Exception postError;

        public void WaitFor(Func<bool> condition, string what, int milliseconds = 30000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!OnGtk(condition))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what + "; open windows: " + string.Join(", ", Windows())
                        + (Windows().Contains("Error") ? " (" + Labels("Error") + ")" : ""));
                Thread.Sleep(100);
            }
        }

        /// <summary>Closes the open modal dialogs, the innermost first, with their texts for the report.</summary>
        public string[] CloseModalDialogs()
        {
            var closed = new List<string>();
            for (int round = 0; round < 5; round++)
            {
                string[] open = OnGtk(() => Gtk.Window.ListToplevels().OfType<Dialog>().Where(d => d.Visible && d.Modal).Reverse().Select(d =>
                {
                    string text = d.Title + " (" + string.Join(" ", Descendants(d).OfType<Label>().Select(l => l.Text)) + ")";
                    if (round == 0)
                        d.Respond(ResponseType.DeleteEvent);
                    else
                        d.Destroy(); // one that is not run as a dialog, or that a response did not close
                    return text;
                }).ToArray());
                if (open.Length == 0)
                    break;
                closed.AddRange(open);
                Thread.Sleep(500);
            }
            return closed.ToArray();
        }

        public void WaitForMainWindow()
        {
            var end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    if (OnGtk(() => MainWindow != null && MainWindow.Visible))
                        return;
                }
                catch (Exception) when (DateTime.Now < end)
                {
                }
                if (DateTime.Now > end)
                    throw new TimeoutException("The main window did not come up");
                Thread.Sleep(200);
            }
        }

        public static Gtk.Window MainWindow => Gtk.Window.ListToplevels().FirstOrDefault(w => w.GetType().Name == "MyWindow");

        /// <summary>Titles of the visible windows, the main window first.</summary>
        public string[] Windows() => OnGtk(() => Gtk.Window.ListToplevels().Where(w => w.Visible && w.Title != null).Select(w => w.Title).ToArray());

        public string MainTitle() => OnGtk(() => MainWindow.Title);

        public string StatusText() => OnGtk(StatusTextOnGtk);

        public static string StatusTextOnGtk() => Descendants(MainWindow).OfType<Statusbar>().SelectMany(Descendants).OfType<Label>().Select(l => l.Text).FirstOrDefault();

        /// <summary>Labels of the view buttons in the side box.</summary>
        public string[] ViewButtons() => OnGtk(() => Descendants(MainWindow).Where(w => w.GetType().Name == "ViewButton" && w.Visible).Select(Text).ToArray());

        public void WaitForWindow(string title) => WaitFor(() => Window(title) != null, "window '" + title + "'");

        /// <summary>Activates a menu item that opens a dialog, and gives the title of the new dialog.</summary>
        public string Open(params string[] menuPath)
        {
            var before = new HashSet<Gtk.Window>(OnGtk(() => Gtk.Window.ListToplevels().Where(w => w.Visible).ToList()));
            Menu(menuPath);
            string found = null;
            WaitFor(() => (found = Gtk.Window.ListToplevels().Where(w => w.Visible && w.Title != null && !before.Contains(w)).Select(w => w.Title).FirstOrDefault()) != null, "a dialog from " + string.Join(" > ", menuPath));
            return found;
        }

        public string Proxy(string url) => OnGtk(() => System.Net.WebRequest.DefaultWebProxy.GetProxy(new Uri(url)).ToString());

        public void WaitForNoWindow(string title) => WaitFor(() => !Gtk.Window.ListToplevels().Any(w => w.Visible && w.Title == title && w != MainWindow), "window '" + title + "' to close");

        /// <summary>The visible window with that title; a dialog before the main window.</summary>
        private static Gtk.Window Window(string title) => Gtk.Window.ListToplevels().Where(w => w.Visible && w.Title == title).OrderBy(w => w == MainWindow).FirstOrDefault();

        private static string Plain(string label) => label?.Replace("__", "\u0001").Replace("_", "").Replace("\u0001", "_");

        private static IEnumerable<Widget> Descendants(Widget widget)
        {
            yield return widget;
            if (widget is Container container)
                foreach (Widget child in container.AllChildren.Cast<Widget>())
                    foreach (Widget w in Descendants(child))
                        yield return w;
        }

        /// <summary>
        /// The widget, once a user can reach it: it and every parent shown and sensitive, up to a
        /// shown window or pop-up menu (a menu under an item opens from that item). A widget that
        /// GTK draws and treats as insensitive (its state) counts as insensitive.
        /// </summary>
        private static T Reachable<T>(T widget) where T : Widget
        {
            Widget top = widget;
            for (Widget w = widget; w != null; top = w, w = w is Menu menu && menu.AttachWidget != null ? menu.AttachWidget : w.Parent)
            {
                if (!(w is Menu { AttachWidget: not null }) && (!w.Visible || !w.Sensitive || w.State == StateType.Insensitive))
                    throw new InvalidOperationException("A user cannot reach " + (Text(widget) is { Length: > 0 } t ? "'" + t + "'" : widget.GetType().Name)
                        + ": " + (w == widget ? "it" : "its parent " + w.GetType().Name) + " is " + (w.Visible ? "insensitive" : "hidden"));
            }
            if (!(top is Gtk.Window))
                throw new InvalidOperationException("A user cannot reach " + (Text(widget) is { Length: > 0 } t ? "'" + t + "'" : widget.GetType().Name) + ": it is in no window");
            return widget;
        }

        /// <summary>The action, once one of its toolbar buttons or menu items can be reached.</summary>
        private static Gtk.Action Reachable(Gtk.Action action)
        {
            Exception error = null;
            foreach (Widget proxy in action.Proxies)
            {
                try { Reachable(proxy); return action; }
                catch (InvalidOperationException ex) { error = ex; }
            }
            throw error ?? new InvalidOperationException("The action " + action.Name + " has no button or menu item");
        }

        private static string Text(Widget widget) =>
            widget is Label label ? Plain(label.LabelProp) :
            widget is Bin bin && bin.Child != null ? Text(bin.Child) :
            widget is Container c ? string.Join("", c.Children.Select(Text)) : "";

        // ---- menus -------------------------------------------------------------------------

        private static MenuItem MenuItemAt(string[] path)
        {
            IEnumerable<Widget> items = Descendants(MainWindow).OfType<MenuBar>().First().Children;
            MenuItem item = null;
            foreach (string label in path)
            {
                item = items.OfType<MenuItem>().FirstOrDefault(i => Text(i) == label && (item != null || i.Visible))
                       ?? throw new InvalidOperationException("No menu item '" + label + "' among: " + string.Join(", ", items.OfType<MenuItem>().Select(Text)));
                items = (item.Submenu as Menu)?.Children ?? new Widget[0];
            }
            return item;
        }

        /// <summary>Labels of the visible items of a menu, e.g. ("Connections").</summary>
        public string[] MenuItems(params string[] path) => OnGtk(() =>
            ((Menu)MenuItemAt(path).Submenu).Children.Where(i => i.Visible && !(i is SeparatorMenuItem)).Select(Text).ToArray());

        public bool MenuItemVisible(params string[] path) => OnGtk(() => MenuItemAt(path).Visible);

        /// <summary>Activates a menu item; a dialog it opens stays open.</summary>
        public void Menu(params string[] path) => Post(() => Reachable(MenuItemAt(path)).Activate());

        // ---- dialogs -----------------------------------------------------------------------

        /// <summary>Types text into the entry that the label names (its mnemonic widget).</summary>
        public void Type(string window, string label, string text) => OnGtk(() =>
        {
            Widget target = Descendants(Window(window)).OfType<Label>().First(l => Plain(l.LabelProp) == label).MnemonicWidget;
            Entry entry = target as Entry ?? (target as ComboBoxEntry)?.Entry ?? (Entry)Descendants(target).First(w => w is Entry);
            entry.Text = text;
        });

        private static Button ButtonIn(string window, string label) =>
            Descendants(Window(window)).OfType<Button>().FirstOrDefault(b => Text(b) == label)
            ?? throw new InvalidOperationException("No button '" + label + "' in " + window);

        public bool Sensitive(string window, string button) => OnGtk(() => ButtonIn(window, button).Sensitive);

        /// <summary>Clicks a button (a check or radio button toggles); a dialog it opens stays open.</summary>
        public void Click(string window, string button) => Post(() => Reachable(ButtonIn(window, button)).Click());

        public bool Active(string window, string button) => OnGtk(() => ((ToggleButton)ButtonIn(window, button)).Active);

        /// <summary>The texts of all labels of a window, joined by new lines.</summary>
        public string Labels(string window) => OnGtk(() => string.Join("\n", Descendants(Window(window)).OfType<Label>().Where(l => l.Visible).Select(l => l.Text)));

        /// <summary>Sends a window its close request (the title-bar close button).</summary>
        public void Close(string window) => Post(() =>
        {
            var w = Window(window);
            var e = Gdk.EventHelper.New(Gdk.EventType.Delete);
            w.ProcessEvent(e);
        });

        /// <summary>Reads a public field or property path of a window, e.g. "connectionSettingsPage.edtHost.Text".</summary>
        public string Member(string window, string path) => OnGtk(() => Convert.ToString(Walk(Window(window), path, null, false)));

        /// <summary>Sets a public field or property path of a window's widgets, as the user's input would.</summary>
        public void SetMember(string window, string path, object value) => OnGtk(() => Walk(Window(window), path, value, true));

        private static object Walk(object target, string path, object value, bool set)
        {
            string[] names = path.Split('.');
            for (int i = 0; i < names.Length; i++)
            {
                Type type = target.GetType();
                var field = type.GetField(names[i], BindingFlags.Public | BindingFlags.Instance);
                var property = field == null ? type.GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance) : null;
                if (field == null && property == null)
                    throw new InvalidOperationException(type.Name + " has no public member " + names[i]);
                if (set && i == names.Length - 1)
                {
                    Type memberType = field?.FieldType ?? property.PropertyType;
                    object converted = memberType.IsEnum ? Enum.Parse(memberType, value.ToString()) : Convert.ChangeType(value, memberType);
                    if (field != null) field.SetValue(target, converted); else property.SetValue(target, converted);
                    return null;
                }
                target = field != null ? field.GetValue(target) : property.GetValue(target);
            }
            return target;
        }

        /// <summary>
        /// Types text into the n-th entry of a window (for entries no label names), key by key as
        /// far as the window sees it: the text, then a key release (of Return when asked).
        /// </summary>
        public void TypeKeys(string window, int entry, string text, bool pressReturn = false) => OnGtk(() =>
        {
            Entry target = Descendants(Window(window)).OfType<Entry>().Where(e => e.Visible).ElementAt(entry);
            target.Text = text;
            target.GrabFocus();
            var key = new Gdk.EventKey(Gdk.EventHelper.New(Gdk.EventType.KeyRelease).Handle);
            var raw = (GdkEventKeyRaw)System.Runtime.InteropServices.Marshal.PtrToStructure(key.Handle, typeof(GdkEventKeyRaw));
            raw.window = target.GdkWindow.Handle;
            raw.keyval = pressReturn ? (uint)Gdk.Key.Return : (uint)Gdk.Key.a;
            System.Runtime.InteropServices.Marshal.StructureToPtr(raw, key.Handle, false);
            target.ProcessEvent(key);
        });

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct GdkEventKeyRaw
        {
            public Gdk.EventType type;
            public IntPtr window;
            public sbyte send_event;
            public uint time;
            public uint state;
            public uint keyval;
            public int length;
            public IntPtr str;
            public ushort hardware_keycode;
            public byte group;
            public uint is_modifier;
        }

        /// <summary>A mouse button event on a GDK window, at a point of it.</summary>
        private static Gdk.EventButton MouseButton(Gdk.EventType type, Gdk.Window window, uint button, double x = 0, double y = 0)
        {
            var evnt = Gdk.EventHelper.New(type);
            var raw = (GdkEventButtonRaw)System.Runtime.InteropServices.Marshal.PtrToStructure(evnt.Handle, typeof(GdkEventButtonRaw));
            raw.window = window.Handle;
            raw.x = x;
            raw.y = y;
            raw.button = button;
            raw.time = Gtk.Global.CurrentEventTime;
            System.Runtime.InteropServices.Marshal.StructureToPtr(raw, evnt.Handle, false);
            return new Gdk.EventButton(evnt.Handle);
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct GdkEventButtonRaw
        {
            public Gdk.EventType type;
            public IntPtr window;
            public sbyte send_event;
            public uint time;
            public double x;
            public double y;
            public IntPtr axes;
            public uint state;
            public uint button;
            public IntPtr device;
            public double x_root;
            public double y_root;
        }

        /// <summary>Presses a button (its "pressed" signal), for buttons that act on press.</summary>
        public void Press(string window, string button) => Post(() => Reachable(ButtonIn(window, button)).Press());

        /// <summary>The texts of the first column of a window's first list.</summary>
        public string[] Rows(string window) => OnGtk(() => RowsOnGtk(window));

        public static string[] RowsOnGtk(string window)
        {
            TreeModel model = Descendants(Window(window)).OfType<TreeView>().First().Model;
            var rows = new List<string>();
            model.Foreach((m, path, iter) => { rows.Add(Convert.ToString(m.GetValue(iter, 0))); return false; });
            return rows.ToArray();
        }

        public string EntryText(string window, int entry) => OnGtk(() => Descendants(Window(window)).OfType<Entry>().Where(e => e.Visible).ElementAt(entry).Text);

        /// <summary>Waits for a new dialog while the given ones close or stay, and gives its title.</summary>
        public string WaitForNewWindowAfter(params string[] windows)
        {
            string found = null;
            WaitFor(() => (found = Gtk.Window.ListToplevels().Where(w => w.Visible && w.Modal && w.Title != null && !windows.Contains(w.Title) && w != MainWindow).Select(w => w.Title).LastOrDefault()) != null, "a dialog after " + string.Join(", ", windows));
            return found;
        }

        /// <summary>Runs the console's background session toucher once, as its timer does every five minutes.</summary>
        public void TouchSession()
        {
            object task = MainWindow.GetType().GetField("_backgroundClassicUserSessionToucher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MainWindow);
            var action = (System.Action)task.GetType().GetField("_action", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
            action();
        }

        /// <summary>Selects the row of a window's first list whose first column is text.</summary>
        public void SelectRow(string window, string text) => OnGtk(() =>
        {
            TreeView view = Descendants(Window(window)).OfType<TreeView>().First();
            view.Model.Foreach((m, path, iter) =>
            {
                if (Convert.ToString(m.GetValue(iter, 0)) != text)
                    return false;
                view.Selection.SelectIter(iter);
                return true;
            });
        });

        // ---- toolbars ----------------------------------------------------------------------

        /// <summary>Right-clicks the main window's first toolbar, which opens its style menu.</summary>
        public void ToolbarContextMenu() => Post(() =>
            GLib.Signal.Emit(Descendants(MainWindow).OfType<Toolbar>().First(t => t.Visible), "popup_context_menu", 5, 5, 3));

        /// <summary>Activates an item of the open pop-up menu, e.g. ("Style", "Icons Only").</summary>
        public void PopupMenu(params string[] path)
        {
            WaitForPopup();
            Post(() => Reachable(PopupMenuItem(path)).Activate());
        }

        /// <summary>
        /// Chooses an entry of a combo box as a user does: the box pops up its list and the entry
        /// (by its position) is clicked in it.
        /// </summary>
        private void ChooseInList(Func<ComboBox> box, Func<ComboBox, int> entry)
        {
            Post(() => Reachable(box()).Popup());
            WaitForPopup();
            OnGtk(() =>
            {
                ComboBox combo = box();
                Menu list = Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().First(m => m.AttachWidget == combo);
                list.ActivateItem(Reachable((MenuItem)list.Children[entry(combo)]), true);
            });
        }

        /// <summary>A right click's menu pops up once the GTK thread has taken in the click.</summary>
        private void WaitForPopup() =>
            WaitFor(() => Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().Any(), "a pop-up menu");

        private static MenuItem PopupMenuItem(string[] path)
        {
            IEnumerable<Widget> items = Gtk.Window.ListToplevels().Where(w => w.Visible).SelectMany(w => w.Children).OfType<Menu>().SelectMany(m => m.Children);
            MenuItem item = null;
            foreach (string label in path)
            {
                item = items.OfType<MenuItem>().First(i => Text(i) == label);
                items = (item.Submenu as Menu)?.Children ?? new Widget[0];
            }
            return item;
        }

        /// <summary>
        /// Clicks an item of the open pop-up menu by its label (a submenu's item by the path to it)
        /// with the X server's own pointer (XTEST), as a user's mouse does: the pointer rests on
        /// each item on the way until it is lit (and its submenu is up), then the button goes down
        /// and up on the last. The pointer then goes back where it was: with no window manager on
        /// the display, the keyboard focus follows it.
        /// </summary>
        public void PointerPopupItem(params string[] labels)
        {
            WaitForPopup();
            int[] was = OnGtk(() =>
            {
                Gdk.Display.Default.GetPointer(out int x, out int y);
                return new[] { x, y };
            });
            IntPtr display = XOpenDisplay(null);
            try
            {
                for (int i = 1; i <= labels.Length; i++)
                {
                    string[] path = labels.Take(i).ToArray();
                    int[] at = OnGtk(() => OnScreen(Reachable(PopupMenuItem(path))));
                    // a menu that pops up leaves the first move over it unheeded
                    Pointer(display, at[0] - 5, at[1]);
                    Pointer(display, at[0], at[1]);
                    WaitFor(() => PopupMenuItem(path).State == StateType.Prelight
                                  && (i == labels.Length || PopupMenuItem(path).Submenu is Menu { Toplevel: { Visible: true } }), "the pointer on " + string.Join(" > ", path));
                }
                XTestFakeButtonEvent(display, 1, 1, UIntPtr.Zero);
                XSync(display, 0);
                Thread.Sleep(100);
                XTestFakeButtonEvent(display, 1, 0, UIntPtr.Zero);
                XSync(display, 0);
                Thread.Sleep(100);
                Pointer(display, was[0], was[1]);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        /// <summary>
        /// Clicks a tree's row (shown first) with the X server's own pointer (XTEST): the button
        /// goes down and up at once, so both reach the program together, as a quick click's do.
        /// </summary>
        private void PointerClickRow(Func<TreeView> tree, Func<TreeModel, TreePath> row, uint button)
        {
            // the point in the row's first cell, once the tree has scrolled to it (null before)
            int[] RowOnScreen()
            {
                TreeView view = Reachable(tree());
                TreePath path = row(view.Model);
                Gdk.Rectangle cell = ShownRowArea(view, path);
                int cellX = cell.X + Math.Min(cell.Width / 2, 30), cellY = cell.Y + cell.Height / 2;
                if (cellX >= view.VisibleRect.Width || cellY < 0 || cellY >= view.VisibleRect.Height
                    || !view.GetPathAtPos(cellX, cellY, out TreePath there) || there.Compare(path) != 0)
                    return null;
                view.BinWindow.GetOrigin(out int x, out int y);
                return new[] { x + cellX, y + cellY };
            }
            int[] at = null;
            WaitFor(() => (at = RowOnScreen()) != null, "the row to click on");
            IntPtr display = XOpenDisplay(null);
            try
            {
                Pointer(display, at[0], at[1]);
                XTestFakeButtonEvent(display, button, 1, UIntPtr.Zero);
                XTestFakeButtonEvent(display, button, 0, UIntPtr.Zero);
                XSync(display, 0);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        /// <summary>
        /// A row's area in the tree's first visible column (bin window coordinates), once the row
        /// is shown: its parents expanded and the tree scrolled to it.
        /// </summary>
        private static Gdk.Rectangle ShownRowArea(TreeView view, TreePath path)
        {
            view.ExpandToPath(path);
            view.ScrollToCell(path, null, false, 0, 0);
            return view.GetCellArea(path, view.Columns.First(c => c.Visible));
        }

        /// <summary>The middle of a widget, on the screen.</summary>
        private static int[] OnScreen(Widget widget)
        {
            widget.Toplevel.GdkWindow.GetOrigin(out int x, out int y);
            widget.TranslateCoordinates(widget.Toplevel, widget.Allocation.Width / 2, widget.Allocation.Height / 2, out int dx, out int dy);
            return new[] { x + dx, y + dy };
        }

        private static void Pointer(IntPtr display, int x, int y)
        {
            XTestFakeMotionEvent(display, -1, x, y, UIntPtr.Zero);
            XSync(display, 0);
            Thread.Sleep(50);
        }

        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        private static extern int XSync(IntPtr display, int discard);

        [System.Runtime.InteropServices.DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);

        [System.Runtime.InteropServices.DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, int press, UIntPtr delay);

        public string ToolbarStyles() => OnGtk(() => string.Join(",", Descendants(MainWindow).OfType<Toolbar>().Where(t => t.Visible).Select(t => t.ToolbarStyle + "/" + t.IconSize)));

        public string Setting(string name) => OnGtk(() => Convert.ToString(typeof(AppSettings).GetField(name).GetValue(AppSettings.Instance)));
    }
}
