using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

using Gtk;
using Gdk;

using Microsoft.Win32;

using CookComputing.XmlRpc;

using System.Diagnostics;
using System.Management;
using System.Security.Policy;
using System.Reflection;

namespace com.garmevan.console.common
{
    public class Utils
    {
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_SHOWWINDOW = 0x0040;

        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;

        private const string FEATURE_BROWSER_EMULATION_REG_KEY =
            @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        private const string INTERNET_EXPLORER_REG_KEY = @"Software\Microsoft\Internet Explorer";

        private const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
        private const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;
        private const int INTERNET_POINTER_MEMORY_SIZE = 4;

        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        static Cursor busyCursor;

        #region External functions

        [DllImport("libgtk-win32-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void gtk_window_set_transient_for(IntPtr window, IntPtr parent);
        [DllImport("libgdk-win32-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr gdk_win32_drawable_get_handle(IntPtr raw);

        [DllImport("kernel32")]
        extern static int GetLastError();

        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool enable);

        /// <summary>
        /// Enables or disables input to a window while one of its dialogs is open; GTK's own
        /// sensitivity does this on every platform. GTK takes the focus from a window made
        /// insensitive, so the widget that had it gets it back when the window is enabled again.
        /// </summary>
        public static void EnableWindow(Gtk.Window window, bool enable)
        {
            if (!enable && window.Focus != null)
                window.Data["FocusBeforeDisabled"] = window.Focus;
            window.Sensitive = enable;
            if (enable && window.Data["FocusBeforeDisabled"] is Widget focus)
            {
                window.Data.Remove("FocusBeforeDisabled");
                if (focus.Toplevel == window)
                    window.Focus = focus;
            }
        }
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, uint wParam, int lParam);

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        #endregion

        #region General info functions

        /// <summary>
        /// Just a helper function to convert true -> true
        /// </summary>
        /// <param name="trueOrFalse">String containing true or false</param>
        /// <returns>True if string is true, otherwise false</returns>
        public static bool TrueOrFalse(string trueOrFalse)
        {
            // Only a case-insensitive "true" (after trimming) gives true; anything else, including
            // "yes" or "1", gives false. A null argument throws.
            return trueOrFalse.Trim().ToLower().Equals("true");
        }

        /// <summary>
        /// Take a list of T and convert to a comma seperated list (CSV)
        /// </summary>
        /// <typeparam name="T">type of list</typeparam>
        /// <param name="list">list T</param>
        /// <returns>comma seperate list (CSV)</returns>
        public static string CSVfromList<T>(IList<T> list)
        {
            // Values are separated by commas with no space, e.g. [1, 2] becomes "1,2".
            StringBuilder csvList = new StringBuilder();
            foreach (var item in list)
            {
                //Append Delimiter
                if (csvList.Length > 0) csvList.Append(',');

                // Embedded quotes are doubled, so "a"b becomes "a""b" before deciding whether the
                // value needs wrapping.
                var value = item.ToString().Replace("\"", "\"\"");

                //Add double quote for strings
                if (value.IndexOf('"') >= 0 || !(value.IndexOf(',') < 0))
                {
                    csvList.Append('"').Append(value).Append('"');
                }
                else
                {
                    csvList.Append(value);
                }
            }
            return csvList.ToString();
        }

        /// <summary>
        /// Take a comma seperated list (CSV) and return a list of type T
        /// </summary>
        /// <typeparam name="T">list type</typeparam>
        /// <param name="csv">comma seperated list (CSV)</param>
        /// <returns>list type of T</returns>
        public static List<T> CSVtoList<T>(string csv) where T : IConvertible
        {
            // A null or empty input gives an empty list, not a list with one empty item.
            if (String.IsNullOrEmpty(csv))
                return new List<T>();

            const char DELIMITER = ',';

            List<string> csvItems = new List<string>();
            StringBuilder currentItem = new StringBuilder(csv.Length);

            // inDoubleQuotes says whether the parser is inside a quoted section.
            // inDoubleQuoteString says whether the last character was a quote, so that a second
            // quote right after it is kept as a literal quote.
            bool inDoubleQuotes = false;
            bool inDoubleQuoteString = false;
            foreach (char item in csv)
            {
                switch (item)
                {
                    case '"':
                        // With two quotes in a row, the second one adds a literal quote. Both
                        // flags flip again, so "a""b" parses to a"b with the quoted section still
                        // open.
                        if (inDoubleQuoteString)
                            currentItem.Append('"');

                        inDoubleQuoteString = !inDoubleQuoteString;
                        inDoubleQuotes = !inDoubleQuotes;
                        break;
                    case DELIMITER:
                        if (inDoubleQuotes)
                        {
                            currentItem.Append(DELIMITER);
                        }
                        else
                        { // new item
                            // Items are trimmed, so " 1, 2" gives "1" and "2". Spaces inside
                            // quotes at either end of an item are lost as well.
                            csvItems.Add(currentItem.ToString().Trim());
                            currentItem.Remove(0, currentItem.Length);
                        }
                        // Any character other than a quote ends the pair, so the next quote cannot
                        // be taken as an escaped quote.
                        inDoubleQuoteString = false;
                        break;
                    default:
                        currentItem.Append(item);
                        inDoubleQuoteString = false;
                        break;
                }
            }
            // An unbalanced quote, e.g. "a,b with no closing quote, throws. The "{0}" is passed as
            // the message and csv as the parameter name, so it is not filled in.
            if (inDoubleQuotes)
                throw new ArgumentException("{0} does not conform to CSV standards", csv);

            // The last item has no comma after it, so it is added here. A trailing comma therefore
            // gives a final empty item, and converting that empty item to a numeric T throws.
            csvItems.Add(currentItem.ToString().Trim());

            List<T> newList = new List<T>(csvItems.Count);
            foreach (string csvItem in csvItems)
            {
                // Convert.ChangeType uses the current culture, so numbers with decimals depend on
                // the locale. An item that cannot be converted throws FormatException.
                newList.Add((T)Convert.ChangeType(csvItem, typeof(T)));
            }

            return newList;
        }

        /// <summary>
        /// Take a comma seperated list (CSV) and return an array of type T
        /// </summary>
        /// <typeparam name="T">array type</typeparam>
        /// <param name="csv">comma seperated list (CSV)</param>
        /// <returns>array of type T</returns>
        public static T[] CSVtoArray<T>(string csv) where T : IConvertible
        {
            return CSVtoList<T>(csv).ToArray();
        }

        #endregion

        #region Enum Helper functions

        /// <summary>
        /// Counts the values that GetValues returns, so aliased names that share one value are each
        /// counted. The arrays made from it are only safe to index by enum value when the values
        /// run 0..n-1.
        /// </summary>
        public static int EnumEntryCount(Type enumType)
        {
            return Enum.GetValues(enumType).Length;
        }

        public static int[] IntArrayForEnum(Type enumType)
        {
            return new int[EnumEntryCount(enumType)];
        }
        
        public static bool[] BoolArrayForEnum(Type enumType)
        {
            return new bool[EnumEntryCount(enumType)];
        }

        #endregion

        #region Window helper functions

        /// <summary>
        /// Convert a color to a string value: #XXYYZZ
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static string ColorToString(Gdk.Color color)
        {
            // Each channel is 16-bit and written as four hex digits, so the result is "#" plus 12
            // digits, e.g. red 0xFFFF gives "#FFFF00000000", not a 6-digit web colour.
            return String.Format("#{0}{1}{2}", color.Red.ToString("X4"), color.Green.ToString("X4"),
                                 color.Blue.ToString("X4"));
        }


        /// <summary>
        /// Try to forcre a widget above all other windows
        /// </summary>
        /// <param name="widget">widget to place on top</param>
        public static void KeepWindowOnTop(Gtk.Widget widget)
        {
            KeepWindowOnTop(widget, null);
        }

        /// <summary>
        /// Try to forcre a widget above another widget
        /// </summary>
        /// <param name="widget">widget to place on top</param>
        /// <param name="parent">widget that widget needs to be above</param>
        public static void KeepWindowOnTop(Gtk.Widget widget, Gtk.Widget parent)
        {
            // A null parent gives a null window, which makes the call below use HWND_TOPMOST.
            Gdk.Window topWindow = GetWindowForWidget(parent);
            KeepWindowOnTop(Utils.GetWindowForWidget(widget), topWindow);
        }

        /// <summary>
        /// Get the Gdk Window for a given widget
        /// </summary>
        /// <param name="widget">check window for this widget</param>
        /// <returns>Gdk Window for a given widget</returns>
        public static Gdk.Window GetWindowForWidget(Gtk.Widget widget)
        {
            if (widget == null)
                return null;

            // Showing an unmapped widget has the side effect of making it visible, so that a
            // GdkWindow can exist.
            if (!widget.IsMapped)
            {
                widget.Show();
            }

            // Walks up through parents until one has its own GdkWindow; returns null if none has
            // one.
            while (widget != null && widget.GdkWindow == null)
            {
                widget = widget.Parent;
            }

            return widget == null ? null : widget.GdkWindow;
        }

        /// <summary>
        /// Try to forcre a window above all other windows
        /// </summary>
        /// <param name="window">window to place on top</param>
        protected static void KeepWindowOnTop(Gdk.Window window)
        {
            KeepWindowOnTop(window, null);
        }

        /// <summary>
        /// Try to forcre a window above another window
        /// </summary>
        /// <param name="window">window to place on top</param>
        /// <param name="parent">window that window needs to be above</param>
        protected static void KeepWindowOnTop(Gdk.Window window, Gdk.Window parent)
        {
            if (window == null)
                return;

            // Leaves position, size and activation unchanged, so only the z-order is altered.
            const uint flags = SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE;

            IntPtr topWindow = HWND_TOPMOST;
            IntPtr windowHandle = gdk_win32_drawable_get_handle(window.Handle);
            IntPtr placedWindow = windowHandle;
            if (parent != null)
            {
                // When a parent is given, the parent is placed just after the window in the
                // z-order, which leaves the window above that parent rather than making it topmost.
                placedWindow = gdk_win32_drawable_get_handle(parent.Handle);
                topWindow = windowHandle;
            }
            
            // The first call passes IntPtr.Zero (HWND_TOP) with SWP_SHOWWINDOW to show the window
            // and raise it. Only the second call places it topmost or above the parent.
            SetWindowPos(windowHandle, IntPtr.Zero, 0, 0, 0, 0,
                         SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE);
            if (!SetWindowPos(placedWindow, topWindow, 0, 0, 0, 0, flags))
            {
                // GetLastError is imported without SetLastError, so the code it reports may have
                // been overwritten by the runtime.
                Console.WriteLine("Unable to keep window on top ({0})", GetLastError());
            }
        }


        /// <summary>
        /// Set Console Window transient for dialog
        /// Must be called after dialog is mapped, and thus visible
        /// </summary>
        /// <param name="window">Console Window</param>
        /// <param name="parent">Dialog Window</param>
        public static void SetTransientFor(IntPtr window, IntPtr parent)
        {
            gtk_window_set_transient_for(window, parent);
        }

        /// <summary>
        /// The Windows handle (HWND) of a window; the window is realized first so it has one.
        /// </summary>
        public static IntPtr GetNativeWindowHandle(Gtk.Window window)
        {
            window.Realize();
            return gdk_win32_drawable_get_handle(window.GdkWindow.Handle);
        }

        public static void ClearWebBrowserCookies()
        {
            // The WinINet cookie store exists only on Windows.
            if (!OSInfo.IsWindows)
                return;
            // The buffer holds a single 32-bit option value, which is why 4 bytes are used.
            IntPtr optionPtr = Marshal.AllocHGlobal(INTERNET_POINTER_MEMORY_SIZE);
            Marshal.WriteInt32(optionPtr, INTERNET_SUPPRESS_COOKIE_PERSIST);
            // A null hInternet applies the option to the whole process, not to one handle.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SUPPRESS_BEHAVIOR, optionPtr, INTERNET_POINTER_MEMORY_SIZE);
            Marshal.FreeHGlobal(optionPtr);
        }

        public static void FixSubMenuItemHandler(object sender, EventArgs e)
        {
            Gtk.Action action = sender as Gtk.Action;
            if (action == null)
                return;

            try
            {
                // Only a proxy that has been realized has a GdkWindow that can receive the
                // synthetic click.
                var widget = action.Proxies.FirstOrDefault(act => act.GdkWindow != null);
                if (widget == null)
                    return;

                Gdk.Window gdkWindow = widget.GdkWindow;
                if (gdkWindow == null)
                    return;

                IntPtr windowHandle = gdk_win32_drawable_get_handle(gdkWindow.Handle);
                if (windowHandle == IntPtr.Zero)
                    return;

                int mouseX, mouseY;
                ModifierType modifierType;
                gdkWindow.GetPointer(out mouseX, out mouseY, out modifierType);

                // lParam packs y into the high word and x into the low word, e.g. x=10,y=20 gives
                // 0x0014000A. Negative coordinates would spill into the other word.
                int mousePosition = (mouseY << 16) | mouseX;
                
                // Down is sent before up, both synchronously, so the widget sees a full click at
                // the current pointer position.
                SendMessage(windowHandle, WM_LBUTTONDOWN, 0, mousePosition);
                SendMessage(windowHandle, WM_LBUTTONUP, 0, mousePosition);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Cursor Activation

        /// <summary>
        /// Activate Hand Cursor for a widget's window
        /// </summary>
        /// <param name="widget">widget to control cursor</param>
        public static void ActivateHandCursor(Widget widget)
        {
            Cursor handCursor;
            try
            {
                Display display = widget.GdkWindow.Display;
                string fileName = "hand3.png";
                string imageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", fileName);
                Pixbuf pixbuf = new Pixbuf(File.ReadAllBytes(imageFile));
                // The hotspot is the top centre of the image, e.g. a 32px-wide image gives hotspot
                // x=16, y=0. A new cursor is built on each call.
                handCursor = new Gdk.Cursor(display, pixbuf, pixbuf.Width / 2, 0);
            }
            catch (Exception)
            {
                // Any failure to load the image falls back to the stock hand cursor.
                handCursor = new Gdk.Cursor(Gdk.CursorType.Hand1);
            }
            widget.GdkWindow.Cursor = handCursor;
        }

        /// <summary>
        /// Activate Busy Cursor for a widget
        /// </summary>
        /// <param name="widget">widget to control cursor</param>
        public static void ActivateBusyCursor(Widget widget)
        {
            // The busy cursor is built once and cached for the whole process, on the display of
            // the first widget it is used with.
            if (busyCursor == null)
            {
                try
                {
                    Display display = widget.GdkWindow.Display;
                    string fileName;

                    // The image is chosen by what the display can show: full alpha, colour only,
                    // or black and white.
                    if (display.SupportsCursorAlpha())
                    {
                        fileName = "busy_cursor.png";
                    }
                    else if (display.SupportsCursorColor())
                    {
                        fileName = "busy_cursor_no_alpha.png";
                    }
                    else
                    {
                        fileName = "busy_cursor_bw.png";
                    }

                    string imageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", fileName);
                    Pixbuf pixbuf = new Pixbuf(File.ReadAllBytes(imageFile));
                    // The hotspot is at the centre, e.g. a 32x32 image gives (16,16).
                    busyCursor = new Gdk.Cursor(display, pixbuf, pixbuf.Width / 2, pixbuf.Height / 2);
                }
                catch (Exception)
                {
                    busyCursor = new Gdk.Cursor(Gdk.CursorType.Watch);
                }
            }

            widget.GdkWindow.Cursor = busyCursor;
        }

        /// <summary>
        /// Deactivte Busy Cursor for a widget
        /// </summary>
        /// <param name="widget">widget to control cursor</param>
        public static void DeactivateBusyCursor(Widget widget)
        {
            // A null cursor makes the window inherit its parent's cursor again.
            widget.GdkWindow.Cursor = null;
        }

        #endregion

        #region TreeView Helper Functions

        /// <summary>
        /// Get an array of selected iters from a TreeView
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public static TreeIter[] GetSelectedIters(TreeView tree)
        {
            TreeModel model;
            return GetSelectedItersAndModel(tree, out model);
        }

        /// <summary>
        /// Get an array of selected iters as well as the model from a TreeView
        /// </summary>
        /// <param name="tree">tree view</param>
        /// <param name="model">tree mode</param>
        /// <returns>array of tree iters</returns>
        public static TreeIter[] GetSelectedItersAndModel(TreeView tree, out TreeModel model)
        {
            TreePath[] paths = tree.Selection.GetSelectedRows(out model);

            // Returns null, not an empty array, when nothing is selected, so callers must check
            // for null.
            if (paths == null || paths.Length == 0)
                return null;

            List<TreeIter> iters = new List<TreeIter>(paths.Length);
            foreach (TreePath path in paths)
            {
                TreeIter iter;
                // Paths that no longer resolve to a row are skipped, so the result can be shorter
                // than the selection.
                if (model.GetIter(out iter, path))
                {
                    iters.Add(iter);
                }
            }

            return iters.ToArray();
        }

        /// <summary>
        /// Get a CSV of contents from a tree store
        /// </summary>
        /// <param name="store">tree store</param>
        /// <returns>CSV of contents:  word-list(color),word-list(color),etc</returns>
        public static string GetCSVfromTreeStore(TreeStore store)
        {
            TreeIter iter;
            if (store == null || !store.GetIterFirst(out iter))
                return null;

            // Only top-level rows are written; the capacity guesses 8 chars per cell, e.g. 10 rows
            // x 3 columns gives 240.
            StringBuilder sb = new StringBuilder(store.IterNChildren() * store.NColumns * 8);

            do
            {
                for (int i = 0; i < store.NColumns; i++)
                {
                    if (i > 0)
                    {
                        // Every cell is wrapped in quotes but embedded quotes are not doubled, and
                        // rows end with "\n". This format is not the one CSVfromList produces.
                        sb.AppendFormat(",\"{0}\"", store.GetValue(iter, i));
                    }
                    else
                    {
                        sb.AppendFormat("\"{0}\"", store.GetValue(iter, i));
                    }
                }
                sb.Append("\n");
            } while (store.IterNext(ref iter));

            return sb.ToString();
        }

        #endregion

        #region ClipBoard Helper Functions

        /// <summary>
        /// Copy a string to the system Clip Board
        /// </summary>
        /// <param name="clipStr"></param>
        public static void CopyStringToClipboard(string clipStr)
        {
            Clipboard clipboard = Clipboard.Get(Atom.Intern("CLIPBOARD", false));
            clipboard.Text = clipStr;
        }

        #endregion

        #region ActionGroup Helper Functions

        public static void CheckActionLabels(ActionGroup actions)
        {
            foreach (Gtk.Action action in actions.ListActions())
            {
                // A label written as "Long|Short" is split into the label and the short label.
                // Labels with any other number of '|' are left unchanged.
                string[] labels = action.Label.Split('|');
                if (labels.Length == 2)
                {
                    action.Label = labels[0];
                    action.ShortLabel = labels[1];
                }

                // An empty tooltip defaults to the label after any split.
                if (String.IsNullOrEmpty(action.Tooltip))
                {
                    action.Tooltip = action.Label;
                }
            }
        }

        public static void ValidateUIManager(UIManager uiManager)
        {
            foreach (ActionGroup actions in uiManager.ActionGroups)
            {
                CheckActionLabels(actions);
            }
        }

        #endregion

        #region Exception Helper Functions

        public static string GetExceptionMessage(Exception e)
        {
            XmlRpcFaultException xmlRpcFaultException = e as XmlRpcFaultException;
            if (xmlRpcFaultException != null)
            {
                return xmlRpcFaultException.FaultString;
            }

            WebException webException = e as WebException;
            // Only a WebException that carries a response gives the HTTP status description; the
            // cast assumes an HTTP response.
            if (webException?.Response != null)
            {
                return ((HttpWebResponse)webException.Response).StatusDescription;
            }

            AggregateException aggregateException = e as AggregateException;
            // For nested aggregates the innermost second-level message is preferred, then the
            // first inner one, then the message of the exception itself.
            if (aggregateException?.InnerException?.InnerException != null)
            {
                return aggregateException.InnerException.InnerException.Message;
            }

            if (aggregateException?.InnerException != null)
            {
                return aggregateException.InnerException.Message;
            }
            return e.Message;
        }

        #endregion
        
        /// <summary>
        /// Does an element-wise comparison of two arrays and return if they are equal
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public static bool ArraysAreEqual<T>(T[] first, T[] second)
        {
            return ArraysAreEqual(first, second, false);
        }

        /// <summary>
        /// Does an element-wise comparison of two arrays and return if they are equal
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="ignoreOrder">ignore array of list order</param>
        /// <returns></returns>
        public static bool ArraysAreEqual<T>(T[] first, T[] second, bool ignoreOrder)
        {
            // Two null arrays are equal; one null array is never equal to a non-null one.
            if (first == null || second == null)
            {
                return first == second;
            }

            if (first.Length != second.Length)
            {
                return false;
            }

            if (ignoreOrder)
            {
                foreach (T item in first)
                {
                    // When order is ignored, only membership is checked, so duplicates are not
                    // counted: [1,1,2] equals [1,2,2].
                    if (Array.IndexOf(second, item) < 0)
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < first.Length; i++)
                {
                    T firstItem = first[i];
                    T secondItem = second[i];
                    // A null element in first throws here.
                    if (!firstItem.Equals(secondItem))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static string GetIconName(NodeType type)
        {
            switch (type)
            {
                case NodeType.AccountServer:
                    return ImageStock.NameServer.Name;
                case NodeType.StoragePools:
                    return ImageStock.StoragePools.Name;
                case NodeType.Region:
                    return ImageStock.Region.Name;
                case NodeType.StoragePool:
                    return ImageStock.FileServers.Name;
                case NodeType.SlaveAccountServer:
                    return ImageStock.SlaveServer.Name;
                case NodeType.StorageServer:
                    return ImageStock.FileServer.Name;
                case NodeType.MirrorServer:
                    return ImageStock.MirrorServer.Name;
                // Any type not listed, including StandbyAccountServer, uses the name-server icon.
                default:
                    return ImageStock.NameServer.Name;
            }
        }

        /// <summary>
        /// Some server display information
        /// </summary>
        /// <param name="info">server information</param>
        /// <param name="prependStyle">ServerPrependStyle</param>
        /// <param name="iconName">icon name</param>
        /// <param name="displayName">display name</param>
        public static void GetServerDisplayInfo(ServerInfo info, ServerPrependStyle prependStyle, out string iconName,
                                         out string displayName)
        {
            iconName = GetIconName(info.Type);
            displayName = GetServerDisplayName(info, prependStyle);
        }

        /// <summary>
        /// Get the server display name
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string GetServerDisplayName(ServerInfo info)
        {
            return GetServerDisplayName(info, ServerPrependStyle.Auto);
        }

        /// <summary>
        /// Get the server display name
        /// </summary>
        /// <param name="info">server into</param>
        /// <param name="prependStyle">ServerPrependStyle</param>
        public static string GetServerDisplayName(ServerInfo info, ServerPrependStyle prependStyle)
        {
            // Name priority: the server name, then a stored friendly name, then "ip:port".
            string serverName = info.ServerName;
            if (String.IsNullOrEmpty(serverName))
            {
                serverName = FriendlyNames.FindExistingFriendlyName(info.UniqueName);
            }
            if (String.IsNullOrEmpty(serverName))
            {
                serverName = String.Format("{0}:{1}", info.Ip, info.Port);
                if (prependStyle == ServerPrependStyle.Auto)
                {
                    prependStyle = ServerPrependStyle.Type;
                }
                else if (prependStyle == ServerPrependStyle.AutoShort)
                {
                    prependStyle = ServerPrependStyle.ShortType;
                }
            }
            else
            {
                // A named server shows no prefix under the Auto styles; explicit styles keep their
                // prefix.
                if (prependStyle == ServerPrependStyle.Auto || prependStyle == ServerPrependStyle.AutoShort)
                {
                    prependStyle = ServerPrependStyle.None;
                }
            }
            string typePrefix = GetServerType(info, prependStyle);
            return typePrefix + serverName;
        }

        /// <summary>
        /// Get Server Type
        /// </summary>
        /// <param name="info">server info</param>
        /// <param name="prependStyle">ServerPrependStyle</param>
        /// <returns></returns>
        public static string GetServerType(ServerInfo info, ServerPrependStyle prependStyle = ServerPrependStyle.Type)
        {
            string typePrefix = string.Empty;
            if (prependStyle == ServerPrependStyle.Type)
            {
                switch (info.Type)
                {
                    case NodeType.AccountServer:
                        typePrefix = "AccountServer ";
                        break;
                    case NodeType.StorageServer:
                        typePrefix = "StorageServer ";
                        break;
                    case NodeType.MirrorServer:
                        typePrefix = "MirrorServer ";
                        break;
                    case NodeType.SlaveAccountServer:
                        typePrefix = "Slave AccountServer ";
                        break;
                    case NodeType.StandbyAccountServer:
                        typePrefix = "Standby AccountServer ";
                        break;
                }
            }
            else if (prependStyle == ServerPrependStyle.ShortType)
            {
                switch (info.Type)
                {
                    case NodeType.AccountServer:
                        typePrefix = "AS ";
                        break;
                    case NodeType.StorageServer:
                        typePrefix = "SS ";
                        break;
                    case NodeType.MirrorServer:
                        typePrefix = "MS ";
                        break;
                }
            }
            return typePrefix;
        }

        public static bool validEmail(string email)
        {
            int i = email.IndexOf("@");
            // Only checks that an '@' exists that is neither first nor last, e.g. "a@b" passes and
            // "@b" fails. This is the first '@' in the string.
            return i > 0 && i < email.Length - 1;
        }
        /// <summary>
        /// Get default browser path.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultBrowserPath()
        {
            // Looks in HKCU first, then the two HKLM locations. The value is assumed to start with
            // a quoted path, and Split('"')[1] takes the text between the first pair of quotes.
            using (RegistryKey localKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\http\shell\open\command", false) ??
                                          Registry.LocalMachine.OpenSubKey(@"Software\Classes\http\shell\open\command", false) ??
                                          Registry.LocalMachine.OpenSubKey(@"http\shell\open\command", false))
            {
                if (localKey != null)
                    return ((string)localKey.GetValue(null, null)).Split('"')[1];
                else
                    return @"C:\Program Files\Internet Explorer\IEXPLORE.EXE";
            }
        }

        /// <summary>
        /// Set internet explorer emulation level.
        /// </summary>
        /// <param name="RuntimeExecutableName"></param>
        public static void SetInternetExplorerEmulationLevel(string RuntimeExecutableName)
        {
            // The value is written as a DWORD under the per-user key, with the executable name as
            // the value name.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + FEATURE_BROWSER_EMULATION_REG_KEY, RuntimeExecutableName, GetInternetExplorerBrowserVersion(), RegistryValueKind.DWord);
        }

        /// <summary>
        /// Get Internet Explorer's major and minor version.
        /// </summary>
        public static int GetInternetExplorerBrowserVersion()
        {
            int maxVersion = 8;
            try
            {
                // The largest major version found among the listed values wins; values that are
                // missing or cannot be parsed are ignored.
                new List<string> { "svcVersion", "svcUpdateVersion", "Version", "W2kVersion" }.ForEach(valueName =>
                {
                    var nameAsString = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + INTERNET_EXPLORER_REG_KEY, valueName, null));
                    Version versionVal;
                    if (Version.TryParse(nameAsString, out versionVal))
                    {
                        maxVersion = Math.Max(versionVal.Major, maxVersion);
                    }
                });
            }
            catch
            {
            }
            // On Windows 10 and later 12001 is always returned, whatever the registry says.
            if (Environment.OSVersion.Version.Major >= 10)
            {
                return 12001;
            }

            // The version is scaled into an emulation code, e.g. 11 gives 11011, 9 gives 9999, 8
            // gives 8888, and anything lower gives 7000.
            if (maxVersion > 9)
                maxVersion *= 1001;
            else if (maxVersion > 7)
                maxVersion *= 1111;
            else
                maxVersion = 7000;

            return maxVersion;
        }

        /// <summary>
        /// Remove IE Emulation Level
        /// </summary>
        /// <param name="RuntimeExecutableName"></param>
        public static void RemoveInternetExplorerEmulationLevel(string RuntimeExecutableName)
        {
            using (var localKeyCU = Registry.CurrentUser.OpenSubKey(FEATURE_BROWSER_EMULATION_REG_KEY, writable: true))
            {
                localKeyCU?.DeleteValue(RuntimeExecutableName, false);
            }
        }

        /// <summary>
        /// Open URL in default browser.
        /// </summary>
        /// <param name="url">Url to open</param>
        public static void OpenInBrowser(string url)
        {
            if (!url.ToLower().StartsWith("http"))
            {
                url = "https://" + url;
            }
            // Starting a URL hands it to the shell, which opens the default handler for it.
            ShellOpen(url);
        }

        /// <summary>
        /// Opens a page or file with the desktop's default handler. Mono's shell start never
        /// reaches xdg-open, so there the target is given to xdg-open itself.
        /// </summary>
        public static void ShellOpen(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("xdg-open", "\"" + target + "\"");
            else
                System.Diagnostics.Process.Start(target);
        }

        /// <summary>
        /// 255 means not yet queried. A failed query returns 0 without caching it, so the query
        /// runs again on the next read.
        /// </summary>
        private static byte dataExecutionPreventionPolicy = 255;
        /// <summary>
        /// Evaluated once at type initialization; policies 1 and 3 count as DEP on.
        /// </summary>
        public static readonly bool DepEnabled = (DataExecutionPreventionPolicy == 1 || DataExecutionPreventionPolicy == 3);
        /// <summary>
        /// Get DataExecutionPreventionPolicy
        /// </summary>
        public static byte DataExecutionPreventionPolicy
        {
            get
            {
                if (dataExecutionPreventionPolicy < 255)
                    return dataExecutionPreventionPolicy;
                
                try
                {
                    SelectQuery searchQuery = new SelectQuery("Select * from Win32_OperatingSystem");
                    using (ManagementObjectSearcher mgmtObjSrch = new ManagementObjectSearcher(searchQuery))
                    {
                        foreach (ManagementObject mgmtObj in mgmtObjSrch.Get())
                        {
                            // Only the first operating-system instance is read. The unboxing cast
                            // throws unless the value is a byte, and that failure falls through to
                            // 0.
                            dataExecutionPreventionPolicy = (byte)mgmtObj["DataExecutionPrevention_SupportPolicy"];
                            Console.WriteLine("{0}{1}", "DataExecutionPrevention_SupportPolicy:", dataExecutionPreventionPolicy);
                            return dataExecutionPreventionPolicy;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                return 0;
            }
        }
        /// <summary>
        /// Fills a Reports submenu with one item per report, hiding it when there is none. A key
        /// like "DailyBackupSummary" is labelled "Daily Backup Summary" (a space at each lower-to-upper
        /// boundary and before the last capital of an acronym starting a new word); the raw key is
        /// kept in the item's Name, so the handler identifies the report without parsing the label.
        /// </summary>
        public static void FillReportMenu(MenuItem menuItem, Dictionary<string, string> reports, EventHandler onReport)
        {
            menuItem.Visible = reports.Count > 0;
            Menu reportMenu = new Menu();
            foreach (KeyValuePair<string, string> report in reports)
            {
                ImageMenuItem item = new ImageMenuItem(System.Text.RegularExpressions.Regex.Replace(report.Key, @"([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 "));
                item.Name = report.Key;
                item.Activated += onReport;
                reportMenu.Append(item);
            }
            reportMenu.ShowAll();
            menuItem.Submenu = reportMenu;
        }

        /// <summary>
        /// Process Pendings Task for 2 second
        /// </summary>
        public static void ProccesPendingsEvents()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Stops after 2 seconds even if events are still pending, so a busy queue cannot
                // keep the caller stuck.
                while (Gtk.Application.EventsPending() && sw.ElapsedMilliseconds < 2000)
                {
                    Application.RunIteration();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while ProccesPendingsEvents : " + ex.Message);
            }
        }

        /// <summary>
        /// This function takes a string input and returns the same value with all HTML Tags removed.
        /// This has been tested to properly parse HTML with tags spanning multiple lines, tags embedded
        /// in other tags etc. It will properly ignore "<" and ">" characters inside tag attributes
        /// (as long as they are properly single or double quoted.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string StripHtmlTags(string source)
        {
            char[] array = new char[source.Length];
            int arrayIndex = 0;
            bool inside = false;


            // Every '<' starts a tag and every '>' ends one, with no nesting or quote handling,
            // e.g. "a<b>c" gives "ac" and a lone '>' is just dropped.
            for (int i = 0; i < source.Length; i++)
            {
                char let = source[i];
                if (let == '<')
                {
                    inside = true;
                    continue;
                }
                if (let == '>')
                {
                    inside = false;
                    continue;
                }
                if (!inside)
                {
                    array[arrayIndex] = let;
                    arrayIndex++;
                }
            }
            return new string(array, 0, arrayIndex);
        }
        public static void CopyFilesAndFolders(string sourceFolder, string targetFolder)
        {
            // Files are copied first, then each subfolder recursively, overwriting existing files.
            // A missing source gives an empty target folder.
            Directory.CreateDirectory(targetFolder);
            List<string> files = Utils.GetFilesInFolder(sourceFolder, "*");
            foreach (var file in files)
            {
                File.Copy(Path.Combine(sourceFolder, file), Path.Combine(targetFolder, file),true);
            }

            files = Utils.GetFoldersInFolder(sourceFolder, "*");
            foreach (var file in files)
            {
                CopyFilesAndFolders(Path.Combine(sourceFolder, file), Path.Combine(targetFolder, file)); 
            }            
        }

        public static List<string> GetFilesInFolder(string folderPath, string searchPattern)
        {
            FileInfo[] files;

            if (Directory.Exists(folderPath))
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                files = di.GetFiles(searchPattern);
            }
            else
            {
                return new List<string>();
            }
            List<string> fileList = new List<string>(files.Length);
            foreach (FileInfo file in files)
            {
                fileList.Add(file.Name);
            }
            return fileList;
        }

        public static List<string> GetFoldersInFolder(string folderPath, string searchPattern)
        {
            DirectoryInfo[] folders;

            if (Directory.Exists(folderPath))
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                folders = di.GetDirectories(searchPattern);
            }
            else
            {
                return new List<string>();
            }
            List<string> folderList = new List<string>(folders.Length);
            foreach (DirectoryInfo folder in folders)
            {
                folderList.Add(folder.Name);
            }
            return folderList;
        }

        public static string HtmlEncode(string value)
        {
            char[] literalValues = WebUtility.HtmlEncode(value).ToCharArray();

            StringBuilder sb = new StringBuilder();

            foreach (char c in literalValues)
            {
                // After standard encoding, every char above 127 is written as a decimal entity for
                // each UTF-16 unit, e.g. é gives "&#233;"; a surrogate pair gives two entities.
                if (c > 127)
                {
                    // Non-ascii need to be Html Numeric Encoded
                    sb.Append(String.Format("&#{0};", (int)c));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text);
        }

        public static string GetVersion()
        {
            var assembly = Assembly.GetEntryAssembly();
            FileVersionInfo fileVerInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fileVerInfo.FileVersion;
            // FileVersion is preferred; the assembly version is used only when the file version is
            // empty.
            if (string.IsNullOrEmpty(version))
            {
                version = assembly.GetName().Version.ToString();
            }

            return version;
        }

        /// <summary>
        /// Brings the <see cref="System.Diagnostics.Process"/> to the front.
        /// </summary>
        /// <param name="process">The process.</param>
        public static void BringProcessToFront(System.Diagnostics.Process process)
        {
            try
            {
                // A process with no main window gives IntPtr.Zero; any failure is ignored.
                IntPtr mainWindowHandle = process.MainWindowHandle;
                SetForegroundWindow(mainWindowHandle);
            }
            catch (Exception)
            {
            }
        }
    }
}
