using Gtk;
using com.garmevan.console.framework;
using System;
using framework;

namespace com.garmevan.console.snapshots
{
	public class SnapshotsPlugin : ViewPlugin, ISnapshotsPlugin
	{
		private SnapshotsWindow _window;

		public override void update()
		{
			base.update();

			_window?.View.UpdateImportProcess();
		}

		public override void stop()
		{
			_window?.View.CancelImports(true);
		}

		public void CreateWindow()
		{
			// A window whose native handle is gone has been destroyed, so a new one is built.
			if (_window == null || _window.Handle == IntPtr.Zero)
				_window = new SnapshotsWindow(MainWindow);

			_window.Present();
		}

		public bool Cancel()
		{
			// Without an open view there is nothing to cancel, so the call counts as successful.
			return _window?.View == null || _window.View.CancelImports(true);
		}
	}
}
