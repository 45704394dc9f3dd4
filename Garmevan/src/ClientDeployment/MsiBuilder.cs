/*
 * Packages a backup client as a Windows Installer (MSI) file by staging update archives and
 * settings in a temporary folder, then compiling a WiX template with the candle and light tools.
 * BuildDeployment chooses BuildGen3 for ESE deployments and BuildGen1 for the rest. Each build
 * runs the same chain: optional JRE extraction, copying non-client input files, extracting the
 * latest client zip (plus the brand zip in Gen3), ApplyDeploymentSettings, ProcessWiX and
 * ExecuteWiX. clientVersion is filled as a side effect of locating the client update and must be
 * set before ApplyDeploymentSettings reads it. Errors inside a build are caught, passed to the
 * progress delegate and turned into a false result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Garmevan.Utils;
using Ionic.Zip;
using Ionic.Zlib;

namespace Garmevan.ClientDeployment
{
    /// <summary>
    /// Holds the state of a single build: the chosen temp folder, the client update path and the
    /// client version derived from it. BuildDeployment creates a new instance for every call.
    /// </summary>
    public class MsiBuilder
    {
        /// <summary>
        /// Receives status texts such as "Extracting files..." and, on failure, the exception
        /// message, so a caller can show build progress.
        /// </summary>
        public delegate void UpdateProgressMessageDelegate(string message);

        /// <summary>
        /// Read throughout the build. ApplyDeploymentSettings also removes entries with empty keys
        /// from its PropertyOverridesList, so the object passed in is changed by a build.
        /// </summary>
        private readonly Deployment deploymentSettings;
        /// <summary>
        /// Folder holding the non-client input files; BuildDeployment passes the folder of the
        /// running assembly. Top-level files named jre* or ClientUpdate_* in it are not copied.
        /// </summary>
        private readonly string inputFolder;
        /// <summary>
        /// Root of every archive search: client updates under Java* or client folders, brand zips
        /// under brand, JREs under Java* or java, plus Licence.rtf.
        /// </summary>
        private readonly string clientUpdatesFolder;
        /// <summary>
        /// Target MSI path. Any existing file there is deleted before linking, and the build counts
        /// as successful only if the file exists afterwards.
        /// </summary>
        private readonly string outputFileName;
        /// <summary>
        /// Optional callback; SetProgressMessage drops messages while it is null.
        /// </summary>
        public MsiBuilder.UpdateProgressMessageDelegate UpdateProgressMessage;

        /// <summary>
        /// Set only while the client update is being located, and read by ApplyDeploymentSettings
        /// for Property_ProductVersion, so the lookup must run first or ToString on the null field
        /// throws.
        /// </summary>
        private Version clientVersion;
        /// <summary>
        /// When the constructor received an existing clientToDeploy file, this path is used as is
        /// and no search runs; otherwise GetLatestClientUpdatePath fills it from the search result.
        /// </summary>
        private string latestClientUpdatePath;
        /// <summary>
        /// Backing field for TempFolder; null or empty means no name has been chosen yet.
        /// </summary>
        private string tempFolder;

        /// <summary>
        /// clientToDeploy is optional: a path that does not name an existing file, including null,
        /// leaves the search to pick the newest client update.
        /// </summary>
        public MsiBuilder(Deployment deploymentSettings, string inputFolder, string clientUpdatesFolder, string outputFileName,
            string clientToDeploy)
        {
            this.deploymentSettings = deploymentSettings;
            this.inputFolder = inputFolder;
            // A null updates folder falls back to the input folder.
            this.clientUpdatesFolder = clientUpdatesFolder ?? inputFolder;
            this.outputFileName = outputFileName;

            if (File.Exists(clientToDeploy))
            {
                // Forward slashes are normalised because GetLatestClientUpdatePath splits the path
                // on the platform separator.
                latestClientUpdatePath =
                    clientToDeploy.Replace("/", $"{Path.DirectorySeparatorChar}");
            }
        }

        public string TempFolder
        {
            get
            {
                // A temp folder name is chosen lazily. The setter creates the folder at once,
                // while the getter leaves creation to the caller.
                if (string.IsNullOrEmpty(tempFolder))
                    tempFolder = FileUtils.GetTempFolderName();
                return tempFolder;
            }
            // Assigning a path also creates the folder, together with any missing parent folders.
            set
            {
                tempFolder = value;
                Directory.CreateDirectory(tempFolder);
            }
        }

        /// <summary>
        /// Optional WiX template path. When set, it is copied over InstallClient.wxs in the temp
        /// folder after the input files are staged, replacing the one from the input folder. A
        /// template under Deploy in the staged files still takes precedence in both builds.
        /// </summary>
        public string
            CustomWiXFile { get; set; }

        /// <summary>
        /// Lowercase words used in the property files and WiX variables; for example
        /// BoolToOnOff(false) gives "off".
        /// </summary>
        private static string BoolToTrueFalse(bool value) => !value ? "false" : "true";

        private static string BoolToOnOff(bool value) => !value ? "off" : "on";

        /// <summary>
        /// Invoking through the null check lets builds run without any listener.
        /// </summary>
        private void SetProgressMessage(string message)
        {
            if (UpdateProgressMessage != null) UpdateProgressMessage(message);
        }

        /// <summary>
        /// Builds one delimited line from each item's ToString text; it is used for exclusion lists
        /// and custom fields. For example, the items a, b;c and x"y joined with ';' give
        /// a;"b;c";"x""y". CSVtoList reads this quoting back for the comma separator.
        /// </summary>
        public static string Join<T>(IList<T> list, char separator)
        {
            var stringBuilder = new StringBuilder();

            foreach (var item in list)
            {
                if (stringBuilder.Length > 0)
                    stringBuilder.Append(separator);

                // Embedded quotes are doubled, and any item containing a quote or the separator is
                // wrapped in quotes. For example, a"b becomes "a""b".
                var text = item.ToString().Replace("\"", "\"\"");

                if (text.IndexOf('"') >= 0 || text.IndexOf(separator) >= 0)
                {
                    stringBuilder.Append('"');
                    stringBuilder.Append(text);
                    stringBuilder.Append('"');
                }
                else
                {
                    stringBuilder.Append(text);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits a comma-separated line into fields, honouring double quotes, trims each field and
        /// converts it to T with Convert.ChangeType. Null or empty input gives an empty list. For
        /// example, a, "b,c" yields a and b,c, because the comma inside quotes is kept while the
        /// outer one ends the first field.
        /// </summary>
        public static List<T> CSVtoList<T>(string csv)
            where T : IConvertible
        {
            if (string.IsNullOrEmpty(csv))
                return new List<T>();

            var itemsAsStrings = new List<string>();
            var current = new StringBuilder(csv.Length);
            var flag = false;
            var flag2 = false;

            foreach (var c in csv)
                switch (c)
                {
                    // flag tracks whether the reader is inside quotes. flag2 marks a quote just
                    // seen, so a second quote in a row ("") emits a literal quote while still
                    // toggling the quoted state correctly.
                    case '"':
                        if (flag2) current.Append('"');
                        flag2 = !flag2;
                        flag = !flag;
                        break;
                    case ',':
                        if (flag)
                        {
                            current.Append(',');
                        }
                        else
                        {
                            // Trimming runs after the quote characters are dropped, so spaces just
                            // inside quotes are removed as well.
                            itemsAsStrings.Add(current.ToString().Trim());
                            current.Remove(0, current.Length);
                        }

                        flag2 = false;
                        break;
                    default:
                        current.Append(c);
                        flag2 = false;
                        break;
                }

            // An odd number of quotes leaves the reader inside a quoted field, which is rejected.
            if (flag)
                throw new ArgumentException(csv + " does not conform to CSV standards", "csv");

            // The last field is always added, so "a," yields two items, the second empty.
            itemsAsStrings.Add(current.ToString().Trim());

            // A field that cannot be converted to T makes Convert.ChangeType throw, so one bad
            // field fails the whole call.
            var list = new List<T>(itemsAsStrings.Count);
            foreach (var item in itemsAsStrings)
                list.Add((T)Convert.ChangeType(item, typeof(T)));
            return list;
        }

        /// <summary>
        /// Runs a tool without a window, with the tool's own folder as the working directory, and
        /// reports success as exit code zero. Non-empty standard output is saved beside the
        /// executable with a .log extension, so both candle runs use the same log path, candle.log.
        /// </summary>
        private static bool ExecuteAndWait(string filePath, string arguments)
        {
            var processStartInfo = new ProcessStartInfo(filePath);
            // Because the working directory is the tool's folder, the relative file names that
            // ExecuteWiX passes in its arguments resolve inside the temp folder.
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
            processStartInfo.Arguments = arguments;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            var process = Process.Start(processStartInfo);
            // Output is read fully before WaitForExit so a full pipe buffer cannot block the
            // child. Only stdout is redirected.
            var str = process.StandardOutput.ReadToEnd().Trim();
            try
            {
                // A failure while writing the log is printed and ignored, so it cannot change the
                // result.
                if (!string.IsNullOrEmpty(str))
                    FileUtils.StringToFile(str, Path.ChangeExtension(filePath, ".log"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            process.WaitForExit();
            // The result depends only on the exit code; what the tool printed is kept only in the
            // log.
            return process.ExitCode == 0;
        }

        /// <summary>
        /// Convenience form that joins the folder and the executable name before running the tool.
        /// </summary>
        private static bool ExecuteAndWait(string workingFolder, string fileName, string arguments) =>
            ExecuteAndWait(Path.Combine(workingFolder, fileName), arguments);

        /// <summary>
        /// Extracts every entry of the client zip over any staged files with the same names, which
        /// is why non-client files are copied before this call. Problems with the archive surface
        /// as exceptions from the zip library, and the method itself always returns true.
        /// </summary>
        private static bool ExtractClientFiles(string archiveName, string outputFolder)
        {
            using (var zipFile = ZipFile.Read(archiveName))
            {
                foreach (var zipEntry in zipFile)
                    zipEntry.Extract(outputFolder, ExtractExistingFileAction.OverwriteSilently);
            }

            // The brand step repeats this copy, so a brand icon overrides the client's.
            if (File.Exists(Path.Combine(outputFolder, "Deploy", "Icon.ico"))) File.Copy(Path.Combine(outputFolder, "Deploy", "Icon.ico"), Path.Combine(outputFolder, @"Icon.ico"), true);
            return true;
        }

        /// <summary>
        /// Finds the brand zip whose folder number matches the client's brand compatibility and
        /// extracts only its updates/brand/ and Deploy/ entries over the staged tree. It must run
        /// before ApplyDeploymentSettings, which renames the staged updates folder, so the brand
        /// files end up under Input\brand.
        /// </summary>
        private void ExtractBrandFiles(string outputFolder, int brandCompatibility)
        {
            var latestBrandUpdate = GetLatestBrandUpdate(deploymentSettings.BrandId, deploymentSettings.EditionAsString,
                brandCompatibility);
            // A missing brand update is fatal for the Gen3 build, and the exception carries the
            // brand id and the required compatibility number.
            if (latestBrandUpdate == null)
            {
                throw new FileNotFoundException(
                    $"Unable to find brand matching {deploymentSettings.BrandId} and version {brandCompatibility}");
            }

            using (var zipFile = ZipFile.Read(latestBrandUpdate))
            {
                foreach (var zipEntry in zipFile
                             .Where<ZipEntry>(x =>
                                 x.FileName.StartsWith("updates/brand/") || x.FileName.StartsWith("Deploy/")))
                    zipEntry.Extract(outputFolder, ExtractExistingFileAction.OverwriteSilently);
            }

            // This runs after the client files are extracted, so a brand Deploy\Icon.ico replaces
            // the root icon copied earlier by ExtractClientFiles.
            var str = Path.Combine(outputFolder, "Deploy", "Icon.ico");
            if (File.Exists(str)) File.Copy(str, Path.Combine(outputFolder, "Icon.ico"), true);
        }

        /// <summary>
        /// Appends value to result with property-file escaping; all other characters, including '='
        /// and '#', are copied as they are. A null or empty value appends nothing, so an empty key
        /// produces a line that starts with '='.
        /// </summary>
        private static void EncodeProperty(string value, StringBuilder result)
        {
            if (string.IsNullOrEmpty(value))
                return;
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case ' ':
                    case '/':
                    case ':':
                    case '\\':
                        // Space, slash, colon and backslash are backslash-escaped, so "C:\a b" is
                        // written as "C\:\\a\ b".
                        result.Append('\\');
                        break;
                }
                result.Append(ch);
            }
        }

        /// <summary>
        /// Writes one key=value line per pair in the collection's order. The callers pass
        /// SortedList instances, so lines come out sorted by key. Null or an empty collection gives
        /// an empty string, which still produces an empty file.
        /// </summary>
        private static string NameValueListToString(
            ICollection<KeyValuePair<string, string>> nameValues)
        {
            if (nameValues == null || nameValues.Count == 0)
                return string.Empty;
            var stringBuilder = new StringBuilder(nameValues.Count * 32);
            foreach (var keyValuePair in nameValues)
            {
                EncodeProperty(keyValuePair.Key, stringBuilder);
                stringBuilder.Append('=');
                EncodeProperty(keyValuePair.Value, stringBuilder);
                // AppendLine uses Environment.NewLine, so the line endings are part of the text
                // hashed for system2.properties.
                stringBuilder.AppendLine();
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Escaping is on by default, matching the key=value files.
        /// </summary>
        private static string ListToString(ICollection<string> list) => ListToString(list, true);

        /// <summary>
        /// With escapeStrings false, each item is written verbatim on its own line; null or an
        /// empty list gives an empty string.
        /// </summary>
        private static string ListToString(ICollection<string> list, bool escapeStrings)
        {
            if (list == null || list.Count == 0)
                return string.Empty;
            var stringBuilder = new StringBuilder(list.Count * 32);
            foreach (var str in list)
                if (escapeStrings)
                {
                    EncodeProperty(str, stringBuilder);
                    stringBuilder.AppendLine();
                }
                else
                {
                    stringBuilder.AppendLine(str);
                }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input with MD5 and returns the 16-byte digest as 24 Base64
        /// characters.
        /// </summary>
        private static string GetMD5HashAsBase64(string input) => Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(input)));

        /// <summary>
        /// Turns the deployment settings into client configuration files inside the staged Input
        /// folder and into WiX preprocessor variables. It writes system2.properties,
        /// defaults.properties, filters.properties, a5backup.properties and, when enabled,
        /// filters.txt and FsrModel.json, then copies extra files and carries out "exclude"
        /// overrides. It needs the extracted updates folder and a set clientVersion.
        /// wixVariables.Add throws on a key already present, so both builds pass a new empty list.
        /// </summary>
        private void ApplyDeploymentSettings(string workingFolder,
            IDictionary<string, string> wixVariables)
        {
            var str = Path.Combine(workingFolder, "Input");
            // The extracted "updates" folder is renamed to "Input". Every settings file below is
            // written there, and Move fails if "Input" already exists.
            Directory.Move(Path.Combine(workingFolder, "updates"), str);
            wixVariables.Add("Property_Edition", deploymentSettings.EditionAsString);
            wixVariables.Add("Property_ProductVersion", clientVersion.ToString());
            wixVariables.Add("Property_Platform", deploymentSettings.OSPlatformAsString);
            wixVariables.Add("IncludeJRE", BoolToTrueFalse(deploymentSettings.IncludeJRE));
            wixVariables.Add("Property_DisplayLicence", BoolToTrueFalse(deploymentSettings.DisplayLicence));
            // Maps the chosen installer UI to a WixUI dialog set name. None writes an empty
            // Property_UI, and an unknown value stops the build.
            switch (deploymentSettings.InstallerUI)
            {
                case InstallerUI.Advanced:
                    wixVariables.Add("Property_UI", "WixUI_Advanced");
                    break;
                case InstallerUI.FeaturesAndFolder:
                    wixVariables.Add("Property_UI", "WixUI_FeatureTree");
                    break;
                case InstallerUI.FolderOnly:
                    wixVariables.Add("Property_UI", "WixUI_InstallDir");
                    break;
                case InstallerUI.Minimal:
                    wixVariables.Add("Property_UI", "WixUI_Minimal");
                    break;
                case InstallerUI.None:
                    wixVariables.Add("Property_UI", string.Empty);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Collects the system2.properties entries. Exclusions are joined with ';' for ESE and
            // ',' otherwise, and Join quotes any item that contains the separator or a quote.
            var sortedList1 = new SortedList<string, string>();
            if (deploymentSettings.ExclusionsEnabled)
                sortedList1["filetypes"] = Join(deploymentSettings.Exclusions,
                    deploymentSettings.IsESE ? ';' : ',');
            // Written as a four-digit year, month and day separated by dashes, whatever format the
            // settings use elsewhere.
            if (deploymentSettings.ExclusionCutOffDateEnabled)
                sortedList1["excludedate"] = deploymentSettings.ExclusionCutOffDate.ToString("yyyy-MM-dd");
            // The restriction flags are inverted, so Restrict...=true writes "off". One flag
            // drives several keys; for example, RestrictSelectionChange sets filter, folder and
            // file together.
            if (deploymentSettings.IsDL)
            {
                sortedList1["snooze"] = deploymentSettings.MaxSnoozeCount.ToString();
                var str1 = BoolToOnOff(!deploymentSettings.RestrictBackupCancel);
                sortedList1["killrunner"] = str1;
                sortedList1["cancelbackup"] = str1;
                var str2 = BoolToOnOff(!deploymentSettings.RestrictScheduleChange);
                sortedList1["scheduler"] = str2;
                sortedList1["advsched"] = str2;
                var str3 = BoolToOnOff(!deploymentSettings.RestrictSelectionChange);
                sortedList1["filter"] = str3;
                sortedList1["folder"] = str3;
                sortedList1["file"] = str3;
                var str4 = BoolToOnOff(!deploymentSettings.RestrictAccountSettingsChange);
                sortedList1["connection"] = str4;
                sortedList1["setup"] = str4;
                sortedList1["security"] = str4;
                sortedList1["cache"] = str4;
                sortedList1["option"] = BoolToOnOff(!deploymentSettings.RestrictProgramOptionsChange);
                sortedList1["password"] = BoolToOnOff(!deploymentSettings.RestrictPasswordChange);
            }
            // This exact string is both written to disk and, for DL deployments, hashed below.
            var str5 = NameValueListToString(sortedList1);
            FileUtils.StringToFile(str5, Path.Combine(str, "system2.properties"));

            var sortedList2 = new SortedList<string, string>();
            // The hash is taken over the exact text written to system2.properties, so any change
            // to that file's content or encoding after this point makes the two disagree.
            if (deploymentSettings.IsDL)
                sortedList2["HASH"] = GetMD5HashAsBase64(str5);
            var str6 = deploymentSettings.NameServerIP;
            if (!string.IsNullOrEmpty(str6))
            {
                // A server given without a port gets ":443", so "backup.example" becomes
                // "backup.example:443". Any colon, including one in an IPv6 literal, suppresses
                // this.
                if (!str6.Contains(":"))
                    str6 += ":443";
                sortedList2["SSL_SERVER"] = str6;
            }
            if (!string.IsNullOrEmpty(deploymentSettings.AccountGroupName))
                sortedList2["GROUP_NAME"] = deploymentSettings.AccountGroupName;
            if (deploymentSettings.AllowAccountCreation && !string.IsNullOrEmpty(deploymentSettings.AccountCreateKey))
                sortedList2["CREATE_KEY"] = deploymentSettings.AccountCreateKey;

            // Fixed client defaults follow: quick RNG, Tahoma 11 and the Windows Swing look and
            // feel. The CRL, password-confirmation and backup-on-shutdown flags come from the
            // settings.
            sortedList2["CONNECTION"] = deploymentSettings.UseDialup ? "dialup" : "lan";
            sortedList2["RNG"] = "quick";
            sortedList2["CRL_CHECK"] = BoolToTrueFalse(deploymentSettings.CRLCheckingEnabled);
            sortedList2["CONFIRMPASSWORD"] = BoolToTrueFalse(deploymentSettings.ConfirmPassword);
            sortedList2["font.face"] = "Tahoma";
            sortedList2["font.size"] = "11";
            sortedList2["LOOK_AND_FEEL"] = "com.sun.java.swing.plaf.windows.WindowsLookAndFeel";
            sortedList2["BACKUPONSHUTDOWN"] = BoolToTrueFalse(deploymentSettings.BackupOnShutdownEnabled);
            sortedList2["BACKUPONSHUTDOWNPROMPT"] = BoolToTrueFalse(deploymentSettings.BackupOnShutdownPrompt);
            // CUSTOM_FIELDS is written only when the feature is on and at least one field exists;
            // the fields are joined with commas and quoted by Join where needed.
            if (deploymentSettings.CustomFieldsEnabled && deploymentSettings.CustomFields.Length != 0)
                sortedList2["CUSTOM_FIELDS"] = Join(deploymentSettings.CustomFields, ',');
            // Both proxy keys and BROWSER_PROXY are always written, blank or false by default, and
            // the switch below fills in only the one that applies.
            sortedList2["SOCKS"] = string.Empty;
            sortedList2["HTTP_PROXY"] = string.Empty;
            sortedList2["BROWSER_PROXY"] = "false";
            switch (deploymentSettings.ProxyType)
            {
                case ProxyType.None:
                    break;
                case ProxyType.Automatic:
                    sortedList2["BROWSER_PROXY"] = "true";
                    break;
                case ProxyType.HTTP:
                    sortedList2["HTTP_PROXY"] = deploymentSettings.ProxyHostPort;
                    break;
                case ProxyType.SOCKSv5:
                    sortedList2["SOCKS"] = deploymentSettings.ProxyHostPort;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (!string.IsNullOrEmpty(deploymentSettings.AccountNameDefault))
                sortedList2["DEFAULT_ACCOUNT"] = deploymentSettings.AccountNameDefault;
            FileUtils.StringToFile(NameValueListToString(sortedList2),
                Path.Combine(str, "defaults.properties"));
            // Written for every deployment; with null or no filters, the file is empty.
            FileUtils.StringToFile(ListToString(deploymentSettings.Filters),
                Path.Combine(str, "filters.properties"));
            // Merges "key=value" selections by key, joining values with ';' in input order, while
            // entries without '=' stay as they are and come first. For example, A=x, B=y, A=z and
            // C give C, A=x;z and B=y. EncodeProperty turns "[All Files]" into "[All\ Files]",
            // which is why the replace searches for the escaped form and swaps it for "*".
            if (deploymentSettings.InitialSelectionEnabled)
            {
                var initialSelection = deploymentSettings.InitialSelection;
                var sortedList3 = new SortedList<string, string>(initialSelection.Length);
                var stringList = new List<string>(initialSelection.Length);
                foreach (var input in initialSelection)
                {
                    // Only the first '=' splits the entry, so a value may itself contain '='.
                    var length = input.IndexOf('=');
                    if (length < 0)
                    {
                        stringList.Add(input);
                    }
                    else
                    {
                        var key = input.Substring(0, length);
                        var str7 = input.Substring(length + 1);
                        var indexOfKey = sortedList3.IndexOfKey(key);
                        if (indexOfKey < 0)
                            sortedList3.Add(key, str7);
                        else
                            sortedList3[key] = sortedList3.Values[indexOfKey] + ";" + str7;
                    }
                }
                foreach (var keyValuePair in sortedList3)
                    stringList.Add(keyValuePair.Key + "=" + keyValuePair.Value);
                FileUtils.StringToFile(
                    ListToString(stringList).Replace("[All\\ Files]", "*"),
                    Path.Combine(str, "filters.txt"));
            }
            // The same list is reused for a5backup.properties. Clearing it keeps the system2
            // entries out of that file.
            sortedList1.Clear();
            // a5backup gets a connection.proxy URL only for non-ESE HTTP or SOCKS proxies; None
            // and Automatic add nothing here.
            if (!deploymentSettings.IsESE)
                switch (deploymentSettings.ProxyType)
                {
                    case ProxyType.HTTP:
                        sortedList1["connection.proxy"] = "http://" + deploymentSettings.ProxyHostPort;
                        break;
                    case ProxyType.SOCKSv5:
                        sortedList1["connection.proxy"] = "socks://" + deploymentSettings.ProxyHostPort;
                        break;
                }
            if (deploymentSettings.IsESE && deploymentSettings.RemoteAccess)
                sortedList1["remote.tunnel.enabled"] = "true";
            // Always written, so the client sees scheduling explicitly turned on or off.
            sortedList1["scheduler.active"] = BoolToOnOff(deploymentSettings.AutoBackupEnabled);
            // The time is written as hours, "h" and minutes in 24-hour form, so 14:05 becomes
            // "14h05".
            if (deploymentSettings.AutoBackupEnabled)
                sortedList1["scheduler.time"] = deploymentSettings.AutoBackupTime.ToString("HH") +
                                                "h" +
                                                deploymentSettings.AutoBackupTime.ToString("mm");
            // Only the first two characters of the deployment locale are kept, so "de-DE" becomes
            // "de". Nothing is written when ClientLocale is anything other than SameAsMSI.
            if (!string.IsNullOrEmpty(deploymentSettings.Locale) &&
                deploymentSettings.ClientLocale == ClientLocale.SameAsMSI)
                sortedList1["locale.lang.code"] =
                    deploymentSettings.Locale.Substring(0, 2).ToLowerInvariant();
            if (deploymentSettings.IsDL)
            {
                sortedList1["scheduler.displaywarning"] =
                    BoolToOnOff(deploymentSettings.SkippedBackupsWarning !=
                                SkippedBackupsWarning.DontWarn);
                // Prompting for skipped backups uses a 0-day threshold for immediate warnings and
                // 4 days otherwise. The value is written even when warnings are off.
                sortedList1["scheduler.dayswarning"] =
                    deploymentSettings.SkippedBackupsWarning ==
                    SkippedBackupsWarning.WarnImmediately
                        ? "0"
                        : "4";
            }
            if (deploymentSettings.IsBackupOperator)
                sortedList1["backup.enable.backupapi"] = "true";
            if (deploymentSettings.InitialSelectionEnabled)
                sortedList1["backup.filters.force_initial"] = "true";
            // These settings apply to non-DL editions. LZ4 selects compression level 1 and
            // otherwise level 2, and the disk-usage setting is always written as true or false.
            if (!deploymentSettings.IsDL)
            {
                if (deploymentSettings.CompressionLz4)
                    sortedList1["backup.compression.level"] = "1";
                else
                    sortedList1["backup.compression.level"] = "2";
                if (deploymentSettings.DeltaPatch)
                    sortedList1["patch.enable.delta.blocking"] = "true";
                if (deploymentSettings.StreamingBackup)
                    sortedList1["backup.minimize.diskusage"] = "true";
                else
                    sortedList1["backup.minimize.diskusage"] = "false";
            }
            // Custom settings are applied after the built-in ones so they override them. Iterating
            // backwards means the earliest line wins when a key repeats.
            for (var index = deploymentSettings.CustomClientSettingsList.Count - 1;
                 index >= 0;
                 --index)
            {
                // Lines whose parsed key is empty are skipped, leaving the built-in value in
                // place.
                var keyValuePair = Deployment.NameValueFromLine(
                    deploymentSettings.CustomClientSettingsList[index]);
                if (!string.IsNullOrEmpty(keyValuePair.Key))
                    sortedList1[keyValuePair.Key] = keyValuePair.Value;
            }
            FileUtils.StringToFile(NameValueListToString(sortedList1),
                Path.Combine(str, "a5backup.properties"));
            SetProgressMessage("Copying extra files...");
            // A listed file is copied flat into Input under its own name. A listed folder has its
            // contents, not the folder itself, copied into Input. A path that exists as neither is
            // ignored.
            foreach (var extraFile in deploymentSettings.ExtraFiles)
                if (File.Exists(extraFile))
                    File.Copy(extraFile, Path.Combine(str, Path.GetFileName(extraFile)), true);
                else if (Directory.Exists(extraFile))
                    CopyFilesAndFolders(extraFile, str);
            // Only ESE deployments with FSB enabled get this small JSON switch file.
            if (deploymentSettings.IsESE && deploymentSettings.FSB)
                FileUtils.StringToFile("{\"enabled\":true}", Path.Combine(str, "FsrModel.json"));
            // Walking backwards lets RemoveAt drop keyless lines without skipping items. "exclude"
            // entries delete a folder or a file pattern from the Input folder.
            for (var index = deploymentSettings.PropertyOverridesList.Count - 1;
                 index >= 0;
                 --index)
            {
                var keyValuePair = Deployment.NameValueFromLine(deploymentSettings.PropertyOverridesList[index]);
                if (string.IsNullOrEmpty(keyValuePair.Key))
                {
                    deploymentSettings.PropertyOverridesList.RemoveAt(index);
                }
                else if (keyValuePair.Key.ToLower() == "exclude")
                {
                    // A value with a path such as "sub\*.log" is split by DeleteFiles into a
                    // folder and a pattern.
                    var path = Path.Combine(str, keyValuePair.Value);
                    // A value naming a folder removes that whole folder tree. Anything else is
                    // treated as a file pattern, so for example "*.log" deletes matching files
                    // directly in Input.
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else
                        DeleteFiles(str, keyValuePair.Value);
                }
            }
        }

        /// <summary>
        /// Recursively copies the contents of sourceFolder into targetFolder, creating folders as
        /// needed and overwriting files with the same names.
        /// </summary>
        private static void CopyFilesAndFolders(string sourceFolder, string targetFolder)
        {
            Directory.CreateDirectory(targetFolder);
            foreach (var file in GetFilesInFolder(sourceFolder, "*"))
                File.Copy(Path.Combine(sourceFolder, file), Path.Combine(targetFolder, file),
                    true);
            foreach (var folderPath in GetFoldersInFolder(sourceFolder, "*"))
                CopyFilesAndFolders(Path.Combine(sourceFolder, folderPath),
                    Path.Combine(targetFolder, folderPath));
        }

        private static void MoveFilesAndFolders(string sourceFolder, string targetFolder)
        {
            if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);
            foreach (var file in GetFilesInFolder(sourceFolder, "*"))
                File.Move(Path.Combine(sourceFolder, file), Path.Combine(targetFolder, file));
            foreach (var folderPath in GetFoldersInFolder(sourceFolder, "*"))
                MoveFilesAndFolders(Path.Combine(sourceFolder, folderPath),
                    Path.Combine(targetFolder, folderPath));
        }

        /// <summary>
        /// Copies the input folder into the staged tree but skips top-level files whose names start
        /// with "jre" or "ClientUpdate_" in any letter case, such as a ClientUpdate_*.zip lying
        /// next to the program. Subfolders are copied in full by CopyFilesAndFolders without this
        /// filter.
        /// </summary>
        private static void CopyNonClientFiles(string sourceFolder, string targetFolder)
        {
            Directory.CreateDirectory(targetFolder);
            foreach (var file in GetFilesInFolder(sourceFolder, "*"))
                if (!file.StartsWith("jre", StringComparison.OrdinalIgnoreCase) &&
                    !file.StartsWith("ClientUpdate_", StringComparison.OrdinalIgnoreCase))
                    File.Copy(Path.Combine(sourceFolder, file), Path.Combine(targetFolder, file),
                        true);
            foreach (var folderPath in GetFoldersInFolder(sourceFolder, "*"))
                CopyFilesAndFolders(Path.Combine(sourceFolder, folderPath),
                    Path.Combine(targetFolder, folderPath));
        }

        /// <summary>
        /// Deletes files matching searchPattern below parentFolder. A pattern with a folder part is
        /// split first, so "logs\*.tmp" deletes the *.tmp files in parentFolder\logs only. A
        /// missing folder deletes nothing.
        /// </summary>
        private static void DeleteFiles(string parentFolder, string searchPattern)
        {
            var directoryName = Path.GetDirectoryName(searchPattern);
            if (!string.IsNullOrEmpty(directoryName))
            {
                parentFolder = Path.Combine(parentFolder, directoryName);
                searchPattern = Path.GetFileName(searchPattern);
            }
            foreach (var file in GetFilesInFolder(parentFolder, searchPattern))
                File.Delete(Path.Combine(parentFolder, file));
        }

        /// <summary>
        /// Splits a Deploy instruction such as EnumFiles(Source=.\Input, Exclude=a|b) into the
        /// command EnumFiles and the parameters Source=.\Input and Exclude=a|b. Text without '(' is
        /// the whole command, and null or empty input gives an empty command. The command is not
        /// trimmed before '(', so a space there makes it match no case in ProcessCommand.
        /// </summary>
        private static void ParseCommand(string input, out string command,
            IDictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(input))
            {
                command = string.Empty;
            }
            else
            {
                input = input.Trim();
                var num = input.IndexOf('(');
                if (num < 0)
                {
                    command = input;
                }
                else
                {
                    command = input.Substring(0, num);
                    // Everything after the first '(' is the argument list, with trailing ')'
                    // removed. Arguments are CSV items of the form key=value, and a key with no
                    // '=' maps to an empty string.
                    input = input.Remove(0, num + 1).TrimEnd(new char[1]
                    {
                        ')'
                    });
                    // TrimEnd removes every trailing ')', so a last value that itself ends in ')'
                    // loses that character too.
                    foreach (var str in CSVtoList<string>(input))
                    {
                        var strArray = str.Trim().Split('=');
                        // An item with two or more '=' characters also ends up whole as a key with
                        // an empty value.
                        if (strArray.Length == 2)
                        {
                            // A duplicate key throws from Add.
                            parameters.Add(strArray[0].Trim(), strArray[1].Trim());
                        }
                        else
                        {
                            parameters.Add(str, string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Escapes the five XML special characters for text written with WriteRaw. Ampersands are
        /// replaced first so the entities added afterwards are not encoded again, and null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string EncodeEntities(string input)
        {
            var str = input;
            if (!string.IsNullOrEmpty(str))
            {
                str = str.Replace("&", "&amp;");
                str = str.Replace("<", "&lt;");
                str = str.Replace(">", "&gt;");
                str = str.Replace("\"", "&quot;");
                str = str.Replace("'", "&apos;");
            }
            return str;
        }

        /// <summary>
        /// Writes the WiX markup for one Deploy command at the writer's current position: file
        /// elements, nested directory and component elements, component references or properties.
        /// Exclude is removed before the work, so exclusions apply to the folder named in the
        /// command and not to its subfolders. An unrecognised command writes nothing.
        /// </summary>
        private static void ProcessCommand(string workingFolder, string command,
            SortedList<string, string> parameters, XmlWriter xmlWriter, Deployment deployment)
        {
            // Names are separated by '|' and matched against the entries of this folder, ignoring
            // letter case.
            var strArray = parameters.ContainsKey("Exclude") ? parameters["Exclude"].Split('|') : null;
            if (strArray != null)
                parameters.Remove("Exclude");
            var prefix = "id";
            // Ids come from string.GetHashCode, which is not guaranteed stable across runtimes or
            // processes. Two paths or names with equal hashes would produce duplicate WiX ids.
            var parentName = workingFolder.GetHashCode();
            // Every element id starts with "id" followed by the hash of the current folder path in
            // uppercase hex; files then add their own name's hash, also in uppercase hex.
            var str1 = prefix + parentName.ToString("X");
            switch (command)
            {
                case "EnumFiles":
                    var filesInFolder = GetFilesInFolder(workingFolder, "*");
                    RemoveExclusions(strArray, filesInFolder);
                    foreach (var file in filesInFolder)
                    {
                        // Executables, libraries and drivers get the highest possible
                        // DefaultVersion, and other files get no version attribute.
                        var lower = Path.GetExtension(file).ToLowerInvariant();
                        var str2 = lower == ".exe" || lower == ".dll" || lower == ".sys"
                            ? "DefaultVersion=\"65535.65535.65535.65535\" "
                            : string.Empty;
                        xmlWriter.WriteRaw(
                            $"<File Id=\"{str1}{file.GetHashCode():X}\" Name=\"{EncodeEntities(file)}\" Source=\"{EncodeEntities(Path.Combine(workingFolder, file))}\" {str2}/>");
                    }
                    break;
                case "EnumDirs":
                    var foldersInFolder = GetFoldersInFolder(workingFolder, "*");
                    // A folder named exactly "CVS" is always left out, before the caller's
                    // exclusions apply.
                    foldersInFolder.Remove("CVS");
                    RemoveExclusions(strArray, foldersInFolder);
                    // Components are marked 64-bit unless the deployment targets x86.
                    var str3 = deployment.OSPlatform != Platform.x86 ? "yes" : "no";
                    foreach (var folderPath in foldersInFolder)
                    {
                        parentName = folderPath.GetHashCode();
                        // Directory and Component ids use lowercase hex here. EnumComponentRefs
                        // also formats the folder name in lowercase, so the two must stay in step.
                        var s = parentName.ToString("x");
                        xmlWriter.WriteRaw(
                            $"<Directory Id=\"{str1}{s}\" Name=\"{EncodeEntities(folderPath)}\">");
                        // Each folder gets one component that holds its own files and gets a new
                        // GUID on every build. The Component id equals the Directory id, and
                        // subfolders are nested after the component closes.
                        xmlWriter.WriteRaw(
                            $"<Component Id=\"{str1}{s}\" Guid=\"{Guid.NewGuid().ToString().ToUpperInvariant()}\" Win64=\"{str3}\">");
                        ProcessCommand(Path.Combine(workingFolder, folderPath), "EnumFiles",
                            parameters, xmlWriter, deployment);
                        xmlWriter.WriteRaw("</Component>");
                        ProcessCommand(Path.Combine(workingFolder, folderPath), "EnumDirs",
                            parameters, xmlWriter, deployment);
                        xmlWriter.WriteRaw("</Directory>");
                    }
                    break;
                case "EnumFilesAndDirs":
                    // Each nested call removes Exclude again, so it is put back before both the
                    // file pass and the folder pass.
                    if (strArray != null)
                        parameters["Exclude"] = string.Join("|", strArray);
                    ProcessCommand(workingFolder, "EnumFiles", parameters, xmlWriter, deployment);
                    if (strArray != null)
                        parameters["Exclude"] = string.Join("|", strArray);
                    ProcessCommand(workingFolder, "EnumDirs", parameters, xmlWriter, deployment);
                    break;
                case "EnumComponentRefs":
                    if (parameters.ContainsKey("IncludeRoot"))
                    {
                        var fileName = Path.GetFileName(workingFolder);
                        prefix = "id";
                        // The parent folder's hash, in uppercase, followed by the folder name's
                        // hash must rebuild the same Component id that EnumDirs wrote for this
                        // folder.
                        parentName = Path.GetDirectoryName(workingFolder).GetHashCode();
                        str1 = prefix + parentName.ToString("X");
                        xmlWriter.WriteRaw(
                            $"<ComponentRef Id=\"{str1}{fileName.GetHashCode():x}\" />");
                    }
                    var foldersInFolder1 = GetFoldersInFolder(workingFolder, "*");
                    foldersInFolder1.Remove("CVS");
                    RemoveExclusions(strArray, foldersInFolder1);
                    // Only the top-level call honours the caller's IncludeRoot. Every nested
                    // folder always emits its own ComponentRef.
                    parameters["IncludeRoot"] = "true";
                    foreach (var folderPath in foldersInFolder1)
                        ProcessCommand(Path.Combine(workingFolder, folderPath), "EnumComponentRefs",
                            parameters, xmlWriter, deployment);
                    break;
                // Emits a Property element for each remaining parameter after folding in the
                // default account name and the property overrides; Source, if given, is emitted
                // too. For example, an account default of %USERNAME% becomes [%USERNAME], the MSI
                // form that reads an environment variable at install time.
                case "EnumProperties":
                    var accountNameDefault = deployment.AccountNameDefault;
                    if (!string.IsNullOrEmpty(accountNameDefault))
                        parameters["ACCOUNTNAME"] =
                            Regex.Replace(accountNameDefault, "\\%(.+?)\\%", "[%$1]");

                    string str;
                    if (!parameters.TryGetValue("FILES_TO_PRESERVE", out str))
                        str = string.Empty;
                    else
                        str = str.ToLower();
                    // "exclude" overrides were already applied to the files in
                    // ApplyDeploymentSettings. "preserve" appends a name to the preserve list, and
                    // any other key sets or replaces a property of the same name.
                    foreach (var propertyOverride in deployment.PropertyOverrides)
                        if (!string.IsNullOrEmpty(propertyOverride.Key))
                            switch (propertyOverride.Key.ToLower())
                            {
                                case "exclude":
                                    break;
                                case "overwrite":
                                    // An overwrite value is removed from the preserve list by a
                                    // case-insensitive substring replace, so it can also cut into
                                    // longer names that contain it.
                                    str = str.Replace(propertyOverride.Value.ToLower(), null);
                                    break;
                                case "preserve":
                                    str = str + " " + propertyOverride.Value;
                                    break;
                                default:
                                    parameters[propertyOverride.Key] = propertyOverride.Value;
                                    break;
                            }
                    // An empty preserve list removes the parameter, so no empty FILES_TO_PRESERVE
                    // property is written.
                    str = str.Trim();
                    if (!string.IsNullOrEmpty(str))
                    {
                        parameters["FILES_TO_PRESERVE"] = str;
                    }
                    else
                    {
                        parameters.Remove("FILES_TO_PRESERVE");
                    }

                    // The parameters are a SortedList, so properties come out sorted by key.
                    foreach (var keyValuePair in parameters)
                        xmlWriter.WriteRaw(
                            $"<Property Id=\"{EncodeEntities(keyValuePair.Key)}\" Value=\"{EncodeEntities(keyValuePair.Value)}\" />");
                    break;
            }
        }

        /// <summary>
        /// For each exclusion, removes the first entry equal to it, ignoring case. Names that are
        /// not found are ignored, and null exclusions leave the entries untouched.
        /// </summary>
        private static void RemoveExclusions(IEnumerable<string> exclusions, List<string> entries)
        {
            if (exclusions == null)
                return;
            foreach (var str in exclusions)
            {
                var exclusion = str;
                var index = entries.FindIndex(entry =>
                    string.Compare(exclusion, entry, StringComparison.OrdinalIgnoreCase) == 0);
                if (index >= 0)
                    entries.RemoveAt(index);
            }
        }

        /// <summary>
        /// Copies the WiX template to outputFile node by node with raw writes. It drops comments
        /// and whitespace and expands every Deploy processing instruction through ParseCommand and
        /// ProcessCommand. Relative ".\" paths in Source attributes and Deploy sources are made
        /// absolute against workingFolder. Both files live in workingFolder, and the output is what
        /// ExecuteWiX compiles.
        /// </summary>
        private void ProcessWiX(string workingFolder, string inputFile, string outputFile)
        {
            using (var reader = XmlReader.Create(Path.Combine(workingFolder, inputFile)))
            {
                using (var writer = XmlWriter.Create(Path.Combine(workingFolder, outputFile)))
                {
                    // The first Read positions the reader on the first node; every branch below
                    // advances it again, which keeps the loop moving.
                    reader.Read();
                    while (!reader.EOF)
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Comment:
                                reader.Read();
                                continue;
                            case XmlNodeType.Whitespace:
                                reader.Read();
                                continue;
                        }

                        // A <?Deploy ...?> processing instruction is replaced by generated WiX. A
                        // Source of ".\x" is resolved against the working folder.
                        if (reader.NodeType == XmlNodeType.ProcessingInstruction &&
                            reader.Name.Equals("Deploy", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string command;
                            SortedList<string, string> parameters = new SortedList<string, string>();
                            ParseCommand(reader.Value.Trim(), out command, parameters);
                            var path = parameters.ContainsKey("Source")
                                ? parameters["Source"]
                                : workingFolder;
                            // Only the ".\" prefix is resolved; any other Source value is used as
                            // given.
                            if (path.StartsWith(".\\"))
                                path = Path.Combine(workingFolder, path.Remove(0, 2));
                            ProcessCommand(path, command, parameters, writer, deploymentSettings);
                            reader.Read();
                            continue;
                        }

                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Names and values are re-encoded before the raw write, because
                                // the reader has already decoded entities in attribute values and
                                // text.
                                writer.WriteRaw($"<{EncodeEntities(reader.Name)}");
                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        var str = reader.Value;
                                        // Relative Source attributes are made absolute so candle
                                        // finds the files regardless of its working folder.
                                        if (reader.Name.StartsWith("Source") && str.StartsWith(".\\"))
                                            str = Path.Combine(workingFolder, str.Remove(0, 2));
                                        writer.WriteRaw(
                                            $" {EncodeEntities(reader.Name)}=\"{EncodeEntities(str)}\"");
                                    }
                                    reader.MoveToElement();
                                }
                                // Empty elements are closed as "<X/>". The reader reports no
                                // separate end element for them.
                                if (reader.IsEmptyElement)
                                    writer.WriteRaw("/");
                                writer.WriteRaw(">");
                                reader.Read();
                                break;
                            case XmlNodeType.Text:
                                // Text is re-encoded for the same reason, while CDATA below is
                                // copied without encoding.
                                writer.WriteRaw(EncodeEntities(reader.Value));
                                reader.Read();
                                break;
                            case XmlNodeType.CDATA:
                                writer.WriteRaw($"<![CDATA[{reader.Value}]]>");
                                reader.Read();
                                break;
                            case XmlNodeType.EndElement:
                                writer.WriteRaw($"</{EncodeEntities(reader.Name)}>");
                                reader.Read();
                                break;
                            default:
                                // Other node types are copied through, and WriteNode itself
                                // advances the reader.
                                writer.WriteNode(reader, true);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compiles the processed template into the MSI in three tool runs: candle preprocesses the
        /// locale file, candle compiles the template to a .wixobj, and light links it with the
        /// WixUI extension and both locale files. For example, locale en-US needs Deploy\en-US.wxl
        /// and WixUI_en-US.wxl in workingFolder. Each failing tool run throws with a message naming
        /// its stage.
        /// </summary>
        private static void ExecuteWiX(string workingFolder, string inputFile,
            string outputFile, string locale, IEnumerable<KeyValuePair<string, string>> wixVariables)
        {
            var str1 = locale + ".wxl";
            var workingFolder1 = Path.Combine(workingFolder, "Deploy");
            if (!File.Exists(Path.Combine(workingFolder1, str1)))
                throw new ArgumentException($"There is no localisation file {str1}", nameof(locale));
            var stringBuilder = new StringBuilder();
            // Each variable becomes a -dName=Value switch, and the same set is passed to both
            // candle runs and to light.
            foreach (var wixVariable in wixVariables)
                stringBuilder.AppendFormat("-d{0}={1} ", wixVariable.Key, wixVariable.Value);
            var str2 = stringBuilder.ToString();
            var path2 = Path.ChangeExtension(str1, ".bak");
            // The locale file is moved out of Deploy under a .bak name, and candle preprocesses it
            // back into <locale>.wxl in the working folder, which the light -loc argument then
            // picks up.
            File.Move(Path.Combine(workingFolder1, str1), Path.Combine(workingFolder, path2));
            var arguments1 = $"-nologo -v -ss {str2} -p{str1} {path2}";
            if (!ExecuteAndWait(workingFolder, "candle.exe", arguments1))
                throw new Exception("Pre-processing locale failed.");
            var path2_1 = Path.Combine(workingFolder, "Deploy", "brand-installer.properties");
            var path = Path.Combine(workingFolder, str1);
            var contents = File.ReadAllText(path);
            if (File.Exists(path2_1))
            {
                // Each properties line must have the form key=value. A line without '=' throws,
                // text after a second '=' is dropped, and a repeated key throws when the
                // dictionary is built. Every %key% in the preprocessed locale file is replaced by
                // its value, and the properties file is then deleted.
                foreach (var keyValuePair in File.ReadAllLines(path2_1)
                             .Select(line => line.Split('='))
                             .ToDictionary(pair => pair[0], pair => pair[1]))
                    contents = contents.Replace("%" + keyValuePair.Key + "%", keyValuePair.Value);
                File.WriteAllText(path, contents);
                File.Delete(path2_1);
            }
            const string pattern = "%\\w+%";
            // Any %word% left after branding means a placeholder had no value, so the build stops
            // before compiling.
            if (Regex.Match(contents, pattern).Success)
                throw new Exception("Could not complete branding in wxl file");
            // The object file takes the template's name, so InstallClientProcessed.wxs compiles to
            // InstallClientProcessed.wixobj.
            var str3 = Path.ChangeExtension(inputFile, ".wixobj");
            var arguments2 =
                $"-nologo -trace -v -ss {str2} -out \"{str3}\" \"{inputFile}\"";
            if (!ExecuteAndWait(workingFolder, "candle.exe", arguments2))
                throw new Exception("Compilation failed.");
            // -sval skips MSI validation and -spdb writes no .wixpdb. The branded <locale>.wxl
            // comes first, followed by the WixUI strings for the same locale.
            var arguments3 =
                $"-nologo -v -ss -sh -spdb -sval {str2} -ext WixUIExtension.dll -loc {locale}.wxl -loc WixUI_{locale}.wxl -out \"{outputFile}\" \"{str3}\"";
            if (!ExecuteAndWait(workingFolder, "light.exe", arguments3))
                throw new Exception("Linking failed.");
        }

        /// <summary>
        /// Returns plain file names, not paths, that match searchPattern; a missing folder gives an
        /// empty list instead of throwing.
        /// </summary>
        private static List<string> GetFilesInFolder(string folderPath, string searchPattern)
        {
            FileInfo[] files;
            if (Directory.Exists(folderPath))
                files = new DirectoryInfo(folderPath).GetFiles(searchPattern);
            else
                return new List<string>();
            var stringList = new List<string>(files.Length);
            foreach (var fileInfo in files)
                stringList.Add(fileInfo.Name);
            return stringList;
        }

        /// <summary>
        /// Returns plain subfolder names in the same way, with an empty list for a missing folder.
        /// </summary>
        private static List<string> GetFoldersInFolder(string folderPath, string searchPattern)
        {
            DirectoryInfo[] directories;
            if (Directory.Exists(folderPath))
                directories = new DirectoryInfo(folderPath).GetDirectories(searchPattern);
            else
                return new List<string>();
            var stringList = new List<string>(directories.Length);
            foreach (var directoryInfo in directories)
                stringList.Add(directoryInfo.Name);
            return stringList;
        }

        /// <summary>
        /// Builds an MSI for non-ESE editions. The JRE comes either from a zip in a Java&lt;n&gt;
        /// folder, whose updates/info.properties names the inner archive in JreArchiveName, or from
        /// a legacy .jre file copied directly. The staged template has to agree with that choice,
        /// as checked below. Returns true only when the output file exists at the end; any
        /// exception is reported through the progress message and yields false.
        /// </summary>
        public bool BuildGen1()
        {
            var flag = false;
            SetProgressMessage("Setting up build environment...");
            // The getter picks a name if none is set, and this call creates the folder.
            Directory.CreateDirectory(TempFolder);
            // The Deploy subfolder is filled from the extracted archives and is where the locale
            // files, an optional template and brand-installer.properties are looked for.
            var workingFolder = Path.Combine(TempFolder, "Deploy");
            var isLegacyJre = false;
            try
            {
                if (deploymentSettings.IncludeJRE)
                {
                    SetProgressMessage("Locating JRE...");
                    // A zip JRE from the highest Java<n> folder up to Java8 is preferred;
                    // otherwise the newest legacy Windows_32.jre or Windows_64.jre is used.
                    var jreInputFilePath = GetGen1JreInputFile(clientUpdatesFolder, deploymentSettings.OSPlatformX86);
                    if (jreInputFilePath == null || !File.Exists(jreInputFilePath))
                        throw new FileNotFoundException(Path.GetFileName(jreInputFilePath) + " not found.",
                            jreInputFilePath);
                    if (jreInputFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        SetProgressMessage("Extracting JRE from zip file...");
                        using (var zip = ZipFile.Read(jreInputFilePath))
                        {
                            string internalFileName;
                            using (var memoryStream = new MemoryStream())
                            {
                                (zip["updates/info.properties"]
                                 ?? throw new FileNotFoundException("No JRE update metadata found in " +
                                     Path.GetFileName(jreInputFilePath))).Extract(memoryStream);

                                // The JreArchiveName entry gives the name of the JRE archive
                                // stored under updates/ in the same zip.
                                var dict = memoryStream.ContentsAsString()
                                    .ToNameValueList();
                                if (dict.ContainsKey("JreArchiveName"))
                                    internalFileName = dict["JreArchiveName"];
                                else
                                    throw new FileNotFoundException(
                                        $"JreArchiveName was not found in the JRE update metadata (updates/info.properties) in {Path.GetFileName(jreInputFilePath)}");
                            }
                            var zipEntry = zip["updates/" + internalFileName];
                            if (zipEntry == null || zipEntry.IsDirectory)
                                throw new FileNotFoundException("No JRE file found in " +
                                                                Path.GetFileName(jreInputFilePath));
                            using (var crcCalculatorStream = zipEntry.OpenReader())
                            {
                                // The JRE is written under the legacy file name, Windows_32.jre or
                                // Windows_64.jre, so both sources leave it at the same path in the
                                // staged folder.
                                using (var fileWriter =
                                       new FileStream(
                                           Path.Combine(TempFolder, GetLegacyJreFileName(deploymentSettings.OSPlatformX86)),
                                           FileMode.Create))
                                {
                                    // The CRC is checked only after the full copy, so a mismatch
                                    // still leaves the written file in TempFolder.
                                    crcCalculatorStream.CopyTo(fileWriter, -1L, null);
                                }

                                if (crcCalculatorStream.Crc != zipEntry.Crc)
                                    throw new InvalidDataException("Invalid CRC in " + internalFileName);
                            }
                        }
                    }
                    else if (jreInputFilePath.EndsWith(".jre", StringComparison.OrdinalIgnoreCase))
                    {
                        // Marks the legacy source so the template check below can require the
                        // matching layout.
                        isLegacyJre = true;
                        File.Copy(jreInputFilePath,
                            Path.Combine(TempFolder, GetLegacyJreFileName(deploymentSettings.OSPlatformX86)));
                    }
                    else
                    {
                        throw new FileNotFoundException(
                            Path.GetFileName(jreInputFilePath) + " extention is not known.", jreInputFilePath);
                    }
                }
                SetProgressMessage("Extracting files...");
                // Input files are staged first so that the client zip, extracted next, overwrites
                // any file of the same name.
                CopyNonClientFiles(inputFolder, TempFolder);
                if (!ExtractClientFiles(GetLatestClientUpdatePath(), TempFolder))
                    throw new Win32Exception("Unable to extract files");
                if (deploymentSettings.DisplayLicence)
                {
                    // The licence is staged as UI\License.rtf. The UI folder must already exist in
                    // the staged files, or File.Copy throws and the build fails.
                    var sourceFileName = Path.Combine(clientUpdatesFolder, "Licence.rtf");
                    if (File.Exists(sourceFileName))
                        File.Copy(sourceFileName,
                            Path.Combine(Path.Combine(TempFolder, "UI"), "License.rtf"), true);
                }
                SetProgressMessage("Applying settings...");
                var sortedList = new SortedList<string, string>();
                // Runs after extraction because it renames the staged updates folder to Input and
                // needs clientVersion, which GetLatestClientUpdatePath has set.
                ApplyDeploymentSettings(TempFolder, sortedList);
                SetProgressMessage("Generating install script...");
                if (!string.IsNullOrEmpty(CustomWiXFile))
                    File.Copy(CustomWiXFile, Path.Combine(TempFolder, "InstallClient.wxs"), true);
                var str = Path.Combine(workingFolder, "InstallClient.wxs");
                if (File.Exists(str))
                {
                    // A packaged template requires a zip JRE, and no packaged template requires a
                    // legacy .jre file. Any other pairing is rejected as a mismatched JRE and
                    // client.
                    if (isLegacyJre)
                        throw new ApplicationException(
                            "Incompatible JRE file found, please download the latest Client Updates.");
                    File.Copy(str, Path.Combine(TempFolder, "InstallClient.wxs"), true);
                }
                else
                {
                    if (!isLegacyJre)
                        throw new ApplicationException(
                            "Incompatible JRE file found, please download the latest Client Updates.");
                }
                // Expands the Deploy instructions into InstallClientProcessed.wxs, which
                // ExecuteWiX compiles.
                ProcessWiX(TempFolder, "InstallClient.wxs", "InstallClientProcessed.wxs");
                SetProgressMessage("Generating MSI. Please wait...");
                // Delete does nothing for a missing file, so the existence check afterwards
                // catches only a locked file that could not be removed. The final success flag
                // then reflects the new output alone.
                File.Delete(outputFileName);
                if (File.Exists(outputFileName))
                    throw new IOException("Unable to delete existing output file " + outputFileName);
                // The WiX variables gathered by ApplyDeploymentSettings go to every candle and
                // light run.
                ExecuteWiX(TempFolder, "InstallClientProcessed.wxs", outputFileName,
                    deploymentSettings.Locale, sortedList);
                flag = File.Exists(outputFileName);
            }
            catch (Exception ex)
            {
                // Only the message is reported. The exception is not rethrown, so callers see just
                // false.
                Console.WriteLine(ex.Message);
                SetProgressMessage(ex.Message);
            }
            finally
            {
                // The temp folder is removed only on success, so failed builds keep it for
                // inspection. Cleanup errors are swallowed so they cannot turn success into
                // failure.
                if (flag)
                {
                    try
                    {
                        SetProgressMessage("Deployment created successfully");
                        Directory.Delete(TempFolder, true);
                    }
                    catch
                    {
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Builds an MSI for ESE deployments. The client zip's file name supplies the brand
        /// compatibility number and the Java compatibility string, which select the brand zip in
        /// brand\&lt;brand&gt;\&lt;number&gt; and the JRE zip in java\&lt;javaCompatibility&gt;.
        /// Only zip JREs are accepted, brand files are extracted over the client files, and no
        /// template pairing check is made. Success and failure are reported as in BuildGen1.
        /// </summary>
        public bool BuildGen3()
        {
            var flag = false;
            SetProgressMessage("Setting up build environment...");
            Directory.CreateDirectory(TempFolder);
            var workingFolder = Path.Combine(TempFolder, "Deploy");
            try
            {
                // Resolves the client zip once and reuses it for the extraction below; this call
                // also sets clientVersion.
                var clientUpdateZip = GetLatestClientUpdatePath();
                var clientUpdate =
                    ClientUpdateFilenameParser.Parse(clientUpdateZip);
                // A Gen3 client zip name must carry both a positive brand compatibility number and
                // a Java compatibility string. Without either, the brand and JRE cannot be chosen.
                if (clientUpdate.brandCompatibility <= 0 || string.IsNullOrEmpty(clientUpdate.javaCompatibility))
                    throw new Exception("Could not determine dependencies");
                if (deploymentSettings.IncludeJRE)
                {
                    SetProgressMessage("Locating JRE...");

                    // Looks only in the java folder named by the compatibility string, with no
                    // legacy fallback.
                    var jreInputFilePath = GetGen3JreInputFile(clientUpdatesFolder, deploymentSettings.OSPlatformX86,
                        clientUpdate.javaCompatibility);
                    if (jreInputFilePath == null || !File.Exists(jreInputFilePath))
                        throw new FileNotFoundException(Path.GetFileName(jreInputFilePath) + " not found.",
                            jreInputFilePath);

                    if (jreInputFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        SetProgressMessage("Extracting JRE...");
                        using (var zip = ZipFile.Read(jreInputFilePath))
                        {
                            string internalFileName;
                            using (var memoryStream = new MemoryStream())
                            {
                                (zip["updates/info.properties"]
                                 ?? throw new FileNotFoundException($"No JRE update metadata found in {Path.GetFileName(jreInputFilePath)}"))
                                    .Extract(memoryStream);

                                var dict = memoryStream.ContentsAsString()
                                    .ToNameValueList();
                                if (dict.ContainsKey("JreArchiveName"))
                                    internalFileName = dict["JreArchiveName"];
                                else
                                    throw new FileNotFoundException(
                                        $"JreArchiveName was not found in the JRE update metadata (updates/info.properties) in {Path.GetFileName(jreInputFilePath)}");
                            }
                            var zipEntry = zip["updates/" + internalFileName];
                            if (zipEntry == null || zipEntry.IsDirectory)
                                throw new FileNotFoundException("No JRE file found in " +
                                                                Path.GetFileName(jreInputFilePath));
                            using (var crcCalculatorStream = zipEntry.OpenReader())
                            {
                                using (var fileWriter =
                                       new FileStream(
                                           Path.Combine(TempFolder, GetLegacyJreFileName(deploymentSettings.OSPlatformX86)),
                                           FileMode.Create))
                                {
                                    // Copies the decompressed entry in full. The CRC computed
                                    // while reading is compared after the writer is closed, so a
                                    // corrupt entry still leaves a partial file on disk before the
                                    // throw.
                                    crcCalculatorStream.CopyTo(fileWriter, -1L, null);
                                }

                                if (crcCalculatorStream.Crc != zipEntry.Crc)
                                    throw new InvalidDataException("Invalid CRC in " + internalFileName);
                            }
                        }
                    }
                    else
                    {
                        throw new FileNotFoundException(
                            Path.GetFileName(jreInputFilePath) + " extention is not known.", jreInputFilePath);
                    }
                }
                SetProgressMessage("Extracting client files...");
                CopyNonClientFiles(inputFolder, TempFolder);
                if (!ExtractClientFiles(clientUpdateZip, TempFolder))
                    throw new Win32Exception("Unable to extract files");
                SetProgressMessage("Extracting brand files...");
                // Runs after the client extraction so that brand files, including Deploy and the
                // icon, overwrite the client's.
                ExtractBrandFiles(TempFolder, clientUpdate.brandCompatibility);
                if (deploymentSettings.DisplayLicence)
                {
                    var sourceFileName = Path.Combine(clientUpdatesFolder, "Licence.rtf");
                    if (File.Exists(sourceFileName))
                        File.Copy(sourceFileName,
                            Path.Combine(Path.Combine(TempFolder, "UI"), "License.rtf"), true);
                }
                SetProgressMessage("Applying settings...");
                var sortedList = new SortedList<string, string>();
                ApplyDeploymentSettings(TempFolder, sortedList);
                SetProgressMessage("Generating install script...");
                if (!string.IsNullOrEmpty(CustomWiXFile))
                    File.Copy(CustomWiXFile, Path.Combine(TempFolder, "InstallClient.wxs"), true);
                // A template shipped inside the client package under "Deploy" overrides both the
                // input-folder template and any custom WiX file copied just above.
                var str = Path.Combine(workingFolder, "InstallClient.wxs");
                if (File.Exists(str))
                    File.Copy(str, Path.Combine(TempFolder, "InstallClient.wxs"), true);
                ProcessWiX(TempFolder, "InstallClient.wxs", "InstallClientProcessed.wxs");
                SetProgressMessage("Generating MSI. Please wait...");
                File.Delete(outputFileName);
                if (File.Exists(outputFileName))
                    throw new IOException("Unable to delete existing output file " + outputFileName);
                ExecuteWiX(TempFolder, "InstallClientProcessed.wxs", outputFileName,
                    deploymentSettings.Locale, sortedList);
                // Success means the output file exists after linking.
                flag = File.Exists(outputFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                SetProgressMessage(ex.Message);
            }
            finally
            {
                if (flag)
                {
                    try
                    {
                        SetProgressMessage("Deployment created successfully");
                        Directory.Delete(TempFolder, true);
                    }
                    catch
                    {
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Gives "Windows_32.jre" for x86 and "Windows_64.jre" otherwise. The same name is used
        /// both for the legacy search and for the staged JRE file.
        /// </summary>
        private static string GetLegacyJreFileName(bool osPlatformX86)
        {
            var bitness = osPlatformX86 ? "32" : "64";
            const string osName = "Windows";
            return $"{osName}_{bitness}.jre";
        }
        
        /// <summary>
        /// Returns the newest zip JRE if any exists, and otherwise the legacy file path from
        /// GetLatestLegacyJre. That legacy path is returned even when the search found nothing, so
        /// the caller's File.Exists check decides.
        /// </summary>
        private static string GetGen1JreInputFile(string updatesFolder, bool osPlatformX86)
        {
            var latestGen1ZipJre = GetLatestGen1ZipJre(updatesFolder, "Windows", osPlatformX86 ? "32" : "64");
            if (latestGen1ZipJre == null)
            {
                string jrePath;
                GetLatestLegacyJre(updatesFolder, GetLegacyJreFileName(osPlatformX86), out jrePath, out latestGen1ZipJre);
            }
            return latestGen1ZipJre;
        }

        /// <summary>
        /// Gen3 searches only updatesFolder\java\&lt;javaCompatibility&gt; for the newest matching
        /// zip.
        /// </summary>
        private static string GetGen3JreInputFile(string updatesFolder, bool osPlatformX86, string javaCompatibility) =>
            GetLatestGen3ZipJre(updatesFolder, "Windows", osPlatformX86 ? "32" : "64", javaCompatibility);

        private string GetLatestClientUpdatePath()
        {
            if (latestClientUpdatePath != null && File.Exists(latestClientUpdatePath))
            {
                // Expects a path such as "...\client\<protocol>\<version>\..." or
                // "...\Java<n>\<protocol>\<version>\...". The third segment from the marker
                // becomes clientVersion, and a path without that shape throws here.
                var firstOf = latestClientUpdatePath.Contains("Java") ? "Java" : "client";
                var strArray =
                    latestClientUpdatePath.Substring(latestClientUpdatePath.IndexOf(firstOf,
                        StringComparison.Ordinal)).Split(Path.DirectorySeparatorChar);
                clientVersion = new Version(strArray[2]);
                return latestClientUpdatePath;
            }

            latestClientUpdatePath = GetLatestClientUpdate(deploymentSettings.BrandId,
                deploymentSettings.OSAsString, deploymentSettings.EditionAsString);
            if (latestClientUpdatePath == null)
            {
                throw new FileNotFoundException(
                    $"Unable to find any client updates matching {deploymentSettings.BrandId},{deploymentSettings.OSAsString},{deploymentSettings.EditionAsString} in {clientUpdatesFolder}");
            }

            return latestClientUpdatePath;
        }

        /// <summary>
        /// Searches clientUpdatesFolder for the newest client zip. ESE looks in
        /// client\&lt;protocol&gt;\&lt;version&gt;\ for ClientUpdate_&lt;os&gt;_ESE*.zip, and other
        /// editions look in Java*\&lt;protocol&gt;\&lt;version&gt;\&lt;brand&gt;\ for
        /// ClientUpdate_&lt;os&gt;_&lt;edition&gt;*.zip. Protocol folders above the edition's
        /// protocol version are ignored, and a missing updates folder gives null.
        /// </summary>
        public string GetLatestClientUpdate(string brand, string os, string edition)
        {
            var protocolVersion = edition == "ESE"
                ? deploymentSettings.EseProtocolVersion
                : deploymentSettings.SeDlprotocolVersion;
            var updatePairList =
                new List<KeyValuePair<Version, string>>();
            var protocolFolders = new List<string>();
            if (!Directory.Exists(clientUpdatesFolder))
                return null;
            var searchPattern = edition == "ESE" ? "client" : "Java*";
            var brandSubfolder = edition == "ESE" ? string.Empty : brand;
            var productFolders = new List<string>(Directory.GetDirectories(clientUpdatesFolder, searchPattern));
            productFolders.Sort();
            productFolders.Reverse();
            foreach (var path in productFolders)
                foreach (var directory in Directory.GetDirectories(Path.Combine(clientUpdatesFolder, path)))
                    try
                    {
                        // Only protocol folders whose numeric name is at most the edition's
                        // protocol version qualify. Non-numeric folder names are skipped by the
                        // catch.
                        if (Convert.ToInt32(Path.GetFileName(directory)) <= protocolVersion)
                            protocolFolders.Add(Path.Combine(path, Path.GetFileName(directory)));
                    }
                    catch (Exception)
                    {
                    }
            foreach (var protocolFolder in protocolFolders)
                foreach (var directory in Directory.GetDirectories(Path.Combine(clientUpdatesFolder, protocolFolder)))
                    try
                    {
                        // The directory values are full paths because clientUpdatesFolder is
                        // rooted, so Path.Combine returns the second argument unchanged. The later
                        // Combine with clientUpdatesFolder therefore also resolves to that full
                        // path.
                        var versionFolder = Path.Combine(protocolFolder, directory);
                        // Version needs at least two parts, so a folder named "3.4" qualifies,
                        // while "3" or a non-numeric name is skipped by the catch.
                        updatePairList.Add(new KeyValuePair<Version, string>(
                            new Version(Path.GetFileName(directory)), versionFolder));
                    }
                    catch (Exception)
                    {
                    }
            // Newest version first. Duplicate versions from different protocol folders both stay
            // in the list, and their relative order is not defined.
            updatePairList.Sort(
                (x, y) => x.Key.CompareTo(y.Key));
            updatePairList.Reverse();
            foreach (var keyValuePair in updatePairList)
            {
                // For non-ESE editions the zip is searched in a brand subfolder under each
                // version, while for ESE brandSubfolder is empty and the version folder itself is searched.
                var zipPattern = $"ClientUpdate_{os}_{edition}*.zip";
                var upPath = Path.Combine(clientUpdatesFolder, keyValuePair.Value, brandSubfolder);
                if (Directory.Exists(upPath))
                {
                    var strArray = Directory.GetFiles(upPath, zipPattern);
                    // clientVersion is set for every candidate folder tried, not just the one
                    // returned. When nothing is found it is left at the last (oldest) version
                    // examined.
                    clientVersion = keyValuePair.Key;
                    if (strArray.Any<string>())
                        return strArray.First();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the brand zip with the highest version in
        /// clientUpdatesFolder\brand\&lt;brand&gt;\&lt;compatibility&gt; that matches
        /// BrandUpdate_&lt;edition&gt;_&lt;brand&gt;_*.zip. It returns null when that folder, a
        /// matching file or a parsable version is missing. The brand folder name must equal brand
        /// exactly, including letter case.
        /// </summary>
        public string GetLatestBrandUpdate(string brand, string edition, int compatibility)
        {
            var path = Path.Combine(clientUpdatesFolder, "brand");
            if (!Directory.Exists(path))
                return null;
            foreach (var directory1 in new List<string>(Directory.GetDirectories(path)))
            {
                if (Path.GetFileName(directory1) == brand)
                {
                    foreach (var directory2 in Directory.GetDirectories(Path.Combine(path, directory1)))
                    {
                        // The catch covers the whole folder, so a non-numeric folder name or an
                        // error while listing files just moves the search on to the next folder.
                        try
                        {
                            // Only a folder whose numeric name equals the compatibility number
                            // exactly is used. Older or newer brand folders are never considered.
                            if (Convert.ToInt32(Path.GetFileName(directory2)) == compatibility)
                            {
                                var searchPattern = $"BrandUpdate_{edition}_{brand}_*.zip";
                                var files = Directory.GetFiles(directory2, searchPattern);
                                var updatePairList =
                                    new List<KeyValuePair<Version, string>>();
                                foreach (var path2 in files)
                                {
                                    var strArray = Path.GetFileNameWithoutExtension(path2).Split('_');
                                    var index1 = 0;
                                    while (index1 < strArray.Length)
                                    {
                                        var str = strArray[index1];
                                        // Version tokens are underscore-separated parts starting
                                        // with "v" and containing a dot, so
                                        // "BrandUpdate_ESE_x_v2.1.3" yields 2.1.3. Tokens that
                                        // fail to parse are ignored.
                                        if (str.StartsWith("v") && str.Contains("."))
                                            try
                                            {
                                                var version = str.Substring(1);
                                                updatePairList.Add(
                                                    new KeyValuePair<Version, string>(new Version(version),
                                                        path2));
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        ++index1;
                                    }
                                }
                                // Highest version first. If one file has several v-tokens, each
                                // becomes its own candidate pointing at the same file.
                                if (updatePairList.Any())
                                {
                                    updatePairList.Sort(
                                        (x, y) => x.Key.CompareTo(y.Key));
                                    updatePairList.Reverse();
                                    var keyValuePair = updatePairList.First();
                                    return keyValuePair.Value;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Entry point for callers: it resolves the folders, validates the settings, creates one
        /// MsiBuilder and runs the build for the edition. It returns the build's success flag, and
        /// progress and error messages go to updateProgressMessage, which may be null.
        /// </summary>
        public static bool BuildDeployment(Deployment deploymentSettings, string clientUpdatesFolder,
            string outputFileName, string customWiXFile, UpdateProgressMessageDelegate updateProgressMessage, string clientToDeploy = null)
        {
            // Non-client input files are copied from the folder this assembly runs from, and the
            // same folder is the default for updates.
            var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(clientUpdatesFolder)) clientUpdatesFolder = directoryName;
            // Settings are validated before any files are touched. The argument's meaning is set
            // by Deployment.
            deploymentSettings.CheckValidity(true);
            // clientToDeploy defaults to null, which lets the search choose the newest client zip.
            var msiBuilder = new MsiBuilder(deploymentSettings, directoryName, clientUpdatesFolder, outputFileName, clientToDeploy) {
                UpdateProgressMessage = updateProgressMessage, CustomWiXFile = customWiXFile
            };
            // ESE uses the Gen3 build (brand and JRE picked by compatibility). All other editions
            // use the Gen1 build.
            return !deploymentSettings.IsESE ? msiBuilder.BuildGen1() : msiBuilder.BuildGen3();
        }

        /// <summary>
        /// Returns the JRE zip with the highest version in
        /// updateSearchPath\java\&lt;javaCompatibility&gt;, or null when that folder is missing or
        /// holds no match. The SortedList orders entries by Version, so LastOrDefault is the
        /// newest.
        /// </summary>
        public static string GetLatestGen3ZipJre(string updateSearchPath, string platform, string arch,
            string javaCompatibility)
        {
            var zipFilePattern = $"JRE_{platform}_x86_{arch}_v*.zip";

            var jreFolder = Path.Combine(updateSearchPath, "java", javaCompatibility);
            if (Directory.Exists(jreFolder))
            {
                var fileSystemEntries = Directory.GetFileSystemEntries(jreFolder, zipFilePattern);
                var sortedList = new SortedList<Version, string>();
                foreach (var entry in fileSystemEntries)
                {
                    // "JRE_Windows_x86_64_v*.zip" minus its trailing "*.zip" (5 chars) is the
                    // prefix before the version, so "JRE_Windows_x86_64_v1.8.0.zip" yields Version
                    // "1.8.0". A file whose suffix is not a valid Version, or two files with the
                    // same version, throw and stop the build.
                    var key = new Version(Path.GetFileNameWithoutExtension(entry).Substring(zipFilePattern.Length - 5));
                    sortedList.Add(key, entry);
                }
                return sortedList.Values.LastOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Searches the updateSearchPath\Java&lt;n&gt; folders for JRE zips that match the platform
        /// and bitness. updateSearchPath must exist, or Directory.GetDirectories throws. A folder
        /// named just "Java" is skipped because it has no number.
        /// </summary>
        public static string GetLatestGen1ZipJre(string updateSearchPath, string platform, string arch)
        {
            var str = $"JRE_{platform}_x86_{arch}_v*.zip";

            var directories = Directory.GetDirectories(updateSearchPath, "Java*");
            var sortedList = new SortedList<int, string>();
            foreach (var str1 in directories)
                if (Path.GetFileName(str1).Length > 4)
                {
                    var length = Directory.GetParent(str1).ToString().Length;
                    int num;
                    // The folder name starts 5 chars after the parent path (separator plus
                    // "Java"), so "Java8" parses as 8. Only folders numbered up to 8 are searched,
                    // and a duplicate number such as "java8" next to "Java8" throws on Add.
                    if (int.TryParse(str1.Substring(length + 5), out num) && num <= 8)
                        sortedList.Add(num, str1);
                }
            // Walks folders from the highest Java number down and returns the newest zip from the
            // first folder that has any.
            for (var index = sortedList.Values.Count - 1; index >= 0; --index)
            {
                var fileSystemEntries = Directory.GetFileSystemEntries(sortedList.Values[index], str);
                var sortedList2 = new SortedList<Version, string>();
                foreach (var fileSystemEntry in fileSystemEntries)
                {
                    // Same prefix-stripping as the Gen3 search: the pattern length minus the 5
                    // chars of "*.zip" is where the version starts. An unparsable or duplicate
                    // version throws here.
                    var key = new Version(Path.GetFileNameWithoutExtension(fileSystemEntry).Substring(str.Length - 5));
                    sortedList2.Add(key, fileSystemEntry);
                }
                var str2 = sortedList2.Values.LastOrDefault();
                if (str2 != null)
                    return str2;
            }
            return null;
        }

        /// <summary>
        /// Finds the highest-numbered Java&lt;n&gt; folder, from 5 upward, that holds jreFileName.
        /// Folder order does not matter, because a lower number can never replace a higher one
        /// already found. For example, Java6 and Java8 both holding Windows_64.jre give
        /// Java8\Windows_64.jre and true.
        /// </summary>
        public static bool GetLatestLegacyJre(string updatesFolder, string jreFileName, out string jrePath,
            out string jreFilePath)
        {
            var directories = Directory.GetDirectories(updatesFolder, "Java*");
            var str = "5";
            var flag = false;
            foreach (var path in directories)
                if (Path.GetFileName(path).StartsWith("java", StringComparison.OrdinalIgnoreCase))
                    try
                    {
                        // Substring(4) drops the "java" prefix. Only folders whose number is at
                        // least the best found so far, starting at 5, are considered, and a folder
                        // replaces the current best only if it actually holds the JRE file.
                        // Non-numeric suffixes are skipped by the catch.
                        if (Convert.ToInt32(Path.GetFileName(path).Substring(4)) >= Convert.ToInt32(str))
                        {
                            jreFilePath = Path.Combine(path, jreFileName);
                            if (File.Exists(jreFilePath))
                            {
                                str = Path.GetFileName(path).Substring(4);
                                flag = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
            // Both out values are rebuilt from the best number, so with no match they point at
            // Java5 even though the method returns false. Callers must check the return value or
            // the file's existence.
            jrePath = Path.Combine(updatesFolder, "Java" + str);
            jreFilePath = Path.Combine(jrePath, jreFileName);
            return flag;
        }
    }
}
