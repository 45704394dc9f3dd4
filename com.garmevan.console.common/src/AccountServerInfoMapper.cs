/*
 * Translates account-server settings between XML-RPC structs and AccountServerInfo objects. A
 * static table maps each setting key to a handler, and every handler has one signature: given a
 * non-null string it parses the string and writes it into the info object, and given null it reads
 * the current value back as a string. MapToInfo walks an incoming struct and applies each handler,
 * with separate code for the Servers and Regions arrays. MapToXmlRpcStruct walks a requested key
 * list and calls the handlers in read mode to build an outgoing struct. The table is filled once,
 * in the static constructor, before either method can run.
 */
using System;
using System.Collections;
using CookComputing.XmlRpc;

namespace com.garmevan.console.common
{
    /// <summary>
    /// The keys shared with other server kinds come from AddBaseMappers; only the account-specific
    /// keys are registered in this class.
    /// </summary>
    public class AccountServerInfoMapper : ServerInfoMapper
    {
        /// <summary>
        /// Key-to-handler table used by both mapping methods. Its indexer returns null for an
        /// absent key, and both methods rely on that to skip or null-fill unknown keys. Only the
        /// static constructor writes to it.
        /// </summary>
        private static readonly Hashtable mappers = new Hashtable();

        static AccountServerInfoMapper()
        {
            // Base keys go in first. Hashtable.Add throws on a duplicate key, so a key added below
            // must not repeat one that AddBaseMappers registers, or type initialization fails.
            AddBaseMappers(mappers);
            mappers.Add(AccountServerKeys.DbBackupServer, new ServerInfoMapping(OnDbBackupServer));
            mappers.Add(AccountServerKeys.Activation, new ServerInfoMapping(OnActivation));
            mappers.Add(AccountServerKeys.AdvertURL, new ServerInfoMapping(OnAdvertUrl));
            mappers.Add(AccountServerKeys.AutoUpdateBackupClient, new ServerInfoMapping(OnAutoUpdateBackupClient));
            mappers.Add(AccountServerKeys.CurClientVersion, new ServerInfoMapping(OnCurClientVersion));
            mappers.Add(AccountServerKeys.GroupMessage, new ServerInfoMapping(OnGroupMessage));
            mappers.Add(AccountServerKeys.MasterAdminName, new ServerInfoMapping(OnMasterAdminName));
            mappers.Add(AccountServerKeys.Slave, new ServerInfoMapping(OnSlave));
            mappers.Add(AccountServerKeys.SlaveNS, new ServerInfoMapping(OnSlaveNs));
            mappers.Add(AccountServerKeys.UniqueNames, new ServerInfoMapping(OnUniqueNames));
            mappers.Add(AccountServerKeys.UpdateFile, new ServerInfoMapping(OnUpdateFile));
            mappers.Add(AccountServerKeys.UpdateSearchPath, new ServerInfoMapping(OnUpdateSearchPath));
            mappers.Add(AccountServerKeys.UpdateURL, new ServerInfoMapping(OnUpdateUrl));
            mappers.Add(AccountServerKeys.UseCRL, new ServerInfoMapping(OnUseCrl));
            mappers.Add(AccountServerKeys.UpdateCRLFromLS, new ServerInfoMapping(OnUpdateCRLFromLS));
            mappers.Add(AccountServerKeys.ActivationKey, new ServerInfoMapping(OnActivationKey));
            mappers.Add(AccountServerKeys.NotifyFromAddress, new ServerInfoMapping(OnNotifyFromAddress));
            mappers.Add(AccountServerKeys.NotifyToAddress, new ServerInfoMapping(OnNotifyToAddress));
            mappers.Add(AccountServerKeys.GetLatestClientUpdatesFromLS, new ServerInfoMapping(OnGetLatestClientUpdatesFromLS));
            mappers.Add(AccountServerKeys.PlatformUpdateEnabled, new ServerInfoMapping(OnPlatformUpdateEnabled));
            mappers.Add(AccountServerKeys.PlatformUpdateReleaseType, new ServerInfoMapping(OnPlatformUpdateReleaseType));
            mappers.Add(AccountServerKeys.PlatformUpdateAction, new ServerInfoMapping(OnPlatformUpdateAction));
            mappers.Add(AccountServerKeys.DownloadConsoleInstaller, new ServerInfoMapping(OnDownloadConsoleInstaller));
            mappers.Add(AccountServerKeys.PlatformUpdateEmailAddress, new ServerInfoMapping(OnPlatformUpdateEmailAddress));
        }

        /// <summary>
        /// Two-way string setting. A non-null var overwrites the property, and a null var reads the
        /// property into value. If info is not an AccountServerInfo, nothing changes and value
        /// stays null. Most handlers below follow this pattern.
        /// </summary>
        private static void OnPlatformUpdateEmailAddress(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo server = info as AccountServerInfo;
            if (server == null) return;
            if (var != null)
                server.PlatformUpdateEmailAddress = var;
            else value = server.PlatformUpdateEmailAddress;
        }
        
