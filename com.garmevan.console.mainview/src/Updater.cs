/*
 * Decides whether a newer console installer is available, fetches it into the temp directory,
 * checks its signature and can launch it. Process compares the version in the update name with the
 * running version. It then reuses an installer already on disk or downloads one, resuming a
 * partial .tmp file with an HTTP Range request, and returns the installer path or null.
 * InstallUpdate checks the signature of that path again and starts it, while
 * CheckForAvailableUpdates scans the temp directory for leftover installers on its own. Every
 * failure path logs and returns null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using com.garmevan.console.common;
using com.garmevan.ssl;
using NLog;

internal class Updater
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds the string given to the constructor. Process and BuildRequest use it as the download
    /// address, while InstallUpdate treats it as the path of a local installer file.
    /// </summary>
    private readonly string url;

    public Updater(string url)
    {
        this.url = url;
    }

    /// <summary>
    /// Returns null when already current, when the download fails, when the signature check fails
    /// or when any step throws.
    /// </summary>
    public async Task<string> Process()
    {
        try
        {
            Version currentVersion = Version.Parse(Utils.GetVersion());
            Version updateVersion = Version.Parse(GetVersionFromUpdateName(url));
            // Versions compare field by field, so 2.10.0 counts as newer than 2.9.0; an equal
            // version also returns null.
            if( updateVersion <= currentVersion )
            {
                logger.Debug(string.Format("Already running version {0}", currentVersion));
                return null;
            }

            string updateFile = IsUpdateDownloaded(url);
            if( updateFile == null )
            {
                updateFile = await DownloadUpdate(url);
                if( updateFile == null )
                {
                    logger.Warn("Update could not be downloaded");
                    return null;
                }
            }

            // A freshly downloaded file is checked only here; a file found on disk was already
            // checked inside IsUpdateDownloaded and passes this check a second time.
            if( !IsUpdateSigned(updateFile) )
            {
                // The rejected installer is removed so IsUpdateDownloaded and
                // CheckForAvailableUpdates do not find it again.
                File.Delete(updateFile);
                return null;
            }
            return updateFile;
        }
        catch( Exception ex )
        {
            logger.Warn(ex, "Process Update failed");
            return null;
        }
    }

    /// <summary>
    /// Both checks must pass, and only the log message for the first failing check is written.
    /// </summary>
    private bool IsUpdateSigned(string updateFile)
    {
        return FileIsTrusted(updateFile,
            () => logger.Error("Discarding invalid update, file is not signed by a trusted CA"),
            () => logger.Error("Discarding invalid update, file is not signed by Renvinex"));
    }

    /// <summary>
    /// Builds the temp path from the part of url starting at 'console-' and returns it only if that
    /// file exists and passes the signature check; a file that fails is deleted and null is
    /// returned.
    /// </summary>
    private string IsUpdateDownloaded(string url)
    {
        string updateFile = Path.Combine(Path.GetTempPath(), RemoveBrandFromFileName(url));
        if( !File.Exists(updateFile) )
        {
            logger.Debug(updateFile + " does not yet exist");
            return null;
        }
        if( !IsUpdateSigned(updateFile) )
        {
            File.Delete(updateFile);
            return null;
        }
        return updateFile;
    }

    private async Task<string> DownloadUpdate(string url)
    {
        try
        {
            // Example: a url ending in Console-2.6.0.exe gives Console-2.6.0.exe in the temp
            // directory as the final name and Console-2.6.0.tmp as the download target.
            string updateFile = Path.Combine(Path.GetTempPath(), "Console-" + GetVersionFromUpdateName(url) + ".exe");
            string tempFile = Path.ChangeExtension(updateFile, "tmp");
            // The download goes to the .tmp name and is renamed only after it completes. An
            // interrupted download therefore never carries the .exe name the lookups search for,
            // and BuildRequest can resume its bytes.
            HttpRequestMessage request = BuildRequest(tempFile);
            HttpResponseMessage response = await ProxyHelper.GetHttpClient().SendAsync(request);
            using( FileStream stream = new FileStream(tempFile, GetFileModel(response), FileAccess.Write) )
            {
                await response.Content.CopyToAsync(stream);
                // Flush(true) forces the bytes to disk before the rename.
                stream.Flush(true);
                response.Content.Dispose();
            }
            File.Move(tempFile, updateFile);
            logger.Info("Downloaded Console update " + updateFile);
            return updateFile;
        }
        catch( Exception ex )
        {
            logger.Warn(ex, "Failed to download Console update from " + url);
            return null;
        }
    }

    /// <summary>
    /// Asks the server for the bytes that follow a partial download. Example: 1048576 bytes already
    /// on disk sends 'Range: bytes=1048576-'. With no file, or an empty one, the whole file is
    /// requested.
    /// </summary>
    private HttpRequestMessage BuildRequest(string file)
    {
        int existingLength = 0;
        if( File.Exists(file) )
        {
            logger.Debug(file + " already exist, appending");
            using( FileStream existing = new FileStream(file, FileMode.Open) )
                existingLength = ( int ) existing.Length;
        }

        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
        if( existingLength > 0 )
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        return request;
    }

    /// <summary>
    /// Appends only when the server answered 206 with a Content-Range header. Any other reply is
    /// treated as the full body, and Create truncates the partial file, so a server that ignores
    /// Range does not leave duplicated bytes.
    /// </summary>
    private FileMode GetFileModel(HttpResponseMessage response)
    {
        FileMode mode = FileMode.Create;
        if( response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.Contains("Content-Range") )
            mode = FileMode.Append;
        return mode;
    }

    /// <summary>
    /// The OS-level check runs first, and the second check is reached only when it passes; each
    /// callback is optional and at most one of them runs.
    /// </summary>
    private static bool FileIsTrusted(string path, Action notOsTrusted = null, Action notTrusted = null)
    {
        if( !AuthenticodeTools.IsWinTrusted(path) )
        {
            if( notOsTrusted != null )
                notOsTrusted();
            return false;
        }
        if( !AuthenticodeTools.IsTrusted(path) )
        {
            if( notTrusted != null )
                notTrusted();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Expects url to be a local installer path. After starting the installer it calls exit with
    /// itself as sender and returns true without waiting. A missing file, a failed signature check
    /// or an exception returns false; a failed signature check also shows the error dialog and
    /// deletes the file.
    /// </summary>
    internal bool InstallUpdate(Action<object, EventArgs> exit, Action<string> showErrorDialog)
    {
        try
        {
            if( string.IsNullOrWhiteSpace(url) || !File.Exists(url) )
            {
                logger.Warn("Path of update file is null or the file does not exist");
                return false;
            }
            if( !IsUpdateSigned(url) )
            {
                showErrorDialog("The installer is not signed by Renvinex.");
                File.Delete(url);
                return false;
            }

            logger.Info("Installing " + url);
            System.Diagnostics.Process installer = new System.Diagnostics.Process
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo(url)
                };
            installer.Start();
            exit(this, new EventArgs());
            return true;
        }
        catch( Exception ex )
        {
            logger.Error(ex, "Console update " + url + " failed to install");
            return false;
        }
    }

    /// <summary>
    /// Scans the temp directory for Console-*.exe files and skips names whose version part does not
    /// parse. It tries to delete files not newer than the running version and returns the path of
    /// the newest remaining one, or null. Example: running 2.5.0 with Console-2.4.9.exe,
    /// Console-2.5.3.exe and Console-2.6.0.exe deletes the first file and returns the last.
    /// </summary>
    public static string CheckForAvailableUpdates()
    {
        List<string> availableUpdates = new List<string>();
        Directory.EnumerateFiles(Path.GetTempPath(), "Console-*.exe").ForEach(file =>
            {
                Version updateVersion;
                if( !Version.TryParse(GetVersionFromUpdateName(file), out updateVersion) )
                    return;

                Version currentVersion = Version.Parse(Utils.GetVersion());
                if( currentVersion >= updateVersion )
                {
                    try
                    {
                        // A failed delete is only logged; the file is still left out of the
                        // result.
                        File.Delete(file);
                    }
                    catch( Exception ex )
                    {
                        logger.Warn(ex, "Could not delete old update file");
                    }
                    return;
                }
                availableUpdates.Add(file);
            });

        return availableUpdates.OrderByDescending(file => Version.Parse(GetVersionFromUpdateName(file))).FirstOrDefault();
    }

    /// <summary>
    /// Returns the text after 'console-' (matched case-insensitively, 8 characters long) in the
    /// file name without extension, e.g. C:\Temp\Console-2.6.0.exe gives 2.6.0. When the name lacks
    /// it, IndexOf gives -1 and the result starts at index 7.
    /// </summary>
    public static string GetVersionFromUpdateName(string fileName)
    {
        fileName = Path.GetFileNameWithoutExtension(fileName);
        return fileName.Substring(fileName.IndexOf("console-", StringComparison.OrdinalIgnoreCase) + 8);
    }

    /// <summary>
    /// Keeps everything from 'console-' onward, e.g. a url ending in /Console-2.6.0.exe gives
    /// Console-2.6.0.exe, which IsUpdateDownloaded combines with the temp directory.
    /// </summary>
    private static string RemoveBrandFromFileName(string fileName)
    {
        return fileName.Substring(fileName.IndexOf("console-", StringComparison.OrdinalIgnoreCase));
    }
}
