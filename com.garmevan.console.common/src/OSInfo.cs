/*
 * Reports whether the process runs on an NT-family Windows platform.
 */
using System;

namespace com.garmevan.console.common {

    public static class OSInfo {
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }
}