        /// <summary>
        /// Boolean setting. Incoming text goes through Utils.TrueOrFalse, and reading uses
        /// bool.ToString(), so the outgoing text is "True" or "False".
        /// </summary>
        private static void OnDownloadConsoleInstaller(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo server = info as AccountServerInfo;
            if (server == null) return;
            if (var != null)
                server.DownloadConsoleInstaller = Utils.TrueOrFalse(var);
            else value = server.DownloadConsoleInstaller.ToString();
        }
        
        /// <summary>
        /// Enum.Parse is case-sensitive here and throws for a name that UpdateAction does not
        /// define. Inside MapToInfo that exception is swallowed and the previous action is kept. A
        /// numeric string is also accepted by Enum.Parse. Reading returns the member's ToString
        /// text.
        /// </summary>
        private static void OnPlatformUpdateAction(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo server = info as AccountServerInfo;
            if (server == null) return;
            if (var != null)
                server.PlatformUpdateAction = (UpdateAction) Enum.Parse(typeof(UpdateAction), var);
            else value = server.PlatformUpdateAction.ToString();
        }

        /// <summary>
        /// The wire key PlatformUpdateReleaseType is stored in the PlatformUpdateType property. It
        /// uses the same Enum.Parse and ToString round trip as the action handler.
        /// </summary>
        private static void OnPlatformUpdateReleaseType(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo server = info as AccountServerInfo;
            if (server == null) return;
            if (var != null)
                server.PlatformUpdateType = (UpdateReleaseType) Enum.Parse(typeof(UpdateReleaseType), var);
            else value = server.PlatformUpdateType.ToString();
        }

        private static void OnPlatformUpdateEnabled(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo server = info as AccountServerInfo;
            if (server == null) return;
            if (var != null)
                server.PlatformUpdateEnabled = Utils.TrueOrFalse(var);
            else value = server.PlatformUpdateEnabled.ToString();
        }

        /// <summary>
        /// Applies every recognised key in vars to info, in the struct's enumeration order. A key
        /// that has no handler and is not Servers or Regions is ignored. Each handler call has its
        /// own try, so a bad value for one key, such as an undefined enum name, loses only that
        /// key. Values for handled keys must be strings: the cast runs before the try, so any other
        /// type ends the whole call with InvalidCastException.
        /// </summary>
        public static void MapToInfo(XmlRpcStruct vars, AccountServerInfo info)
        {
            foreach (string key in vars.Keys)
            {
                // A null result means the key is not registered, which sends control to the
                // Servers and Regions branches.
                ServerInfoMapping mapping = (ServerInfoMapping) mappers[key];
                if (mapping != null)
                {
                    string var = (string) vars[key];
                    try
                    {
                        string value;
                        // value is the read-mode output and is not used when var is non-null.
                        mapping(var, info, out value);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (key == AccountServerKeys.Servers)
                {
                    // Servers arrives as an array of structs. Anything else, or no array at all,
                    // is skipped and leaves the current Servers list as it is.
                    object[] mapObjArr = vars[key] as object[];
                    if (mapObjArr != null)
                    {
                        // A present array replaces the whole list, so servers missing from this
                        // message are dropped rather than merged.
                        info.Servers = new System.Collections.Generic.List<BaseServerProperties>();
                        // Each element must be an XmlRpcStruct, because the foreach cast runs
                        // outside the try.
                        foreach (XmlRpcStruct rpcStruct in mapObjArr)
                        {
                            try
                            {
                                // ServerType, Host and Port are required. A missing or wrongly
                                // typed member throws here and is logged, and only that entry is
                                // skipped. RegionId is optional and becomes null when the member
                                // is absent.
                                info.Servers.Add(
                                    new BaseServerProperties()
                                    {
                                        ServerType = (int)rpcStruct["ServerType"],
                                        Host = (string)rpcStruct["Host"],
                                        Port = (int)rpcStruct["Port"],
                                        RegionId = rpcStruct.ContainsKey("RegionId") ? (int?)rpcStruct["RegionId"] : null
                                    }
                                    );
                            }
                            catch (Exception exc)
                            {
                                Logger.ErrorException(exc.Message, exc);
                            }
                        }
                    }
                }
                else if (key == AccountServerKeys.Regions)
                {
                    object[] mapObjArr = vars[key] as object[];
                    if (mapObjArr != null)
                    {
                        // Replaces the region list. An entry that lacks Id, Name or DNS, or has
                        // one of the wrong type, is logged and skipped.
                        info.Regions = new System.Collections.Generic.List<RegionProperties>();
                        foreach (XmlRpcStruct rpcStruct in mapObjArr)
                        {
                            try
                            {
                                info.Regions.Add(
                                    new RegionProperties()
                                    {
                                        Id = (int)rpcStruct["Id"],
                                        Name = (string)rpcStruct["Name"],
                                        DNS = (string)rpcStruct["DNS"]
                                    }
                                    );
                            }
                            catch (Exception exc)
                            {
                                Logger.ErrorException(exc.Message, exc);
                            }
                        }
                        // Sorting runs once, after all entries are added, and orders regions by
                        // Name using NaturalStringComparer.
                        info.Regions.Sort((x, y) => NaturalStringComparer.Compare(x.Name, y.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a struct with one member per requested key, in the order of keys, by calling each
        /// handler in read mode with var null. A key without a handler still gets a member, with a
        /// null value. Repeating a key in keys makes XmlRpcStruct.Add throw, because it rejects
        /// duplicate keys.
        /// </summary>
        public static XmlRpcStruct MapToXmlRpcStruct(AccountServerInfo info, string[] keys)
        {
            XmlRpcStruct par = new XmlRpcStruct();
            foreach (string key in keys)
            {
                string val = null;
                ServerInfoMapping mapping = mappers[key] as ServerInfoMapping;
                if (mapping != null)
                    mapping(null, info, out val);
                par.Add(key, val);
            }
            return par;
        }

        /// <summary>
        /// Parses the activation text into a new ActivationInformation, then copies over the Key
        /// already held. This keeps the key whether ActivationKey is applied before or after
        /// Activation in MapToInfo. There is no read branch, so value stays null.
        /// </summary>
        private static void OnActivation(string var, ServerInfo info, out string value)
        {
            value = null;
            ActivationInformation activ = new ActivationInformation();
            activ.Parse(var);
            AccountServerInfo accountInfo = info as AccountServerInfo;
            if (accountInfo != null)
            {
                activ.Key = accountInfo.ActivationInfo.Key;
                accountInfo.ActivationInfo = activ;
            }
        }

        private static void OnAdvertUrl(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.AdvertUrl = var;
                }
                else
                {
                    value = acct.AdvertUrl;
                }
            }
        }

        private static void OnAutoUpdateBackupClient(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.AutoUpdateBackupClient = Utils.TrueOrFalse(var);
                }
                else
                {
                    value = acct.AutoUpdateBackupClient.ToString();
                }
            }
        }

        private static void OnGetLatestClientUpdatesFromLS(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.GetLatestClientUpdatesFromLS = Utils.TrueOrFalse(var);
                }
                else
                {
                    value = acct.GetLatestClientUpdatesFromLS.ToString();
                }
            }
        }

        private static void OnUpdateCRLFromLS(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.UpdateCRLFromLS = Utils.TrueOrFalse(var);
                }
                else
                {
                    value = acct.UpdateCRLFromLS.ToString();
                }
            }
        }

