using System;
using System.Collections;
using CookComputing.XmlRpc;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Fills a TapeServerInfo from an XML-RPC struct of server variables. A tape server has only
    /// the common server keys (ServerGuid, Bindings, cert, IPList, Title, Version, Platform,
    /// Processor); every other key is ignored.
    /// </summary>
    public class TapeServerInfoMapper : ServerInfoMapper
    {
        private static readonly Hashtable mappers = new Hashtable();

        static TapeServerInfoMapper()
        {
            AddBaseMappers(mappers);
        }

        /// <summary>
        /// Applies every key in vars that has a handler; a key absent from vars leaves its field
        /// unchanged. As in AccountServerInfoMapper, a handler exception is swallowed so one bad
        /// value does not stop the remaining keys.
        /// </summary>
        public static void MapToInfo(XmlRpcStruct vars, TapeServerInfo info)
        {
            foreach (string key in vars.Keys)
            {
                ServerInfoMapping mapping = (ServerInfoMapping) mappers[key];
                if (mapping != null)
                {
                    string var = (string) vars[key];
                    try
                    {
                        string value;
                        mapping(var, info, out value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
