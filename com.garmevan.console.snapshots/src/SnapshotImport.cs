/*
 * Holds the mutable state of one snapshot upload, shared between the code that builds it and
 * SnapshotsImporter. The importer reads Files and RootFolder, fills TotalSize, TotalSent,
 * ImportTaskId, IsComplete and Error, and calls HideRemove on each attempt and CompleteAction at
 * the end. IsRunning is read and written only under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using REST = com.garmevan.REST;

namespace com.garmevan.console.snapshots
{
	class SnapshotImport : IIdentifiable
	{
		private bool _isRunning;
		private readonly object _isRunningSyncLock;

		public SnapshotImport()
		{
			Files = new List<FileInfo>();
			Error = string.Empty;
			// The lock field starts null here, so the exchange always stores a fresh object before
			// IsRunning can be used.
			System.Threading.Interlocked.CompareExchange(ref _isRunningSyncLock, new object(), null);
		}

		/// <summary>
		/// Copies identity, folder and backup history only; Files, Error, progress, task id and the
		/// flags start fresh.
		/// </summary>
		public SnapshotImport(SnapshotImport import) : this()
		{
			Clone(import);
		}

		private void Clone(SnapshotImport import)
		{
			Id = import.Id;
			AccountGuid = import.AccountGuid;
			SnapshotDate = import.SnapshotDate;
			GroupAccountName = import.GroupAccountName;
			RootFolder = import.RootFolder;
			BackupsDone = import.BackupsDone;
		}

		public string Id { get; internal set; }
		public string AccountGuid { get; internal set; }
		public string SnapshotDate { get; internal set; }
		/// <summary>
		/// Built anew on each read, so the key follows later changes to AccountGuid or
		/// SnapshotDate.
		/// </summary>
		public SnapshotKey Key => new SnapshotKey(AccountGuid, SnapshotDate);
		public string GroupAccountName { get; internal set; }
		public string RootFolder { get; internal set; }
		public string ImportTaskId { get; internal set; }
		public bool IsComplete { get; internal set; }
		public string Error { get; internal set; }
		public bool HasError => !string.IsNullOrWhiteSpace(Error);
		public List<FileInfo> Files { get; internal set; }

		internal REST.Structs.Values BackupsDone { get; set; }
		public bool IsRunning
		{
			get
			{
				lock (_isRunningSyncLock)
				{
					return _isRunning;
				}
			}
			set
			{
				lock (_isRunningSyncLock)
				{
					_isRunning = value;
				}
			}
		}
		public long TotalSize { get; internal set; }
		public long TotalSent { get; internal set; }
		public Action HideRemove { internal get; set; }

		public Action<SnapshotImport> CompleteAction { get; internal set; }
	}
}
