/*
 * Keeps a list of window position and size records keyed by a name built from the window's type
 * and optional id. SaveLayout stores a window's offset from the main window together with its
 * size. RestoreLayout moves the window back relative to where the main window is now, recentering
 * it when the stored corner falls outside. The main window is the first viewable top-level window
 * on the default screen, cached in a static field shared by all instances.
 */
using System.Collections;

namespace com.garmevan.console.common {

    /// <summary>
    /// Stored window positions and sizes, relative to the main window.
    /// </summary>
    public class WindowLayouts : CollectionBase {
        /// <summary>
        /// Set on the first save or restore and not refreshed afterwards.
        /// </summary>
        private static Gdk.Window mainWin;

        public WindowLayout this[int index] {
            get { return List[index] as WindowLayout; }
        }

        public int Add(WindowLayout value) {
            return List.Add(value);
        }

        public bool IsLayoutStored(Gtk.Window window) {
            return FindIndex(window) >= 0;
        }

        /// <summary>
        /// Returns false and leaves the window untouched when no layout exists for its name.
        /// </summary>
        public bool RestoreLayout(Gtk.Window window) {
            int index = FindIndex(window);
            if (index < 0) {
                return false;
            }

            WindowLayout layout = this[index];
            int left = layout.Left;
            int top = layout.Top;
            Gdk.Screen screen = Gdk.Screen.Default;
            if (mainWin == null) {
                foreach (Gdk.Window toplevel in screen.ToplevelWindows) {
                    if (toplevel.IsViewable) {
                        mainWin = toplevel;
                        break;
                    }
                }
            }

            int mainX, mainY, mainWidth, mainHeight;
            mainWin.GetPosition(out mainX, out mainY);
            mainWin.GetSize(out mainWidth, out mainHeight);

            // Center on the main window when the stored position falls outside it
            left += mainX;
            // Only the top-left corner is tested against the main window's bounds; e.g. main at
            // 100,50 sized 800x600 with a stored left of 900 gives 1000, past 900, so a 300-wide
            // window is placed at 100 + 400 - 150 = 350.
            if (left > mainX + mainWidth || left < mainX) left = mainX + (mainWidth / 2 - layout.Width / 2);
            top += mainY;
            if (top > mainY + mainHeight || top < mainY) top = mainY + (mainHeight / 2 - layout.Height / 2);

            window.Move(left, top);
            // Menu-type and non-resizable windows keep their current size.
            if (window.Resizable && window.TypeHint != Gdk.WindowTypeHint.Menu) {
                window.Resize(layout.Width, layout.Height);
            }
            return true;
        }

        public void SaveLayout(Gtk.Window window) {
            int left, top;
            window.GetPosition(out left, out top);
            int width, height;
            window.GetSize(out width, out height);

            WindowLayout layout;
            int index = FindIndex(window);
            // A new layout is added before its fields are set; it is a reference, so the
            // assignments below still update the stored entry.
            if (index >= 0) {
                layout = this[index];
            } else {
                layout = new WindowLayout();
                Add(layout);
            }

            Gdk.Screen screen = Gdk.Screen.Default;
            if (mainWin == null) {
                foreach (Gdk.Window toplevel in screen.ToplevelWindows) {
                    if (toplevel.IsViewable) {
                        mainWin = toplevel;
                        break;
                    }
                }
            }

            int mainX, mainY;
            mainWin.GetPosition(out mainX, out mainY);
            // Stored as offsets from the main window's position.
            left -= mainX;
            top -= mainY;

            layout.Name = WindowName(window);
            layout.Left = left;
            layout.Top = top;
            layout.Width = width;
            layout.Height = height;
        }

        protected int FindIndex(string windowName) {
            for (int i = 0; i < List.Count; i++) {
                WindowLayout layout = this[i];
                // Exact, case-sensitive match; the first entry with the name wins.
                if (layout.Name == windowName) {
                    return i;
                }
            }
            return -1;
        }

        protected int FindIndex(Gtk.Window window) {
            return FindIndex(WindowName(window));
        }

        protected static string WindowName(Gtk.Window window) {
            string typeName = window.GetType().ToString();
            IWindowLayout windowLayout = window as IWindowLayout;
            // Windows implementing IWindowLayout get their id appended, e.g. "TypeName(7)", so
            // several instances of one type keep separate layouts.
            return windowLayout != null ? string.Format("{0}({1})", typeName, windowLayout.GetWindowID()) : typeName;
        }

        /// <summary>
        /// Left and Top hold offsets from the main window's position, Width and Height the window's
        /// size.
        /// </summary>
        public class WindowLayout {
            public int Height;
            public int Left;
            public string Name;
            public int Top;
            public int Width;
        }
    }
}
