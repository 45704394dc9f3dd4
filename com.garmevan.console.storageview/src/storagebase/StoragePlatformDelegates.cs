/*
 * Delegate signatures for storage platform operations: backing up or restoring a database at a URL
 * with a password, and starting mirror runs. Each returns success and passes failure text out
 * through error.
 */
using com.garmevan.console.common;

namespace com.garmevan.console.storagebase
{
    public delegate bool BackupDatabaseAsyncDelegate(string url, string password, out string error);
    public delegate bool RestoreDatabaseAsyncDelegate(string url, string password, out string error);
    public delegate bool MirrorNowStartHandler(StorageServerInfo info, out string error);
    public delegate bool MirrorFromCatchupStartHandler(StorageServerInfo info, string sourceDir, out string error);
    public delegate bool MirrorToCatchupStartHandler(StorageServerInfo info, string destDir, out string error);
}
