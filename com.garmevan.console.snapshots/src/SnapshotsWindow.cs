/*
 * Builds a non-modal, fixed-size window centred over its parent that hosts a SnapshotsView. The
 * view receives CloseWindow as its close callback, which raises the parent and then destroys this
 * window. Closing from the title bar instead asks the view to cancel imports, and the window only
 * closes when that call returns true.
 */
using System;
using System.Runtime.InteropServices;
using Gdk;
using GLib;
using Gtk;
using com.garmevan.console.snapshots.Properties;
using Action = System.Action;

namespace com.garmevan.console.snapshots
{
	internal class SnapshotsWindow : Gtk.Window
	{
		[DllImport("Shell32.dll", CallingConvention=CallingConvention.StdCall)]
		private static extern void DragAcceptFiles(System.IntPtr hWnd, bool fAccept);

		internal SnapshotsView View { get; set; }

		public SnapshotsWindow (Gtk.Window parent)
			: base(Resources.UploadMultipleSnapshots)
		{
			ParentWindow = parent.GdkWindow;
			TypeHint = WindowTypeHint.Normal;
			// Registers the native window handle so it accepts files dropped from the shell; Shell32
			// exists only on Windows.
			if (com.garmevan.console.common.OSInfo.IsWindows)
				DragAcceptFiles(com.garmevan.console.common.Utils.GetNativeWindowHandle(this), true);
			BorderWidth = 1;
			HasFrame = false;
			TransientFor = parent;
			Gravity = Gdk.Gravity.Center;
			WindowPosition = WindowPosition.Center;
			Resizable = false;
			// Routes title-bar close requests through the view's cancel logic instead of letting
			// GTK destroy the window directly.
			DeleteEvent += Close;
			Modal = false;
			
			VBox boxContainer = new VBox();
			MenuBar menuBar = new MenuBar();
			menuBar.Show();
			
			// The view builds its own widgets, and its Container is packed with 10 pixels of
			// padding.
			View = new SnapshotsView(this, CloseWindow);
			boxContainer.PackStart(View.Container, false, false, 10);
			
			HBox hContainer = new HBox();
			hContainer.PackStart(boxContainer, true, false, 10);
			Add(hContainer);
			hContainer.ShowAll();
		}

		private void CloseWindow ()
		{
			// Raising the parent before Destroy returns it to the front once this window is gone.
			if (ParentWindow != null) {
				ParentWindow.Raise();
			}
			
			Destroy();
		}
		
		private void Close (object sender, DeleteEventArgs e)
		{
			// Setting RetVal to true stops GTK from destroying the window, so it stays open
			// whenever CancelImports returns false.
			e.RetVal = !View.CancelImports(true);
		}
	}
}
