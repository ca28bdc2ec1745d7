/*
 * Supplies a minimal IPlatformInfo: the OS and CPU architecture are detected once when the object
 * is built, and each resource figure, such as installed RAM, free disk space and load, is a fixed
 * 0. GetOS probes OS APIs and marker files. GetArch calls GetOS and, on Linux, reads the output of
 * a system utility.
 */
using System;
using System.IO;

namespace ModuleShared
{
    public class MiniPlatformInfo : IPlatformInfo
    {
        /// <summary>
        /// An empty ProcessorInfo, so ModelName is an empty string rather than null.
        /// </summary>
        public ProcessorInfo CPUInfo { get; } = new ProcessorInfo();
        public int InstalledRAMMB => 0;

        public SupportedOS OS { get; } = GetOS();

        public Architecture SystemType { get; } = GetArch();

        public string PlatformName => OS.ToString();

        public VirtualizationType Virtualization => VirtualizationType.None;

        public bool DockerNetworkIsHostMode => false;

        public bool HasMemoryLimit => false;

        public long GetFreeDiskSpaceMB(string baseDirectory = null) => 0;

        public int GetFreeRAMMB() => 0;

        public int GetLoadAvg() => 0;

        public int GetThreadQueueLength() => 0;

        /// <summary>
        /// Windows is tested before any file probes; on other systems, a probe that throws falls
        /// back to Linux, and so does finding no match.
        /// </summary>
        public static SupportedOS GetOS()
        {
            if (OperatingSystem.IsWindows())
                return SupportedOS.Windows;

            try
            {
                if (OperatingSystem.IsMacOS() || File.Exists("/mach_kernel"))
                    return SupportedOS.MacOS;
                else if (OperatingSystem.IsFreeBSD() || Directory.Exists("/compat/linux/") || File.Exists("/etc/freebsd-update.conf"))
                    return SupportedOS.BSD;
            }
            catch
            {
                return SupportedOS.Linux;
            }

            return SupportedOS.Linux;
        }

        public static Architecture GetArch()
        {
            try
            {
                // Any OS other than Linux is reported as x86_64 without checking.
                if (GetOS() != SupportedOS.Linux)
                {
                    return Architecture.x86_64;
                }

                string name = null;
                string arch = Utilities.GetEnvPathContaining("arch");

                if (arch != null)
                {
                    name = Utilities.GetUtilityOutput(arch);
                }

                // uname -m is tried only when the arch utility was not found or printed nothing,
                // and only where /proc/cpuinfo exists; otherwise name stays empty or null and the
                // result is Unknown.
                if (string.IsNullOrEmpty(name))
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        name = Utilities.GetUtilityOutput("uname", "-m").Trim();
                    }
                }

                // Matching is exact and case-sensitive, so any other spelling falls through to
                // Unknown.
                switch (name)
                {
                    case "x86_64":
                        return Architecture.x86_64;
                    case "aarch64":
                        return Architecture.aarch64;
                }

                Utilities.DefaultLogger.Info($"Arch wasn't recognised - got '{name}'");
                return Architecture.Unknown;
            }
            catch
            {
                return Architecture.Unknown;
            }
        }
    }
}
