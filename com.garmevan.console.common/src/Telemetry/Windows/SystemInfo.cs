/*
 * A sequential-layout struct matching the native structure field for field; marshalling copies the
 * fields by position, so reordering or retyping any field misaligns every field after it.
 */
using System;
using System.Runtime.InteropServices;

namespace com.garmevan.console.common.Telemetry.Windows
{
    /// <summary>
    /// The SYSTEM_INFO structure filled by GetSystemInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemInfo
    {
        public ProcessorInfo uProcessorInfo;
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        /// <summary>
        /// IntPtr because the native mask is pointer-sized, 4 or 8 bytes depending on the process.
        /// </summary>
        public IntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;

        /// <summary>
        /// Two ushorts fill the four bytes of the union that opens the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessorInfo
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
        }
    }
}
