/*
 * Adds an extension that appends the files directly inside a folder to an import's file list and
 * does nothing for a null folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace com.garmevan.console.snapshots
{
	internal static class SnapshotFolderExtensions
	{
		public static void GetSnapshotFiles (this SnapshotImport import, string folder, Guid account)
		{
			if (folder == null) {
				return;
			}

			import.Files.AddRange(Directory.EnumerateFiles(folder).Select(file => new FileInfo(file)).ToList());
		}
	}
}
