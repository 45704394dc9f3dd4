/*
 * Builds a user-agent string from the entry assembly's version, the static brand fields and the
 * CLR version, and keeps it after the first build. Instance gives one shared object to call
 * ToString on.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace com.garmevan.rpc
{
    public class UserAgentInfo
    {
        public static string Brand = "Garmevan Pro";
        public static string BrandId = "A5BP";
        public static UserAgentInfo Instance { get; } = new UserAgentInfo();
        string userAgentString;
        public override string ToString()
        {
            // The string is built only once, so later changes to Brand or BrandId do not appear.
            // The file version is used first, and the assembly version is used when the file
            // version is empty.
            if (string.IsNullOrEmpty(userAgentString)) {
                Assembly appAssembly = Assembly.GetEntryAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(appAssembly.Location);
                String appVer = fvi.FileVersion;
                if (string.IsNullOrEmpty(appVer))
                {
                    appVer = appAssembly.GetName().Version.ToString();
                }
                userAgentString = string.Format("SPConsole/{0} (Brand={1};brandid={2}; .NET CLR {3}; RetentionVersion=1)", appVer, Brand, BrandId,  System.Environment.Version);
            }
            return userAgentString;
        }
    }
}
