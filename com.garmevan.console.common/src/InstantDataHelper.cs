/*
 * Holds the brand name and two helpers used around the InstantData agent. One finds the highest
 * .NET Framework version installed on the machine. The other downloads the agent from a device
 * server into the temp folder. The download builds a query URL from the server address, account
 * and options, and saves the response under the file name the server sends. It returns that local
 * path.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Net.Mime;
using com.garmevan.rpc;


namespace com.garmevan.console.common {

    public class InstantDataHelper {
        /// <summary>
        /// Not readonly, so a change at run time alters the folder DefaultDirectory returns.
        /// </summary>
        public static string BrandName = "Renvinex Backup Pro";
        public static readonly Version DotNetFrameworkVersionRequiredByWebLaunch = new System.Version("4.6.2");

        /// <summary>
        /// Default directory
        /// (application data folder\{product name}\InstantData)
        /// </summary>
        public static string DefaultDirectory {
            // Recomputed on every read: the roaming application data folder, then BrandName, then
            // "InstantData".
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    BrandName, "InstantData");
            }
        }

        /// <summary>
        /// Determines installed .Net framework version on this machine
        /// AgentWebLaunch does not support 3.5 or below and will crash. 
        /// </summary>
        /// <returns>
        /// Keep in mind that Compiler version and settings could also affect
        /// what .Net version you need to target for webboot to work
        /// </returns>
        public static System.Version GetLatestDotNetVersion() {
            // 0.1 is what comes back when nothing installed is found or the registry cannot be
            // read.
            Version lastVersion = new Version("0.1");
            // Mono has no .NET Framework registry keys: the framework is the one the program runs as.
            if (Type.GetType("Mono.Runtime") != null)
                return new System.Runtime.Versioning.FrameworkName(((System.Runtime.Versioning.TargetFrameworkAttribute)Attribute.GetCustomAttribute(
                    System.Reflection.Assembly.GetEntryAssembly(), typeof(System.Runtime.Versioning.TargetFrameworkAttribute))).FrameworkName).Version;
            // Reads the 32-bit registry view; any exception stops the scan and the highest version
            // found until then is returned.
            try {
                using (RegistryKey installedVersions = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\")) {
                    string[] subKeyNames = installedVersions.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames) {
                        // Only subkeys whose names start with "v", such as "v4", are inspected.
                        if (subKeyName.StartsWith("v")) {
                            RegistryKey frameworkVersions = installedVersions.OpenSubKey(subKeyName);
                            string version = (string)frameworkVersions.GetValue("Version", "");
                            string install = frameworkVersions.GetValue("Install", "").ToString();
                            // A key not itself marked installed with a Version value is searched
                            // one level deeper, e.g. a v4 key whose Full subkey has Install 1 and
                            // Version 4.8.04084 yields 4.8.4084; ToString lets a numeric Install
                            // value of 1 match "1".
                            if (install == "1" && version != "") {

                                Version fullVersion = new Version(version);
                                if (lastVersion < fullVersion) {
                                    lastVersion = fullVersion;
                                }
                            } else {
                                foreach (var subSubKeyName in frameworkVersions.GetSubKeyNames()) {
                                    RegistryKey subSubKey = frameworkVersions.OpenSubKey(subSubKeyName);
                                    version = (string)subSubKey.GetValue("Version", "");
                                    install = subSubKey.GetValue("Install", "").ToString();
                                    if (install == "1" && version != "") {
                                        Version fullVersion = new Version(version);
                                        if (lastVersion < fullVersion) {
                                            lastVersion = fullVersion;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception) {
            }

            return lastVersion;
        }

        /// <summary>
        /// Downloads InstantData agent (webboot).            
        /// </summary>
        /// <param name="ipPort">Device server address and port</param>
        /// <param name="accountGuid">Account guid</param>
        /// <param name="beta">Download beta version</param>
        /// <returns>Local path to downloaded file</returns>
        public static string DownloadInstantDataAgent(string ipPort, string accountGuid, bool beta = false) {
            // A null or empty account id leaves the account parameter empty; otherwise the id is
            // URL-encoded.
            string guid = string.IsNullOrEmpty(accountGuid) ? string.Empty : Utils.UrlEncode(accountGuid);
            string url = "https://" + ipPort + "/api/agents/weblaunch?agent=InstantData" +
                "&account=" + guid;
            // Add the brand logo if one is supplied
            string tempFilePath = Path.GetTempPath();
            // The logo is looked up in an images folder next to the entry assembly and is passed
            // as a quoted local path only when that file exists.
            string currentFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string logoPath = Path.Combine(currentFolder, "images", "pba5.png");
            if (File.Exists(logoPath)) url += $"&BrandLogo=\"{logoPath}\"";

            // Enable beta download if requested
            if (beta) url += "&beta";            

            // Use secure comms
            url += "&Secure=true";

            // With no logo and beta off, the URL ends
            // "/api/agents/weblaunch?agent=InstantData&account=<guid>&Secure=true".
            using (WebClient webClient = new WebClient()) {
                webClient.Headers.Add(HttpRequestHeader.UserAgent, UserAgentInfo.Instance.ToString());

                // The whole file is held in memory before anything is written to disk.
                var dataBytes = webClient.DownloadData(url);

                // Retrieve the file name from the Content-Disposition header
                ContentDisposition contentDisposition = new ContentDisposition(webClient.ResponseHeaders["Content-Disposition"]);

                // GetFileName drops any directory parts the server sends; the checks below then
                // require a real name whose full path resolves directly inside the temp folder,
                // compared case-insensitively with trailing separators trimmed, otherwise
                // InvalidDataException is thrown and nothing is written.
                var fileName = Path.GetFileName(contentDisposition.FileName);
                var tempFile = Path.Combine(tempFilePath, fileName ?? string.Empty);
                string tempDir = Path.GetFullPath(tempFilePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string targetDir = (Path.GetDirectoryName(Path.GetFullPath(tempFile)) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == ".." ||
                    !string.Equals(tempDir, targetDir, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Invalid file name in Content-Disposition header.");
                }

                // An existing file with the same name in the temp folder is overwritten.
                File.WriteAllBytes(tempFile, dataBytes);
                return tempFile;
            }
        }
    }
}