        private static void OnCurClientVersion(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
        }

        private static void OnGroupMessage(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.GroupMessage = var;
                }
                else
                {
                    value = acct.GroupMessage;
                }
            }
        }

        private static void OnDbBackupServer(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.DbBackupServer = var;
                }
                else
                {
                    value = acct.DbBackupServer;
                }
            }
        }

        /// <summary>
        /// Assigns var whatever its value and has no read branch, so value stays null. OnSlave and
        /// OnUniqueNames follow the same write-only pattern for booleans.
        /// </summary>
        private static void OnMasterAdminName(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                acct.MasterAdminName = var;
            }
        }

        private static void OnSlave(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                acct.Slave = Utils.TrueOrFalse(var);
            }
        }

        private static void OnSlaveNs(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
        }

        private static void OnUniqueNames(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                acct.UniqueNames = Utils.TrueOrFalse(var);
            }
        }

        private static void OnUpdateFile(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
        }

        private static void OnUpdateSearchPath(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.UpdateSearchPath = var;
                }
                else
                {
                    value = acct.UpdateSearchPath;
                }
            }
        }

        private static void OnUpdateUrl(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.UpdateUrl = var;
                }
                else
                {
                    value = acct.UpdateUrl;
                }
            }
        }

        private static void OnUseCrl(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.UseCrl = Utils.TrueOrFalse(var);
                }
                else
                {
                    value = acct.UseCrl.ToString();
                }
            }
        }

        /// <summary>
        /// Reads the current ActivationInformation, sets only its Key and assigns it back, leaving
        /// the parsed activation fields as they are. This pairs with OnActivation, which keeps the
        /// key when the activation text is applied.
        /// </summary>
        private static void OnActivationKey(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                ActivationInformation actInfo = acct.ActivationInfo;
                actInfo.Key = var;
                acct.ActivationInfo = actInfo;
            }
        }

        private static void OnNotifyFromAddress(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.NotifyFromAddress = var;
                }
                else
                {
                    value = acct.NotifyFromAddress;
                }
            }
        }

        private static void OnNotifyToAddress(string var, ServerInfo info, out string value)
        {
            value = null;
            AccountServerInfo acct = info as AccountServerInfo;
            if (acct != null)
            {
                if (var != null)
                {
                    acct.NotifyToAddress = var;
                }
                else
                {
                    value = acct.NotifyToAddress;
                }
            }
        }
    }
}
