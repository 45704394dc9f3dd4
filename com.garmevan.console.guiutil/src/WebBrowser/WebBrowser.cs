/*
 * Launches an external browser for a login page and blocks the Gtk caller until that flow ends.
 * BrowserFactory picks Edge or Chrome in app mode when single sign-on is off and the configured
 * browser's executable is found; otherwise it opens the URI through the system's default handler.
 * ExternalWebBrowser starts the process on a background thread while a modal CancelWindow runs on
 * the caller's thread. Either the process exiting, a call to Close, a launch error or the user
 * closing the window ends that wait. In private modes the process is waited on and killed on Close
 * or Dispose; otherwise Close answers the window directly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using com.garmevan.console.common;
using Gtk;
using Window = Gtk.Window;

namespace com.garmevan.console.guiutil.WebBrowser
{
	/// <summary>
	/// Event data for a navigation that handlers may veto through the inherited Cancel flag; all
	/// values are set in the constructor, and only AutomationObject can be replaced later.
	/// </summary>
	public class BrowserNavigatingEventArgs : CancelEventArgs {
		private Uri _Url;             
		private string _Frame;             
		private UrlContext navigationContext;
		private object _pDisp;

		public Uri Url {
			get {
				return _Url;
			}
		}
		public string Frame {
			get {
				return _Frame;
			}
		}
		public UrlContext NavigationContext {
			get {
				return this.navigationContext;
			}
		}
		public object AutomationObject {
			get {
				return _pDisp;
			}
			set {
				_pDisp = value;
			}
		}
		public BrowserNavigatingEventArgs( object Automation, Uri Url, string Frame, UrlContext NavigationContext ) {
			this._Url = Url;
			this._Frame = Frame;
			this.navigationContext = NavigationContext;
			this._pDisp = Automation;
		}
	}

	public static class BrowserFactory
	{
		public static IWebBrowser CreateBrowser()
		{
			var feature = FeatureFlags.Instance;
			// With single sign-on enabled, the configured browser is ignored and the default
			// handler is used.
			if (!feature.AuthSingleSignOn)
			{
				var browser = AppSettings.Instance.loginBrowser;
				switch (browser)
				{
					case LoginBrowser.Edge:
					case LoginBrowser.EdgeInPrivate:
					{
						// Both Program Files folders are probed, x86 first for Edge, and the first
						// existing path wins; if neither exists, the break below falls through to
						// the default browser.
						var exePath = new[]
							{
								Path.Combine(
									Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
									@"Microsoft\Edge\Application\msedge.exe"),
								Path.Combine(
									Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
									@"Microsoft\Edge\Application\msedge.exe")
							}.FirstOrDefault(File.Exists);

						if (exePath != null)
						{
							return CreateEdgeExternalBrowser(exePath, AppSettings.Instance.loginBrowser == LoginBrowser.EdgeInPrivate);
						}

						break;
					}

					case LoginBrowser.Chrome:
					case LoginBrowser.ChromeInPrivate:
					{
						// Chrome probes the 64-bit Program Files folder first.
						var chromeExePath = new[]
							{
								Path.Combine(
									Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
									@"Google\Chrome\Application\chrome.exe"),
								Path.Combine(
									Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
									@"Google\Chrome\Application\chrome.exe")
							}.FirstOrDefault(File.Exists);

						if (chromeExePath != null)
						{
							return CreateChromeExternalBrowser(chromeExePath,
								AppSettings.Instance.loginBrowser == LoginBrowser.ChromeInPrivate);
						}

						break;
					}
				}
			}

			return CreateDefaultExternalBrowser();
		}

		private static ExternalWebBrowser CreateEdgeExternalBrowser(string exePath, bool inPrivate)
		{
			// The private flag doubles as canWaitForExit, so only private sessions are waited on
			// and killed; this factory runs once per NavigateAndWait, on the background thread.
			return new ExternalWebBrowser(uri =>
              {
                  var screenRect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                  // Centers a 1000x800 window in the primary working area: for a 1920x1040 area at
                  // the origin, left = 960 - 500 = 460 and top = 520 - 400 = 120.
                  var left = screenRect.X + screenRect.Width / 2d - 500;
                  var top = screenRect.Y + screenRect.Height / 2d - 400;
                  if (inPrivate)
                  {
                      var userDataDir = Path.Combine(Path.GetTempPath(), "Console-EdgeCache");
                      // An existing profile folder is wiped and recreated so each private session
                      // starts empty; a missing folder is not created here.
                      if (Directory.Exists(userDataDir))
                      {
                          Directory.Delete(userDataDir, true);
                          Directory.CreateDirectory(userDataDir);
                      }
                      return new ProcessStartInfo(
                          exePath,
                          string.Join(" ",
                              $"--app=\"{uri}\"",
                              $"\"--window-position={left},{top}\"",
                              $"\"--window-size={1000},{800}\"",
                              "--user-data-dir=\"" + userDataDir + "\""));
                  }
                  return new ProcessStartInfo(
                      exePath,
                      string.Join(" ",
                          $"--app=\"{uri}\"",
                          $"\"--window-position={left},{top}\"",
                          $"\"--window-size={1000},{800}\""));
                }, inPrivate);
		}

		private static ExternalWebBrowser CreateChromeExternalBrowser(string chromeExePath, bool incognito)
		{
			return new ExternalWebBrowser(uri =>
				{
					var screenRect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
					var left = screenRect.X + screenRect.Width / 2d - 500;
					var top = screenRect.Y + screenRect.Height / 2d - 400;
					if (incognito)
					{
						var userDataDir = Path.Combine(Path.GetTempPath(), "Console-ChromeCache");
						if (Directory.Exists(userDataDir))
						{
							Directory.Delete(userDataDir, true);
							Directory.CreateDirectory(userDataDir);
						}
						return new ProcessStartInfo(
							chromeExePath,
							string.Join(" ",
								$"--app=\"{uri}\"",
								$"\"--window-position={left},{top}\"",
								$"\"--window-size={1000},{800}\"",
								"--user-data-dir=\"" + userDataDir + "\""));
					}
					return new ProcessStartInfo(
						chromeExePath,
						string.Join(" ",
							$"--app=\"{uri}\"",
							$"\"--window-position={left},{top}\"",
							$"\"--window-size={1000},{800}\""));
				}, incognito);
		}

		private static ExternalWebBrowser CreateDefaultExternalBrowser()
		{
			// The URI string is passed as the file name, leaving the choice of program to
			// Process.Start; this process is never waited on.
			ProcessStartInfo ProcessStartInfoFactory(Uri uri) => new ProcessStartInfo(uri.ToString());
			return new ExternalWebBrowser(ProcessStartInfoFactory, false);
		}
	}

	public class ExternalWebBrowser : IWebBrowser, IDisposable
	{
		public ExternalWebBrowser(Func<Uri, ProcessStartInfo> processStartInfoFactory, bool canWaitForExit)
		{
			_processStartInfoFactory = processStartInfoFactory;
			_canWaitForExit = canWaitForExit;
		}

		public void Close(bool? successful)
		{
			if (!_canWaitForExit)
			{
				try
				{
					// true maps to Ok, false to Reject and null to Cancel, which NavigateAndWait
					// turns into OperationCanceledException; errors from a window that is already
					// gone are swallowed.
					_cancelWindow.Respond(successful.GetValueOrDefault()
						? ResponseType.Ok
						: successful == false
							? ResponseType.Reject
							: ResponseType.Cancel);
				}
				catch
				{ }
			}

			// In waiting mode, killing the process releases WaitForExit on the background thread,
			// which then responds Ok to the window.
			if (_canWaitForExit && _process != null)
			{
				_process.Kill();
			}
		}

		public void Dispose()
		{
			if (!_canWaitForExit && _cancelWindow != null)
			{
				try
				{
					_cancelWindow.CancelDialog();
				}
				catch
				{
					// sometimes dispose before the window has shown
					// causes and exception
				}
			}

			if (_canWaitForExit && _process != null)
			{
				try
				{
					_process.Kill();
				}
				catch
				{
				}
			}
		}

		public void NavigateAndWait(Uri uri, Window window)
		{
			_cancelWindow = new CancelWindow(window);
			Exception exception = null;
			// The process is started off the Gtk thread so the modal CancelWindow below can run;
			// the thread reports back only through _cancelWindow and the captured exception.
			var browserThread = new System.Threading.Thread(() =>
            {
                try
                {
                    _process = System.Diagnostics.Process.Start(_processStartInfoFactory(uri));
                    if (_canWaitForExit)
                    {
                        _process?.WaitForExit();
                        // Any exit of the process, whatever its cause, is answered with Ok.
                        _cancelWindow.Respond(ResponseType.Ok);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                    _cancelWindow.CancelDialog();
                }
            });
			browserThread.Start();

			// Blocks until the process exits (waiting mode), Close responds, a launch failure
			// cancels the window, or the user closes it.
			var result = _cancelWindow.ShowDialog();
			switch (result)
			{
				case ResponseType.DeleteEvent:
				case ResponseType.Cancel:
					throw new OperationCanceledException();
			}

			// A launch error is rethrown only when the window's response was not Cancel or
			// DeleteEvent.
			if (exception != null)
				throw exception;
		}

		public void ThrowIfHasError()
		{
		}

        private Func<Uri, ProcessStartInfo> _processStartInfoFactory;
		private readonly bool _canWaitForExit;
		/// <summary>
		/// Written by the background thread and read by Close and Dispose; null until the process
		/// has started.
		/// </summary>
		private Process _process;
		private CancelWindow _cancelWindow;
		
	}
}
