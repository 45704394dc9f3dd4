/*
 * Translates a storage server's settings between StorageServerInfo and the XML-RPC structs
 * exchanged with the server. A static table maps each plain key to one handler that works both
 * ways: given text it sets the field, given null it returns the field as text. MapToInfo walks the
 * incoming struct, and MapToXmlRpcStruct walks a key list chosen by the caller. The mirror account
 * list and the two speed-limit keys have no handler and are converted inline in both methods. The
 * table is filled once, in the static constructor, before either method can run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CookComputing.XmlRpc;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Converts between StorageServerInfo and XML-RPC structs, as AccountServerInfoMapper does for
    /// the account server. Text settings go through a table of per-key handlers; bools travel as
    /// "True"/"False". The mirror account list is an array of structs {Name, Password}, the speed
    /// limits an array of ints and the speed limit schedule an array of int arrays, one per day.
    /// </summary>
    public class StorageServerInfoMapper : ServerInfoMapper
    {
        /// <summary>
        /// Member names inside each mirror account struct, used both when reading MirrorList and
        /// when building it.
        /// </summary>
        private const string MirrorAccountName = "Name";
        private const string MirrorAccountPassword = "Password";

        /// <summary>
        /// Maps a key string to its ServerInfoMapping; the indexer returns null for a key not in
        /// the table, which is how both methods tell plain keys from the special ones.
        /// </summary>
        private static readonly Hashtable mappers = new Hashtable();

        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so no key of AddBaseMappers is added again.
        /// </summary>
        static StorageServerInfoMapper()
        {
            // Any exception in this constructor, such as a duplicate key, makes every later use of
            // the class throw TypeInitializationException.
            AddBaseMappers(mappers);
            mappers.Add(StorageServerKeys.MirrorIP, new ServerInfoMapping(OnMirrorIp));
            mappers.Add(StorageServerKeys.MirroringEnabled, new ServerInfoMapping(OnMirroringEnabled));
            mappers.Add(StorageServerKeys.MirrorName, new ServerInfoMapping(OnMirrorName));
            mappers.Add(StorageServerKeys.MirrorPassword, new ServerInfoMapping(OnMirrorPassword));
            mappers.Add(StorageServerKeys.MirrorSchedule, new ServerInfoMapping(OnMirrorSchedule));
            mappers.Add(StorageServerKeys.MirrorAllowAdminAccount, new ServerInfoMapping(OnMirrorAllowAdminAccount));
            mappers.Add(StorageServerKeys.MirrorAllowMirrorAccounts, new ServerInfoMapping(OnMirrorAllowMirrorAccounts));
            mappers.Add(StorageServerKeys.HsmEnabled, new ServerInfoMapping(OnHsmEnabled));
            mappers.Add(StorageServerKeys.HsmExportFormat, new ServerInfoMapping(OnHsmExportFormat));
            mappers.Add(StorageServerKeys.HsmExportFolder, new ServerInfoMapping(OnHsmExportFolder));
            mappers.Add(StorageServerKeys.HsmImportFolder, new ServerInfoMapping(OnHsmImportFolder));
            mappers.Add(StorageServerKeys.HsmTapeServer, new ServerInfoMapping(OnHsmTapeServer));
        }

        /// <summary>
        /// Applies every key in vars that has a handler, plus the mirror list and the speed limits.
        /// Other keys are ignored, and a key absent from vars leaves its field unchanged.
        /// </summary>
        public static void MapToInfo(XmlRpcStruct vars, StorageServerInfo info)
        {
            foreach (string key in vars.Keys)
            {
                // Plain keys are tried first; only keys without a handler fall through to the
                // special cases below.
                ServerInfoMapping mapping = (ServerInfoMapping) mappers[key];
                if (mapping != null)
                {
                    // The value of a plain key is expected to be a string.
                    string var = (string) vars[key];
                    // As in AccountServerInfoMapper, one bad value does not stop the other keys.
                    try
                    {
                        string value;
                        // A non-null var makes the handler store the value; the returned text is
                        // unused.
                        mapping(var, info, out value);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (key == StorageServerKeys.MirrorList)
                {
                    // Only an array value replaces the list.
                    object[] accounts = vars[key] as object[];
                    // A value of any other type leaves info.MirrorList as it was.
                    if (accounts != null)
                    {
                        List<ServerInfo> list = new List<ServerInfo>();
                        foreach (XmlRpcStruct account in accounts)
                        {
                            // Type is set to Persistent for every entry, whatever the server sent.
                            list.Add(new ServerInfo()
                            {
                                Type = NodeType.Persistent,
                                ServerName = (string) account[MirrorAccountName],
                                Password = (string) account[MirrorAccountPassword]
                            });
                        }
                        // The whole array is replaced, so an empty incoming array clears the list.
                        info.MirrorList = list.ToArray();
                    }
                }
                else if (key == StorageServerKeys.MirrorSpeedLimits)
                {
                    Array limits = vars[key] as Array;
                    // Non-array values are ignored, keeping the current limits.
                    if (limits != null)
                        info.MirrorSpeedLimits = ToIntArray(limits);
                }
                else if (key == StorageServerKeys.MirrorSpeedLimitSchedule)
                {
                    Array days = vars[key] as Array;
                    if (days != null)
                    {
                        // The result keeps one row per day, in the incoming order; a day that is
                        // not an array becomes an empty row, e.g. [[10,20],"x"] gives
                        // [[10,20],[]].
                        int[][] schedule = new int[days.Length][];
                        for (int i = 0; i < days.Length; i++)
                        {
                            Array day = days.GetValue(i) as Array;
                            schedule[i] = day != null ? ToIntArray(day) : new int[0];
                        }
                        info.MirrorSpeedLimitSchedule = schedule;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one entry per key in keys, in that order. XmlRpcStruct.Add throws on a repeated
        /// key, so keys must be distinct. A mirror account's password is sent only when the entry
        /// was added or edited (Modified).
        /// </summary>
        public static XmlRpcStruct MapToXmlRpcStruct(StorageServerInfo info, string[] keys)
        {
            XmlRpcStruct par = new XmlRpcStruct();
            foreach (string key in keys)
            {
                // val stays null for a key with neither a handler nor a special case, and that key
                // is still added.
                object val = null;
                ServerInfoMapping mapping = mappers[key] as ServerInfoMapping;
                if (mapping != null)
                {
                    string text;
                    // Passing null asks the handler to read: it leaves info unchanged and returns
                    // the field as text, bools as "True" or "False".
                    mapping(null, info, out text);
                    val = text;
                }
                else if (key == StorageServerKeys.MirrorList)
                {
                    List<object> accounts = new List<object>();
                    // Accounts are sent in MirrorList order, each as its own struct.
                    foreach (ServerInfo account in info.MirrorList)
                    {
                        XmlRpcStruct entry = new XmlRpcStruct();
                        entry.Add(MirrorAccountName, account.ServerName);
                        if (account.Modified)
                            entry.Add(MirrorAccountPassword, account.Password);
                        accounts.Add(entry);
                    }
                    // Sent as an object[] of structs, the same shape MapToInfo reads back.
                    val = accounts.ToArray();
                }
                else if (key == StorageServerKeys.MirrorSpeedLimits)
                {
                    // The arrays go into the struct by reference, not copied.
                    val = info.MirrorSpeedLimits;
                }
                else if (key == StorageServerKeys.MirrorSpeedLimitSchedule)
                {
                    val = info.MirrorSpeedLimitSchedule;
                }
                par.Add(key, val);
            }
            return par;
        }

        private static int[] ToIntArray(Array values)
        {
            // Each element is converted with Convert.ToInt32 under the invariant culture, so
            // "1500" becomes 1500 whatever the locale, a double is rounded to the nearest int with
            // halves going to even (2.5 gives 2), and a non-numeric string throws FormatException.
            int[] result = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = Convert.ToInt32(values.GetValue(i), CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// The handlers below share one shape: nothing happens unless info is a StorageServerInfo,
        /// a non-null var is stored into the field with value left null, and a null var copies the
        /// field out into value.
        /// </summary>
        private static void OnMirrorIp(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorIp = var;
            else value = server.MirrorIp;
        }

        private static void OnMirroringEnabled(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            // Bool handlers parse through Utils.TrueOrFalse and write with bool.ToString, which
            // gives "True" or "False".
            if (var != null)
                server.MirroringEnabled = Utils.TrueOrFalse(var);
            else value = server.MirroringEnabled.ToString();
        }

        private static void OnMirrorName(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorName = var;
            else value = server.MirrorName;
        }

        /// <summary>
        /// Unlike mirror account passwords, this one is sent whenever its key is requested.
        /// </summary>
        private static void OnMirrorPassword(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorPassword = var;
            else value = server.MirrorPassword;
        }

        /// <summary>
        /// MirrorSchedule is carried as a string that this class does not parse.
        /// </summary>
        private static void OnMirrorSchedule(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorSchedule = var;
            else value = server.MirrorSchedule;
        }

        private static void OnMirrorAllowAdminAccount(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorAllowAdminAccount = Utils.TrueOrFalse(var);
            else value = server.MirrorAllowAdminAccount.ToString();
        }

        private static void OnMirrorAllowMirrorAccounts(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.MirrorAllowMirrorAccounts = Utils.TrueOrFalse(var);
            else value = server.MirrorAllowMirrorAccounts.ToString();
        }

        private static void OnHsmEnabled(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.HsmEnabled = Utils.TrueOrFalse(var);
            else value = server.HsmEnabled.ToString();
        }

        /// <summary>
        /// The export format and folders pass through as text without validation.
        /// </summary>
        private static void OnHsmExportFormat(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.HsmExportFormat = var;
            else value = server.HsmExportFormat;
        }

        private static void OnHsmExportFolder(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.HsmExportFolder = var;
            else value = server.HsmExportFolder;
        }

        private static void OnHsmImportFolder(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.HsmImportFolder = var;
            else value = server.HsmImportFolder;
        }

        /// <summary>
        /// The tape server name is likewise copied as it is in both directions.
        /// </summary>
        private static void OnHsmTapeServer(string var, ServerInfo info, out string value)
        {
            value = null;
            StorageServerInfo server = info as StorageServerInfo;
            if (server == null) return;
            if (var != null)
                server.HsmTapeServer = var;
            else value = server.HsmTapeServer;
        }
    }
}
