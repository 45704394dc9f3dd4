using Gtk;
using com.garmevan.console.framework;
using System;
using System.Linq;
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
			// A destroyed window is let go (its handle stays set), so a new one is built. Loaded on
			// demand, this plugin missed the start-up SetMainWindow event, so the main window is
			// taken from a view that had it.
			if (_window == null || _window.Handle == IntPtr.Zero)
			{
				_window = new SnapshotsWindow(MainWindow ?? AllViewPlugins.Select(view => view.MainWindow).FirstOrDefault(window => window != null));
				_window.Destroyed += (sender, e) => _window = null;
			}

			_window.Present();
		}

		public bool Cancel()
		{
			// Without an open view there is nothing to cancel, so the call counts as successful.
			return _window?.View == null || _window.View.CancelImports(true);
		}

		/// <summary>
		/// The plugin's name, by which the main window leaves it out of the list of views.
		/// </summary>
		public override string ToString()
		{
			return Properties.Resources.SnapshotsPlugin;
		}
	}
}
