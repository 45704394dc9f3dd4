/*
 * Obtains a one-off session ID by opening a browser at a tenant address while a background thread
 * waits for the in-memory HTTP server to receive the ID. The thread reports through callbacks that
 * set a shared outcome flag and close the browser, and on failure cancel the token. When
 * navigation returns, the token is cancelled, which aborts the waiting thread.
 */
using System;
using System.Threading;
using com.garmevan.console.common;
using com.garmevan.console.guiutil.WebBrowser;
using Gtk;
using NLog;
using Window = Gtk.Window;
using Action = System.Action;

namespace com.garmevan.console.guiutil
{
	public class OAuthManager
	{
		 private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		 private Thread _serverThread;
		private bool? _successful;

		public string GetOnceOffSessionIdDirect(InMemoryHttpServer inMemoryHttpServer, CancellationTokenSource cts, Uri tenantBrowserLocation,
			 Func<IWebBrowser> webBrowserFactory, Window parentWindow) 
		{
			try
			{
				Exception authException = null;
				using(IWebBrowser webBrowser = webBrowserFactory())
				{
					string sessionId = null;
					// These callbacks run on the server thread. A received ID counts only if no
					// error was recorded first; the cancel path marks failure and cancels the
					// token.
					StartRedirectUriServer(inMemoryHttpServer, resultSessionId =>
						{
							if(authException == null)
							{
								sessionId = resultSessionId;
								_successful = true;
							}
							else
								_successful = false;
							webBrowser?.Close(_successful);
						}, () =>
						{
							_successful = false;
							webBrowser?.Close(_successful);
							cts.Cancel();
						},
						ex => authException = ex,
						cts.Token
					);

					if(!cts.IsCancellationRequested)
					{
						webBrowser.NavigateAndWait(tenantBrowserLocation, parentWindow);
						cts.Cancel();
						if(_successful == true)
							return sessionId;
						// Reached when no ID arrived. Any HTTP error the browser recorded is
						// raised here, before a stored server exception is rethrown or null is
						// returned.
						webBrowser.ThrowIfHasError();
					}

					if(authException != null)
						throw authException;
					return null;
				}
			}
			catch(Exception)
			{
				try
				{
					cts.Cancel();
				}
				catch {}
				throw;
			}
		}

		private void StartRedirectUriServer(InMemoryHttpServer inMemoryHttpServer, Action<string> onSessionIdObtained, Action onCancel, Action<Exception> onError, CancellationToken cancellationToken)
		{
			_serverThread = new Thread(() =>
			{
				try
				{
					var sessionId = inMemoryHttpServer.WaitForOnceOffSessionId(cancellationToken);
					// An empty ID, a cancelled token, an HttpListenerException or any other
					// non-abort exception leads to onCancel; the other exceptions are passed to
					// onError first.
					if(!cancellationToken.IsCancellationRequested && !string.IsNullOrEmpty(sessionId))
					{
						onSessionIdObtained(sessionId);
						return;
					}
				}
				catch(ThreadAbortException e)
				{
					_logger.Error(e, "WaitForOnceOffSessionId returned a thread abort exception, probably due to cancellation: {0}", e.Message);
				}  
				catch(System.Net.HttpListenerException e)
				{
					_logger.Error(e, "WaitForOnceOffSessionId returned an HttpListenerException exception, probably due to cancellation: {0}", e.Message);
				}  
				catch(Exception e)
				{
					_logger.Error(e);
					onError?.Invoke(e);
				}  

				onCancel();
			});
			// Cancelling the token aborts the waiting thread.
			cancellationToken.Register(() => _serverThread?.Abort());
			_serverThread.Start();
		}

		/// <summary>
		/// "Failed " becomes "Failed."; text that already ends in a full stop is only trimmed.
		/// </summary>
		private static string TrimMessageAndAddFullStop(string message)
		{
			var trimmed = message.Trim();
			if (!trimmed.EndsWith("."))
				trimmed = trimmed + ".";
			
			return trimmed;
		}
	}
}
