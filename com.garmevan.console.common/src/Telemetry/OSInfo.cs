/*
 * Builds a readable description of the host operating system and collects raw Windows version
 * data. On Windows, GetVersionInfo, GetProductInfo and GetProcessorArchitecture call kernel32
 * through Api. GetPlatformDescription maps the combined major*100+minor version, product type,
 * suite mask, product code and architecture to text such as "Windows 7 Professional, x64, Service
 * Pack 1". On Unix it starts from Environment.OSVersion and appends lsb_release output and the
 * Mono version when found. The Mono check, the processor architecture and the platform description
 * are computed once and kept in static fields, while the version and product queries run afresh on
 * each call.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using com.garmevan.console.common.Telemetry.Windows;
using Api = com.garmevan.console.common.Telemetry.Windows.Api;

namespace com.garmevan.console.common.Telemetry
{
    /// <summary>
    /// All members are static, so the cache fields below are shared by every caller in the process.
    /// </summary>
    public static class OSInfo
    {
        #region SPOperatingSystem

        /// <summary>
        /// Raw snapshot filled by GetOsInfo; numbers stay in their encoded form (version 601,
        /// service pack 100) and are not turned into names, which only GetPlatformDescription does.
        /// </summary>
        [Serializable]
        public struct SPOperatingSystem
        {
            public string Description;
            public bool? Is2003R2;
            /// <summary>
            /// Raw wProcessorArchitecture value from GetSystemInfo, compared with the
            /// PROCESSOR_ARCHITECTURE_* constants below.
            /// </summary>
            public int ProcessorArchitecture;
            /// <summary>
            /// Null when GetProductInfo cannot supply a product code, which happens below major
            /// version 6, off Win32NT, or when the API call reports false.
            /// </summary>
            public int? ProductInfo;
            public int ProductType;               // e.g. 1 is desktop, 2 is server, 3 server
            public int ServicePack;               // number for the service pack level, 600 would be SP6
            public int SuiteMask;                 // Some Hex numbers OR'd, e.g. 0x0400 is VER_SUITE_BLADE
            public int Version;                   // Major version * 100 plus minor version, e.g. 600 is 6.0
        }

        #endregion

        /// <summary>
        /// Architecture codes from GetSystemInfo; AddDetailedInfo prints INTEL as nothing, AMD64 as
        /// x64, IA64 as IA-64 and any other code as non-x86.
        /// </summary>
        private const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const int PROCESSOR_ARCHITECTURE_IA64 = 6;
        private const int PROCESSOR_ARCHITECTURE_INTEL = 0;

        /// <summary>
        /// Product codes returned by the kernel32 GetProductInfo call, which AddDetailedInfo maps
        /// to edition names; they are uint because the API hands back a uint.
        /// </summary>
        private const uint PRODUCT_BUSINESS = 0x00000006;
        private const uint PRODUCT_BUSINESS_N = 0x00000010;
        private const uint PRODUCT_CLUSTER_SERVER = 0x00000012;
        private const uint PRODUCT_DATACENTER_SERVER = 0x00000008;
        private const uint PRODUCT_DATACENTER_SERVER_CORE = 0x0000000C;
        private const uint PRODUCT_ENTERPRISE = 0x00000004;
        private const uint PRODUCT_ENTERPRISE_N = 0x0000001B;
        private const uint PRODUCT_ENTERPRISE_SERVER = 0x0000000A;
        private const uint PRODUCT_ENTERPRISE_SERVER_CORE = 0x0000000E;
        private const uint PRODUCT_ENTERPRISE_SERVER_IA64 = 0x0000000F;
        private const uint PRODUCT_HOME_BASIC = 0x00000002;
        private const uint PRODUCT_HOME_BASIC_N = 0x00000005;
        private const uint PRODUCT_HOME_PREMIUM = 0x00000003;
        private const uint PRODUCT_HOME_PREMIUM_N = 0x0000001A;
        private const uint PRODUCT_HOME_SERVER = 0x00000013;
        private const uint PRODUCT_HYPERV = 0x0000002A;
        private const uint PRODUCT_PROFESSIONAL = 0x00000030;
        private const uint PRODUCT_PROFESSIONAL_N = 0x00000031;
        private const uint PRODUCT_PROFESSIONAL_WMC = 0x00000067;
        private const uint PRODUCT_CORE = 0x00000065;
        private const uint PRODUCT_CORE_N = 0x00000062;
        private const uint PRODUCT_SERVER_FOR_SMALLBUSINESS = 0x00000018;
        private const uint PRODUCT_SMALLBUSINESS_SERVER = 0x00000009;
        private const uint PRODUCT_SMALLBUSINESS_SERVER_PREMIUM = 0x00000019;
        private const uint PRODUCT_STANDARD_SERVER = 0x00000007;
        private const uint PRODUCT_STANDARD_SERVER_CORE = 0x0000000D;
        private const uint PRODUCT_STARTER = 0x0000000B;
        private const uint PRODUCT_STORAGE_ENTERPRISE_SERVER = 0x00000017;
        private const uint PRODUCT_STORAGE_EXPRESS_SERVER = 0x00000014;
        private const uint PRODUCT_STORAGE_STANDARD_SERVER = 0x00000015;
        private const uint PRODUCT_STORAGE_WORKGROUP_SERVER = 0x00000016;
        private const uint PRODUCT_ULTIMATE = 0x00000001;
        private const uint PRODUCT_UNDEFINED = 0x00000000;
        /// <summary>
        /// Exceeds int.MaxValue, so it only matches after the int product code is cast back to uint
        /// in AddDetailedInfo.
        /// </summary>
        private const uint PRODUCT_UNLICENSED = 0xabcdabcd;
        private const uint PRODUCT_WEB_SERVER = 0x00000011;

        /// <summary>
        /// wProductType values; in each version case a productType equal to VER_NT_WORKSTATION (1)
        /// selects the client name and any other value the server name.
        /// </summary>
        private const int VER_NT_DOMAIN_CONTROLLER = 2;
        private const int VER_NT_SERVER = 3;
        private const int VER_NT_WORKSTATION = 1;

        /// <summary>
        /// Bits of wSuiteMask tested with &amp; in the 5.0 and 5.2 cases; several can be set at
        /// once, so the order of the if/else chains decides which edition name wins.
        /// </summary>
        private const int VER_SUITE_BLADE = 0x0400;
        private const int VER_SUITE_COMPUTE_SERVER = 0x4000;
        private const int VER_SUITE_DATACENTER = 0x80;
        private const int VER_SUITE_ENTERPRISE = 0x2;
        private const int VER_SUITE_PERSONAL = 0x00000200;
        private const int VER_SUITE_STORAGE_SERVER = 0x00002000;

        /// <summary>
        /// Null until IsMonoVM is first read; from then on it holds the probe result for the rest
        /// of the process.
        /// </summary>
        private static bool? isMonoVM;

        #region Fields

        /// <summary>
        /// Cached result of GetPlatformDescription; null means it has not been built yet.
        /// </summary>
        private static string platformDescription;
        /// <summary>
        /// -1 marks that GetSystemInfo has not been called yet; GetProcessorArchitecture replaces
        /// it with the real code on first use.
        /// </summary>
        private static int processorArchitecture = -1;

        #endregion

        #region Properties

        /// <summary>
        /// Each compares the single PlatformID the runtime reports, so at most one of these three
        /// can be true at a time.
        /// </summary>
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;
        public static bool IsMac => Environment.OSVersion.Platform == PlatformID.MacOSX;

        /// <summary>
        ///     Is the application running in the Mono VM?
        /// </summary>
        public static bool IsMonoVM
        {
            get
            {
                // The first access probes and stores the result; later accesses only read the
                // cached value.
                if (!isMonoVM.HasValue)
                {
                    // Type.GetType returns null rather than throwing when the name is unknown, so
                    // on other runtimes this stores false.
                    isMonoVM = Type.GetType("Mono.Runtime") != null;
                }

                return isMonoVM.Value;
            }
        }

        #endregion

        /// <summary>
        ///     Get the Operating System information for the local host
        /// </summary>
        /// <returns>SPOperatingSystem struct containing information about the local OS</returns>
        public static SPOperatingSystem GetOsInfo()
        {
            // Architecture is read first, so on a non-Windows platform the NotImplementedException
            // from GetProcessorArchitecture is thrown before the switch below is reached.
            var os = new SPOperatingSystem();
            os.ProcessorArchitecture = GetProcessorArchitecture();

            // All four Windows PlatformIDs share one branch; any other platform gets an exception
            // rather than a partly filled struct.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                {
                    var versionInfo = GetVersionInfo();
                    // Packs the version as major*100+minor, e.g. 6.1 gives 601 and 10.0 gives
                    // 1000; the same encoding keys the switch in GetPlatformDescription.
                    os.Version = ((int)versionInfo.dwMajorVersion * 100) + (int)versionInfo.dwMinorVersion;
                    // GetProductInfo makes its own second GetVersionEx call and returns null on
                    // pre-6 versions or when the API reports false.
                    os.ProductInfo = GetProductInfo();
                    os.ProductType = versionInfo.wProductType;
                    // Service pack 2.0 becomes 200 and 3.1 becomes 301; 0 means no service pack.
                    os.ServicePack = (versionInfo.wServicePackMajor * 100) + versionInfo.wServicePackMinor;
                    os.SuiteMask = versionInfo.wSuiteMask;
                    break;
                }

                default:
                    throw new NotImplementedException(
                        "GetVersionInfo Native methods are not yet implemented for this platform");
            }

            return os;
        }

        public static VersionInfo GetVersionInfo()
        {
            var info = new VersionInfo();
            // GetVersionEx reads dwOSVersionInfoSize to learn which struct layout it was given, so
            // the marshalled size has to be set before the call.
            info.dwOSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);

            // Non-Windows platforms throw instead of returning a zeroed struct.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    // Windows fills info in place through the ref parameter.
                    Api.GetVersionEx(ref info);
                    break;

                default:
                    throw new NotImplementedException(
                        "GetVersionInfo Native methods are not yet implemented for this platform");
            }

            return info;
        }

        /// <summary>
        ///     Gets the Product Info associated with the Environment's Operating System
        /// </summary>
        public static int? GetProductInfo()
        {
            // Only Win32NT is queried; Win32Windows, WinCE and non-Windows platforms get null here
            // rather than the exception GetVersionInfo would throw.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var versionInfo = GetVersionInfo();

                // The kernel32 GetProductInfo export exists only from Windows Vista (6.0) on, so
                // older systems skip the call and get null.
                if (versionInfo.dwMajorVersion >= 6)
                {
                    // Passes the running system's own version and service pack numbers; a false
                    // return falls through to null.
                    if (Api.GetProductInfo(
                        versionInfo.dwMajorVersion,
                        versionInfo.dwMinorVersion,
                        versionInfo.wServicePackMajor,
                        versionInfo.wServicePackMinor,
                        out var productInfo))
                    {
                        // The uint code is cast to int, so codes above int.MaxValue such as
                        // PRODUCT_UNLICENSED become negative here and are cast back to uint in
                        // AddDetailedInfo.
                        return (int)productInfo;
                    }
                }
            }

            return null;
        }

        public static int GetProcessorArchitecture()
        {
            // GetSystemInfo is called only on first use; later calls return the cached code
            // without touching the API.
            if (processorArchitecture == -1)
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                    case PlatformID.WinCE:
                        var sysInfo = new SystemInfo();
                        Api.GetSystemInfo(ref sysInfo);
                        // Only the architecture word of the SystemInfo result is kept; the rest of
                        // the struct is discarded.
                        processorArchitecture = sysInfo.uProcessorInfo.wProcessorArchitecture;
                        break;
                    default:
                        throw new NotImplementedException(
                            "GetVersionInfo Native methods are not yet implemented for this platform");
                }
            }

            return processorArchitecture;
        }

        public static string GetPlatformDescription()
        {
            // The outer try turns any exception into the text {Unknown}, so callers such as the
            // telemetry initializer get a string instead of an exception.
            try
            {
                // Built on the first call and reused by every later call.
                if (platformDescription == null)
                {
                    // The starting value is the runtime's own OS string; the Unix branch extends
                    // it, while every Windows version case below replaces it.
                    platformDescription = Environment.OSVersion.ToString();

                    if (IsUnix)
                    {
                        try
                        {
                            // Runs lsb_release -sd with redirected stdout and no shell so the
                            // output can be read here; if the tool cannot be started,
                            // Process.Start throws and the catch below only logs it.
                            var info = new ProcessStartInfo("lsb_release");
                            info.Arguments = "-sd";
                            info.RedirectStandardOutput = true;
                            info.WindowStyle = ProcessWindowStyle.Hidden;
                            info.UseShellExecute = false;
                            var process = Process.Start(info);
                            var stdout = process.StandardOutput;
                            // Waits at most two seconds; if the tool is still running its text is
                            // skipped and the description stays without distribution details.
                            process.WaitForExit(2000);
                            if (process.HasExited)
                            {
                                // Trim('"') runs before Trim(), so quotes are removed only when
                                // they sit at the very ends of the raw output; a result "Distro
                                // 1.0" turns the description into "<os string> (Distro 1.0)".
                                var displayString = stdout.ReadToEnd().Trim('"').Trim();
                                platformDescription = $"{platformDescription} ({displayString})";
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Unable to execute lsb_release: {0}", ex.Message);
                        }

                        try
                        {
                            // Reads the version through reflection on the non-public static
                            // Mono.Runtime.GetDisplayName; when the type, the method or its result
                            // is missing, nothing is appended.
                            var type = Type.GetType("Mono.Runtime");
                            if (type != null)
                            {
                                var displayName = type.GetMethod(
                                    "GetDisplayName",
                                    BindingFlags.NonPublic | BindingFlags.Static);
                                if (displayName != null)
                                {
                                    var monoVersion = displayName.Invoke(null, null);
                                    if (monoVersion != null)
                                    {
                                        var versionString = monoVersion.ToString();
                                        // Keeps the text before the first space, e.g. "6.12.0
                                        // (tarball)" gives "6.12.0"; with no space, or a space at
                                        // index 0, the whole string is kept.
                                        var i = versionString.IndexOf(' ');
                                        if (i > 0)
                                        {
                                            versionString = versionString.Remove(i);
                                        }

                                        // Example result: "<os string> (Distro 1.0), Mono 6.12.0".
                                        platformDescription =
                                            $"{platformDescription}, Mono {versionString}";
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures here and in the lsb_release step only write to stderr, so
                            // the description loses detail instead of failing.
                            Console.Error.WriteLine("Unable to retrieve Mono display name: {0}", ex.Message);
                        }
                    }

                    // Windows details come from a fresh GetVersionInfo call plus the cached
                    // processor architecture; these locals shadow the static processorArchitecture
                    // field inside this block.
                    if (IsWindows)
                    {
                        var versionInfo = GetVersionInfo();
                        var version = ((int)versionInfo.dwMajorVersion * 100) + (int)versionInfo.dwMinorVersion;
                        var productInfo = GetProductInfo();
                        var processorArchitecture = GetProcessorArchitecture();
                        var productType = versionInfo.wProductType;
                        var servicePack = (versionInfo.wServicePackMajor * 100) + versionInfo.wServicePackMinor;
                        var suiteMask = versionInfo.wSuiteMask;

                        /*
                         Reference:
                         http://msdn.microsoft.com/en-us/library/windows/desktop/ms724833(v=vs.85).aspx
                        */
                        switch (version)
                        {
                            // Windows 10 / 2016
                            case 1000:
                                // Any productType other than 1 counts as a server release, so
                                // server and domain controller types both map to the server name.
                                platformDescription = productType == 1 ? "Windows 10" : "Server 2016";
                                // AddDetailedInfo appends edition and architecture, e.g. Windows
                                // 10 with PRODUCT_ENTERPRISE on AMD64 becomes "Windows 10
                                // Enterprise Edition, x64".
                                platformDescription = AddDetailedInfo(platformDescription, productInfo, processorArchitecture);
                                break;

                            // Windows 8.1 / 2012R2
                            case 603:
                                platformDescription = productType == 1 ? "Windows 8.1" : "Server 2012R2";
                                platformDescription = AddDetailedInfo(platformDescription, productInfo, processorArchitecture);
                                break;

                            // Windows 8 / 2012
                            case 602:
                                platformDescription = productType == 1 ? "Windows 8" : "Server 2012";
                                // When productInfo is null or 0, AddDetailedInfo returns the name
                                // unchanged, so neither edition nor architecture is shown, e.g.
                                // just "Windows 8".
                                platformDescription = AddDetailedInfo(platformDescription, productInfo, processorArchitecture);
                                break;

                            // Windows 7 / 2008R2
                            case 601:
                                platformDescription = productType == 1 ? "Windows 7" : "Server 2008 R2";
                                platformDescription = AddDetailedInfo(platformDescription, productInfo, processorArchitecture);
                                break;

                            // Windows Vista / Server 2008
                            case 600:
                                platformDescription = productType == 1 ? "Vista" : "Server 2008";
                                // From version 6.0 on, edition names come from the GetProductInfo
                                // code; the older cases below derive them from suite mask bits,
                                // since GetProductInfo returns null below version 6.
                                platformDescription = AddDetailedInfo(platformDescription, productInfo, processorArchitecture);
                                break;

                            // Windows XP x64 / Server 2003
                            case 502:
                                // There's no further details like for Vista, given we have the architecture that should 
                                //              be adequate.
                                if ((suiteMask & VER_SUITE_STORAGE_SERVER) != 0)
                                {
                                    // The storage bit is checked first, so it wins over the
                                    // workstation/AMD64 test and over the default server name.
                                    platformDescription = "Storage Server 2003";
                                }
                                else if (productType == VER_NT_WORKSTATION && processorArchitecture == PROCESSOR_ARCHITECTURE_AMD64)
                                {
                                    // A workstation product type on AMD64 is the only path to this
                                    // name; such a result gets no edition suffix, because the
                                    // block below runs only for non-workstation types.
                                    platformDescription = "XP Professional x64 Edition";
                                }
                                else
                                {
                                    platformDescription = "Server 2003";
                                }

                                // Server product types get an edition from suite bits in the order
                                // compute cluster, datacenter, enterprise, blade, with Standard as
                                // fallback; e.g. suiteMask 0x82 has both datacenter and enterprise
                                // bits and yields "Server 2003 Datacenter Edition".
                                if (productType != VER_NT_WORKSTATION)
                                {
                                    platformDescription += " ";

                                    if ((suiteMask & VER_SUITE_COMPUTE_SERVER) != 0)
                                    {
                                        platformDescription += "Compute Cluster Edition";
                                    }
                                    else if ((suiteMask & VER_SUITE_DATACENTER) != 0)
                                    {
                                        platformDescription += "Datacenter Edition";
                                    }
                                    else if ((suiteMask & VER_SUITE_ENTERPRISE) != 0)
                                    {
                                        platformDescription += "Enterprise Edition";
                                    }
                                    else if ((suiteMask & VER_SUITE_BLADE) != 0)
                                    {
                                        platformDescription += "Web Edition";
                                    }
                                    else
                                    {
                                        platformDescription += "Standard Edition";
                                    }

                                    // Only IA64 and AMD64 add a suffix, e.g. "Server 2003
                                    // Enterprise Edition for x64-based Systems"; x86 and any other
                                    // code leave the name as it is.
                                    switch (processorArchitecture)
                                    {
                                        case PROCESSOR_ARCHITECTURE_IA64:
                                            platformDescription += " for Itanium-based Systems";
                                            break;
                                        case PROCESSOR_ARCHITECTURE_AMD64:
                                            platformDescription += " for x64-based Systems";
                                            break;
                                    }
                                }

                                break;

                            // Windows XP
                            case 501:
                                platformDescription = "XP ";
                                // The personal suite bit selects Home Edition; every other 5.1
                                // system is reported as Professional.
                                if ((suiteMask & VER_SUITE_PERSONAL) != 0)
                                {
                                    platformDescription += "Home Edition";
                                }
                                else
                                {
                                    platformDescription += "Professional";
                                }

                                break;

                            // Windows 2000
                            case 500:
                                platformDescription = "2000 ";
                                // The workstation type wins first; server types then test
                                // datacenter before enterprise, so a mask with both bits reads
                                // "2000 Datacenter Server".
                                if (productType == VER_NT_WORKSTATION)
                                {
                                    platformDescription += "Professional";
                                }
                                else if ((suiteMask & VER_SUITE_DATACENTER) != 0)
                                {
                                    platformDescription += "Datacenter Server";
                                }
                                else if ((suiteMask & VER_SUITE_ENTERPRISE) != 0)
                                {
                                    platformDescription += "Advanced Server";
                                }
                                else
                                {
                                    platformDescription += "Server";
                                }

                                break;

                            // Unknown.
                            default:
                                // Unlisted version codes, e.g. 1001, still get edition and
                                // architecture, giving text such as "{Unknown} Professional, x64".
                                platformDescription = AddDetailedInfo("{Unknown}", productInfo, processorArchitecture);
                                break;
                        }

                        // Applies after every version case, including the unknown one; servicePack
                        // 301 appends ", Service Pack 3.1", 200 appends ", Service Pack 2" and 0
                        // appends nothing.
                        if (servicePack > 0)
                        {
                            var mspVersion = servicePack / 100;
                            var minspVersion = servicePack % 100;
                            platformDescription = $"{platformDescription}, Service Pack {mspVersion}";
                            if (minspVersion > 0)
                            {
                                platformDescription += "." + minspVersion;
                            }
                        }
                    }
                }

                return platformDescription;
            }
            catch (Exception)
            {
                return "{Unknown}";
            }
        }

        /// <summary>
        /// Appends " &lt;edition&gt;" from the product code and then an architecture suffix; with a
        /// null or zero code it returns result untouched, so no architecture is added either.
        /// </summary>
        private static string AddDetailedInfo(string result, int? productInfo, int processorArchitecture)
        {
            if (productInfo != null && productInfo != 0)
            {
                result += " ";
                // Casting back to uint lets codes that went negative as int, such as
                // PRODUCT_UNLICENSED, match their uint constants; the N variants share the name of
                // their base edition.
                switch ((uint)productInfo)
                {
                    case PRODUCT_HYPERV:
                        result += "Microsoft Hyper-V Server";
                        break;
                    case PRODUCT_ULTIMATE:
                        result += "Ultimate Edition";
                        break;
                    case PRODUCT_HOME_PREMIUM:
                    case PRODUCT_HOME_PREMIUM_N:
                        result += "Home Premium Edition";
                        break;
                    case PRODUCT_HOME_BASIC:
                    case PRODUCT_HOME_BASIC_N:
                        result += "Home Basic Edition";
                        break;
                    case PRODUCT_CORE:
                    case PRODUCT_CORE_N:
                        result += "Core Edition";
                        break;
                    case PRODUCT_ENTERPRISE:
                    case PRODUCT_ENTERPRISE_N:
                        result += "Enterprise Edition";
                        break;
                    case PRODUCT_HOME_SERVER:
                        result += "Home Server Edition";
                        break;
                    case PRODUCT_SERVER_FOR_SMALLBUSINESS:
                        result += "Server for Small Business Edition";
                        break;
                    case PRODUCT_BUSINESS:
                    case PRODUCT_BUSINESS_N:
                        result += "Business Edition";
                        break;
                    case PRODUCT_STARTER:
                        result += "Starter Edition";
                        break;
                    case PRODUCT_CLUSTER_SERVER:
                        result += "Cluster Server Edition";
                        break;
                    case PRODUCT_DATACENTER_SERVER:
                        result += "Datacenter Edition";
                        break;
                    case PRODUCT_DATACENTER_SERVER_CORE:
                        result += "Datacenter Edition (core installation)";
                        break;
                    case PRODUCT_ENTERPRISE_SERVER:
                        result += "Enterprise Edition";
                        break;
                    case PRODUCT_ENTERPRISE_SERVER_CORE:
                        result += "Enterprise Edition (core installation)";
                        break;
                    case PRODUCT_ENTERPRISE_SERVER_IA64:
                        result += "Enterprise Edition for Itanium-based Systems";
                        break;
                    case PRODUCT_PROFESSIONAL:
                        result += "Professional";
                        break;
                    case PRODUCT_PROFESSIONAL_N:
                        result += "Professional N";
                        break;
                    case PRODUCT_SMALLBUSINESS_SERVER:
                        result += "Small Business Server";
                        break;
                    case PRODUCT_SMALLBUSINESS_SERVER_PREMIUM:
                        result += "Small Business Server Premium Edition";
                        break;
                    case PRODUCT_STANDARD_SERVER:
                        result += "Standard Edition";
                        break;
                    case PRODUCT_STANDARD_SERVER_CORE:
                        result += "Standard Edition (core installation)";
                        break;
                    case PRODUCT_STORAGE_ENTERPRISE_SERVER:
                        result += "Storage Server Enterprise Edition";
                        break;
                    case PRODUCT_STORAGE_EXPRESS_SERVER:
                        result += "Storage Server Express Edition";
                        break;
                    case PRODUCT_STORAGE_STANDARD_SERVER:
                        result += "Storage Server Standard Edition";
                        break;
                    case PRODUCT_STORAGE_WORKGROUP_SERVER:
                        result += "Storage Server Workgroup Edition";
                        break;
                    case PRODUCT_WEB_SERVER:
                        result += "Web Server Edition";
                        break;
                    case PRODUCT_PROFESSIONAL_WMC:
                        result += "Professional with Media Center";
                        break;
                    case PRODUCT_UNLICENSED:
                        result += "(Unlicensed)";
                        break;
                    default:
                        // Unlisted codes print as hex padded to four digits, e.g. 0x3f gives
                        // "(Unknown edition 0x003f)".
                        result += $"(Unknown edition 0x{productInfo.Value:x4})";
                        break;
                }

                // The architecture suffix follows the edition; INTEL adds nothing, so a 32-bit x86
                // result ends at the edition name.
                switch (processorArchitecture)
                {
                    case PROCESSOR_ARCHITECTURE_INTEL:
                        break;
                    case PROCESSOR_ARCHITECTURE_AMD64:
                        result += ", x64";
                        break;
                    case PROCESSOR_ARCHITECTURE_IA64:
                        result += ", IA-64";
                        break;
                    default:
                        //case 0xffff - unknown
                        result += ", non-x86";
                        break;
                }
            }

            return result;
        }
    }
}
