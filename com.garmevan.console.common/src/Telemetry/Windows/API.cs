/*
 * Declares P/Invoke entry points in kernel32 that OSInfo uses for the product code, version data
 * and processor information; results come back through out or ref parameters that Windows fills.
 */
using System.Runtime.InteropServices;

namespace com.garmevan.console.common.Telemetry.Windows
{
    public class Api
    {
        [DllImport("kernel32.dll")]
        internal static extern bool GetProductInfo(
            uint dwOSMajorVersion,
            uint dwOSMinorVersion,
            uint dwSpMajorVersion,
            uint dwSpMinorVersion,
            out uint pdwReturnedProductType);

        [DllImport("kernel32.dll")]
        internal static extern bool GetVersionEx(ref VersionInfo osvi);

        [DllImport("kernel32.dll")]
        internal static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SystemInfo lpSystemInfo);
    }
}
