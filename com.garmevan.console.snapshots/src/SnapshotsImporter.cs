/*
 * Uploads a batch of local snapshot folders to a storage server and asks the server to import each
 * one. Import starts a background task that takes the lowest-Id snapshot that is neither complete
 * nor running and awaits ImportSnapshot for it. Each attempt sums file sizes, gets a session
 * (location and key) from the active account server, uploads the files four at a time from the
 * offset the server already holds, queues an import task and polls it. Pausing goes through the
 * shared FileUploadOperationState's PausedEvent, stopping goes through its cancellation token, and
 * outcomes are written to the SnapshotImport's Error and IsComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using com.garmevan.console.common;
using REST = com.garmevan.REST;
using TaskStatus = com.garmevan.console.common.TaskStatus;

namespace com.garmevan.console.snapshots
{
	class SnapshotsImporter
	{
		/// <summary>
		/// Milliseconds between polls of the server-side import task.
		/// </summary>
		private const int SleepDuration = 200;
		/// <summary>
		/// Wait before each retry after a network failure, for a whole snapshot and for each file;
		/// with MaxRetrys at 100 that is about 100 × 5 s ≈ 8.3 minutes of waiting before the
		/// attempt is failed.
		/// </summary>
		private const int RetryInterval = 5000;
		private const int MaxRetrys = 100;
		internal static readonly ManualResetEvent ResetEvent = new ManualResetEvent(true);
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Replaced by Import and by GetNewCancellationToken; Cancel always acts on the current
		/// source.
		/// </summary>
		private CancellationTokenSource _cancellationSource;
		/// <summary>
		/// Set only when the active server proxies storage traffic and the proxy is enabled;
		/// otherwise null is passed to SnapshotSocket.SendData.
		/// </summary>
		private readonly string _proxyUrl;

		public event EventHandler<StatusUpdate> StatusUpdate;
		public event EventHandler<Exception> UnhandledException;
		/// <summary>
		/// Set true on connection failures and cleared at the start of each snapshot attempt and
		/// each file check.
		/// </summary>
		public bool NoServerConnection { get; private set; }
		/// <summary>
		/// Set true once the batch loop finds nothing left to upload; nothing in this class sets it
		/// back to false.
		/// </summary>
		public bool IsSnapshotBatchComplete { get; internal set; }
		public SnapshotImport CurrentSnapshotBeingUploaded { get; private set; }

		public SnapshotsImporter()
		{
			var activeServer = AccountServerManager.Instance.ActiveServer;
			if (activeServer.ProxySsViaAs && !activeServer.ProxyDisabled)
			{
				_proxyUrl = AccountServerManager.Instance.ActiveServer.ProxyUrl;
			}
		}

		/// <summary>
		/// Returns the operation state at once while the uploads go on in a thread-pool task; the
		/// caller pauses through Pause and stops through Cancel.
		/// </summary>
		internal FileUploadOperationState Import(IDictionary<SnapshotKey, SnapshotImport> snapshots)
		{
			logger.Info("Received {0} snapshots to upload", snapshots.Count);

			_cancellationSource = new CancellationTokenSource();
			var importOperationState = new FileUploadOperationState
			{
				Paused = false,
				CancellationToken = _cancellationSource.Token
			};

			Task.Run(async () =>
			{
				SnapshotImport import;
				// The query runs again after each snapshot. Ids are compared as strings, so "10"
				// sorts before "2", and a snapshot with Id "1" already complete is skipped in
				// favour of "2".
				while ((import = snapshots.OrderBy(kv => kv.Value.Id).Select(kv => kv.Value).Where(i => !i.IsComplete && !i.IsRunning).FirstOrDefault()) != null)
				{
					CurrentSnapshotBeingUploaded = import;
					import.IsRunning = true;
					await ImportSnapshot(import, importOperationState);
					import.IsRunning = false;
				}
				IsSnapshotBatchComplete = true;
				CurrentSnapshotBeingUploaded = null;
				logger.Debug("Current snapshot being uploaded: None");
			});

			return importOperationState;
		}

		internal void Cancel()
		{
			logger.Debug("Cancelling snapshot upload");
			_cancellationSource?.Cancel();
		}

		/// <summary>
		/// Runs one snapshot's retry loop until it is complete or cancellation is requested. A
		/// WebException that leaves the import incomplete schedules a delayed retry. Other failures
		/// mark the import complete with an error. The finally block always removes any session,
		/// reports completion and calls CompleteAction.
		/// </summary>
		private async Task ImportSnapshot(SnapshotImport import, FileUploadOperationState operationState)
		{
			// An empty sessionKey means no session is held: it triggers GetSession,
			// HandleWebException empties it on 401 to force a new one, and the finally block
			// deletes only a non-empty one.
			var sessionKey = string.Empty;
			var location = string.Empty;
			var account = string.Empty;
			try
			{
				logger.Info("Importing snapshot for account {0} ({1}) with date {2} and {3} files ({4})", import.GroupAccountName, import.AccountGuid, import.SnapshotDate, import.Files.Count, import.RootFolder);
				// After 100 delayed retries the next pass throws; the generic catch branch then
				// marks the import failed, which ends the loop.
				var delayRetry = false;
				var retryCount = 0;
				while (!import.IsComplete && !operationState.CancellationToken.IsCancellationRequested)
				{
					try
					{
						if (delayRetry)
						{
							retryCount++;
							if (retryCount > MaxRetrys)
							{
								throw new Exception("Too many retry attempts");
							}

							logger.Debug("Waiting for {0}ms before retrying", RetryInterval);
							await Task.Delay(RetryInterval);
							delayRetry = false;
						}
						NoServerConnection = false;
						import.HideRemove();
						WaitForUnpause(operationState);
						// Zero means the size is not yet known, so the size is summed once. A
						// missing file marks the import complete with an error, and the attempt
						// ends here.
						if (import.TotalSize == 0)
						{
							import.TotalSize = CalculateSnapshotSize(import);
							if (import.IsComplete)
							{
								return;
							}
						}

						if (operationState.CancellationToken.IsCancellationRequested)
						{
							return;
						}

						WaitForUnpause(operationState);
						account = import.AccountGuid;
						// The session is reused across retries and is renewed only after
						// HandleWebException clears the key.
						if (sessionKey == string.Empty)
						{
							Logger.Debug("Getting snapshot session");
							var session = GetSession(account, import.TotalSize, import.SnapshotDate);
							Logger.Info("Snapshot session received for location: " + session.Location);
							OnStatusUpdate(string.Empty, true);
							sessionKey = session.Session;
							location = session.Location;
						}

						if (operationState.CancellationToken.IsCancellationRequested)
						{
							return;
						}

						WaitForUnpause(operationState);
						// Blocks until all files are sent; failures inside the parallel loop
						// arrive here wrapped in an AggregateException.
						UploadAllFiles(location, sessionKey, import, operationState);

						if (operationState.CancellationToken.IsCancellationRequested)
						{
							return;
						}

						WaitForUnpause(operationState);
						// Keeping the task id means a retry after a failed poll watches the same
						// server task instead of queuing a second import.
						if (import.ImportTaskId == null)
						{
							import.ImportTaskId = InitiateImport(location, sessionKey, account);
						}
						// The import's Error is overwritten with the task's "Errors" parameter
						// before the snapshot is marked done.
						WaitForImportToComplete(location, sessionKey, import);
						import.IsComplete = true;
					}
					catch (Exception caught)
					{
						// Parallel uploads wrap their exceptions; the first signature, I/O or web
						// failure among them is handled as if it had been thrown alone.
						Exception x = caught is AggregateException all
							? all.InnerExceptions.FirstOrDefault(ex => ex is SignatureException)
							  ?? all.InnerExceptions.FirstOrDefault(ex => ex is IOException)
							  ?? all.InnerExceptions.FirstOrDefault(ex => ex is WebException)
							  ?? all.InnerException ?? all
							: caught;
						// UploadFile has already cancelled the shared token for these exceptions,
						// so the state gets a new token; without it the batch loop would treat
						// every later snapshot as cancelled.
						if (x is SignatureException || x is IOException)
						{
							WriteToLogAndSetError(x);
							operationState.CancellationToken = GetNewCancellationToken();
						}
						else if (x is WebException we)
						{
							Logger.ErrorException(we.Message, we);
							HandleWebException(we, import, ref sessionKey);
							// Only 401, 503 and responseless failures leave the import incomplete,
							// so only those are retried.
							delayRetry = !import.IsComplete;
						}
						else
						{
							WriteToLogAndSetError(x);
						}
					}
				}
			}
			finally
			{
				// Any obtained session is deleted and the snapshot counted as finished whatever
				// the outcome, so the batch loop does not select it again.
				if (sessionKey != string.Empty)
				{
					RemoveSession(location, sessionKey, account);
					import.IsComplete = true;
				}
				// A cancelled snapshot is also marked complete, keeping it out of the batch query.
				if (operationState.CancellationToken.IsCancellationRequested)
				{
					import.IsComplete = true;
				}
				OnStatusUpdate(string.Empty, false);
				OnComplete(import);
				Logger.Info("Snapshot upload for " + import.AccountGuid + " from " + import.SnapshotDate + " complete");
			}

			// Captures import, so each failure path marks this snapshot complete and stores the
			// exception message as its error.
			void WriteToLogAndSetError(Exception x)
			{
				Logger.Error("Critical failure, failing snapshot upload: " + x.Message, x);
				import.IsComplete = true;
				import.Error = x.Message;
			}
		}

		/// <summary>
		/// Disposes the old source, which has already been cancelled, and installs a new one; later
		/// Cancel calls act on the new source.
		/// </summary>
		private CancellationToken GetNewCancellationToken()
		{
			_cancellationSource?.Dispose();
			_cancellationSource = new CancellationTokenSource();
			return _cancellationSource.Token;
		}

		/// <summary>
		/// Maps a failed request onto the import's state. No response or a 503 only flags the lost
		/// connection and leaves the import open for retry. A 401 empties the session key and
		/// resets progress so the next attempt starts a new session. A 403, 409, 413 or any other
		/// status fails the snapshot with a message.
		/// </summary>
		private void HandleWebException(WebException x, SnapshotImport import, ref string sessionKey)
		{
			var response = x.Response as HttpWebResponse;
			if (response == null)
			{
				NoServerConnection = true;
				OnStatusUpdate(Properties.Resources.NoConnection, true, true);
				return;
			}

			switch (response.StatusCode)
			{
				case HttpStatusCode.Forbidden:
					import.IsComplete = true;
					import.Error = Properties.Resources.BackupAccountDoesNotExist;
					break;
				case HttpStatusCode.Unauthorized:
					// The caller's sessionKey is passed by ref, so emptying it here makes
					// ImportSnapshot request a new session without deleting the old one.
					sessionKey = string.Empty;
					import.TotalSent = 0;
					import.Error = string.Empty;
					break;
				case HttpStatusCode.Conflict:
					import.Error = REST.Properties.Resources.SnapshotCurrentlyBeingImported;
					import.IsComplete = true;
					break;
				case HttpStatusCode.RequestEntityTooLarge:
					import.Error = Properties.Resources.InsufficientServerSpace;
					import.IsComplete = true;
					break;
				case HttpStatusCode.ServiceUnavailable:
					NoServerConnection = true;
					OnStatusUpdate(Properties.Resources.NoConnection, true, true);
					break;
				default:
					import.Error = response.StatusDescription;
					import.IsComplete = true;
					break;
			}
		}

		/// <summary>
		/// Exceptions from CompleteAction are raised as the UnhandledException event instead of
		/// escaping the finally block that calls this.
		/// </summary>
		private void OnComplete(SnapshotImport import)
		{
			try
			{
				import.CompleteAction?.Invoke(import);
			}
			catch (Exception x)
			{
				UnhandledException?.Invoke(this, x);
			}
		}

		/// <summary>
		/// Returns true only if backup history exists, the folder layout is complete and no
		/// recorded backup has exactly folderDate as its time. A folder with a "00" subdirectory
		/// needs index.dat. Any other folder needs "&lt;date&gt;.layout", at least one *.index file
		/// and at least one *.pc file. Each false return leaves a reason in Error.
		/// </summary>
		internal bool ValidateSnapshot(SnapshotImport import, DateTime folderDate)
		{
			try
			{
				logger.Info("Evaluating snapshot {0}", import.RootFolder);
				NoServerConnection = false;
				OnStatusUpdate(Properties.Resources.EvaluatingSnapshotFiles, false, true);
				var espLastBackupData = import.BackupsDone;
				if (espLastBackupData == null)
				{
					import.Error = Properties.Resources.BackupAccountDoesNotExist;
					return false;
				}

				import.GroupAccountName = espLastBackupData.BackupGroup + "\\" + espLastBackupData.AccountName;

				var root = import.RootFolder;
				var date = import.SnapshotDate;
				var folder = Path.Combine(root, date);
				if (Directory.Exists(Path.Combine(folder, "00")))
				{
					if (!File.Exists(Path.Combine(folder, "index.dat")))
					{
						import.Error = string.Format("Snapshot folder {0} is incomplete, the index.dat file is missing",
							Path.Combine(import.AccountGuid, import.SnapshotDate));
						return false;
					}
				}
				else if (!File.Exists(Path.Combine(folder, import.SnapshotDate + ".layout")))
				{
					import.Error = "Snapshot folder " + Path.Combine(import.AccountGuid, import.SnapshotDate) + " is incomplete, the Layout file is missing";
					return false;
				}
				else if (Directory.GetFiles(folder, "*.index").Length == 0)
				{
					import.Error = "Snapshot folder " + Path.Combine(import.AccountGuid, import.SnapshotDate) + " is incomplete, there are no index files";
					return false;
				}
				else if (Directory.GetFiles(folder, "*.pc").Length == 0)
				{
					import.Error = "Snapshot folder " + Path.Combine(import.AccountGuid, import.SnapshotDate) + " is incomplete, there are no payload container files";
					return false;
				}

				// Any stops at the first match; for example a history entry whose BackupTime
				// equals folderDate sets AlreadyImported and makes the method return false.
				return !espLastBackupData.Backups.Any(b =>
				{
					if (b.BackupTime == folderDate)
					{
						import.Error = Properties.Resources.AlreadyImported;
						return true;
					}
					return false;
				});
			}
			catch
			{
				// Any exception in the checks, including file system errors, is reported as a lost
				// connection.
				OnStatusUpdate(Properties.Resources.NoConnection, false, true);
				import.Error = Properties.Resources.NoConnection;
				NoServerConnection = true;
				return false;
			}
		}

		/// <summary>
		/// Fetches the account's last backup data from the active server, then clears the status
		/// text.
		/// </summary>
		internal REST.Structs.BackupInfo GetBackupsAlreadyDone(string account)
		{
			var espLastBackupData = new REST.AsODataAccountsApi(AccountServerManager.Instance.ActiveServer).GetLastBackupData(account);
			OnStatusUpdate(string.Empty, false);
			return espLastBackupData;
		}

		/// <summary>
		/// Blocks the calling thread while PausedEvent is reset; it is called between steps and
		/// from socket progress callbacks, so a pause also stalls sending.
		/// </summary>
		private static void WaitForUnpause(FileUploadOperationState state)
		{
			logger.Trace("Waiting for unpause");
			state.PausedEvent.WaitOne();
			logger.Trace("Not paused");
		}

		/// <summary>
		/// FileInfo.Length throws FileNotFoundException, an IOException, for a missing file; the
		/// error is recorded and the remaining files are still summed. Files of 10, 20 and 30 bytes
		/// give 60.
		/// </summary>
		private static long CalculateSnapshotSize(SnapshotImport import)
		{
			var total = 0L;
			import.Files.ForEach(file =>
			{
				try
				{
					total += file.Length;
				}
				catch (IOException x)
				{
					Logger.ErrorException(x.Message, x);
					import.Error = Properties.Resources.FilesNotFound;
					import.IsComplete = true;
				}
			});
			logger.Info("Calculated snapshot size: {0} bytes in {1} files", total, import.Files.Count);
			return total;
		}

		private static REST.Structs.HttpSession GetSession(string account, long snapshotSize, string snapshotDate)
		{
			return new REST.AsSystemServiceApi(AccountServerManager.Instance.ActiveServer, "sys/server").GetSnapshotSession(account, snapshotSize, snapshotDate);
		}

		/// <summary>
		/// At most four files are sent at once, and the parallel loop stops starting new files once
		/// the state's token is cancelled.
		/// </summary>
		private void UploadAllFiles(string location, string session, SnapshotImport import, FileUploadOperationState operationState)
		{
			var options = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = operationState.CancellationToken};
			Parallel.ForEach(import.Files, options, file =>
			{
				UploadFile(location, session, import, file, operationState);
			});
		}

		/// <summary>
		/// Uploads one file with its own retry loop. Each pass asks the server how many bytes of
		/// the file it already has and sends only the rest. The progress handler adds sent bytes to
		/// TotalSent. A 401, 400 or 415 response, a SignatureException or any other unexpected
		/// error is rethrown without retrying.
		/// </summary>
		private void UploadFile(string location, string session, SnapshotImport import, FileInfo file, FileUploadOperationState operationState)
		{
			var api = new REST.SsSystemAccountsApi(ParseServer(location), session);
			var socket = new SnapshotSocket();
			socket.Progress += (sender, e) =>
			{
				WaitForUnpause(operationState);
				OnStatusUpdate(string.Empty);
				import.TotalSent += e.Sent;
			};
			var complete = false;
			var rootFolder = import.RootFolder;
			try
			{
				using (var f = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var delayRetry = false;
					var retryCount = 0;
					while (!complete && !operationState.CancellationToken.IsCancellationRequested)
					{
						try
						{
							if (delayRetry)
							{
								retryCount++;
								if (retryCount > MaxRetrys)
								{
									throw new Exception("Too many retry attempts");
								}
								// Waiting on the token's handle lets cancellation end the delay
								// early.
								operationState.CancellationToken.WaitHandle.WaitOne(RetryInterval);
								delayRetry = false;
							}
							api.ClearContent();
							// The server path is the full name with the root removed: root
							// "C:\snap" and file "C:\snap\d1\a.pc" give "\d1\a.pc".
							var start = api.DoesSnapshotFileExist(file.FullName.Replace(rootFolder, string.Empty));
							NoServerConnection = false;
							UploadSnapshotFile(socket, ParseServer(location), session, rootFolder, file.FullName, f, start, operationState);
							complete = true;
							import.Error = string.Empty;
						}
						catch (WebException x)
						{
							var response = (HttpWebResponse)x.Response;
							// These statuses are rethrown at once so that ImportSnapshot decides:
							// 401 renews the session, while 400 and 415 fail the snapshot.
							if (response?.StatusCode == HttpStatusCode.Unauthorized || response?.StatusCode == HttpStatusCode.BadRequest ||
							    response?.StatusCode == HttpStatusCode.UnsupportedMediaType)
							{
								Logger.Error($"Error uploading file {file.FullName}, {response.StatusCode}");
								throw;
							}
							HandleExceptionInUploadFile(x);
							delayRetry = true;
						}
						catch (IOException x)
						{
							HandleExceptionInUploadFile(x);
							delayRetry = true;
						}
						catch (SignatureException x)
						{
							// Cancels the shared token so the other parallel uploads stop too.
							Cancel();
							complete = true;
							import.IsComplete = true;
							import.Error = x.Message;
							throw;
						}
						catch (Exception x)
						{
							Logger.Error("Error uploading file " + file.FullName, x);
							complete = true;
							import.IsComplete = true;
							import.Error = x.Message;
							throw;
						}
					}
				}
			}
			catch (IOException)
			{
				Cancel();
				throw;
			}

			void HandleExceptionInUploadFile(Exception x)
			{
				import.Error = x.Message;
				Logger.Error("Network Error uploading file " + file.FullName + ", " + import.Error);
				NoServerConnection = true;
				OnStatusUpdate(Properties.Resources.NoConnection, true, true);
			}
		}

		private void OnStatusUpdate(string status, bool onlyWhileRunning = false, bool showRetryImage = false)
		{
			StatusUpdate?.Invoke(null, new StatusUpdate(status, onlyWhileRunning, showRetryImage));
		}

		/// <summary>
		/// Seeks to the offset the server reported and sends the rest; a 1000-byte file with 400
		/// bytes stored sends 600 bytes from offset 400, and an offset at or past the end sends
		/// nothing.
		/// </summary>
		private void UploadSnapshotFile(SnapshotSocket socket, ServerInfo server, string session, string rootFolder, string file, Stream stream, long start, FileUploadOperationState operationStatus)
		{
			var contentLength = stream.Length - start;
			stream.Seek(start, SeekOrigin.Begin);

			if (contentLength <= 0)
			{
				logger.Trace("Uploading file {0} skipped; content length = {1}", file, contentLength);
				return;
			}

			logger.Trace("Uploading file {0} with length {1}", file, contentLength);
			socket.SendData(server.Url, session, file.Replace(rootFolder, string.Empty), stream,
				operationStatus, _proxyUrl, server.UserName, server.Password);
		}

		/// <summary>
		/// Asks the storage server to queue the import of the uploaded files and returns the queued
		/// task's id.
		/// </summary>
		private string InitiateImport(string location, string session, string account)
		{
			Logger.Info("Initiaiting import of snapshot for account " + account + " at " + location);
			new REST.SsSystemAccountsApi(ParseServer(location), session).ImportSnapshot(account, out var id);
			Logger.Info("Import task queued, id: " + id);
			return id;
		}

		/// <summary>
		/// Polls the task every 200 ms while it is Queued or Running, with no time limit.
		/// </summary>
		private void WaitForImportToComplete(string location, string session, SnapshotImport import)
		{
			var api = new REST.SsTaskApi(ParseServer(location), session);
			var t = api.QueryTaskInQueue(session, import.ImportTaskId);
			while (t.Status == TaskStatus.Queued || t.Status == TaskStatus.Running)
			{
				t = api.QueryTaskInQueue(session, import.ImportTaskId);
				Thread.Sleep(SleepDuration);
			}
			import.Error = t.Parameters["Errors"];
		}

		/// <summary>
		/// Errors are swallowed because this runs in a finally block, where a failed delete must
		/// not replace the upload's outcome.
		/// </summary>
		private void RemoveSession(string location, string sessionKey, string account)
		{
			try
			{
				new REST.SsSystemServiceApi(ParseServer(location), sessionKey).DeleteSnapshotSession(account);
			}
			catch (Exception) { }
		}

		internal ServerInfo ParseServer(string location)
		{
			var parts = location.Split(new [] { "/" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(':');
			var active = AccountServerManager.Instance.ActiveServer;
			return new ServerInfo(NodeType.DorlelioServer, string.Empty, parts[0], parts[1])
			{
				UserName = active.UserName,
				Password = active.Password,
				ProxySsViaAs = active.ProxySsViaAs
			};
		}

		/// <summary>
		/// Toggles pausing: when Paused was false the event is reset so WaitForUnpause blocks, and
		/// otherwise it is set to release the waiting threads.
		/// </summary>
		internal static void Pause(FileUploadOperationState operationState)
		{
			var paused = !operationState.Paused;
			if (paused)
			{
				operationState.PausedEvent.Reset();
			}
			else
			{
				operationState.PausedEvent.Set();
			}
			operationState.Paused = paused;
		}
	}
}
