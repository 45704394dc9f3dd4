/*
 * Mirrors the native OSVERSIONINFOEX layout field for field so GetVersionEx can fill it through
 * interop. Sequential layout and the ANSI character set keep the managed fields in the order and
 * encoding the native call expects.
 */
using System.Runtime.InteropServices;

namespace com.garmevan.console.common.Telemetry.Windows
{
    /// <summary>
    /// The OSVERSIONINFOEX structure filled by GetVersionEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VersionInfo
    {
        /// <summary>
        /// Under the Windows API contract the caller sets this to the structure's marshalled size
        /// before the call.
        /// </summary>
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        /// <summary>
        /// ByValTStr with SizeConst 128 inlines a fixed 128-character buffer, so the service-pack
        /// fields that follow keep their native offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }
}
