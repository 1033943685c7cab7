/*
 * Collects the system report once, in the constructor. Each value comes from a registry read, a
 * performance counter, VisualBasic's ComputerInfo or DriveInfo. Each read is wrapped by Read, so a
 * failure is logged and leaves only that value null instead of stopping the rest. The finished
 * values are logged on one line, and isQuietMode appears only in the debug log.
 */
using log4net;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Downloader
{
    /// <summary>
    /// The system report, filled from what the framework and the registry give; a value this
    /// machine can't tell stays null. OS is never null.
    /// </summary>
    public class SysInfo
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only one adapter's DriverDesc is read, so GPU names a single adapter even on a machine
        /// with several.
        /// </summary>
        private const string DisplayAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

        public string CPU { get; }
        public string CPUUsage { get; }
        public string OS { get; }
        public string OSArchitecture { get; }
        public string RAM { get; }
        public string RAMFree { get; }
        public string HDDFreeSpace { get; }
        public string DotNetVersions { get; }
        public string GPU { get; }
        /// <summary>
        /// Nothing reads OpenGL's strings here, so it stays null.
        /// </summary>
        public OpenGLInfo OpenGLInfo { get; }

        public SysInfo(bool isQuietMode)
        {
            log.Debug(string.Format("Reading system information (quiet mode: {0}).", isQuietMode));

            CPU = Read(() => ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
            CPUUsage = Read(ReadCpuUsage);
            // Both a missing ProductName and a failed read give null here and fall through to the
            // OSVersion string.
            OS = Read(() => ReadRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName")) ?? Environment.OSVersion.VersionString;
            // This comes from the framework rather than a read, so it can't be null either.
            OSArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            RAM = Read(() => ToMegabytes(new ComputerInfo().TotalPhysicalMemory));
            RAMFree = Read(() => ToMegabytes(new ComputerInfo().AvailablePhysicalMemory));
            // Free space is measured on the drive that holds the temp folder; for example, a temp
            // path under C:\ gives the root C:\.
            HDDFreeSpace = Read(() => ToMegabytes((ulong)new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace));
            DotNetVersions = Read(ReadDotNetVersions);
            GPU = Read(() => ReadRegistry(DisplayAdaptersKey, "DriverDesc"));

            log.Info(string.Format("CPU: {0}; CPU usage: {1}; OS: {2} {3}; RAM: {4}, free {5}; HDD free: {6}; .NET: {7}; GPU: {8}.",
                CPU, CPUUsage, OS, OSArchitecture, RAM, RAMFree, HDDFreeSpace, DotNetVersions, GPU));
        }

        private static string Read(Func<string> reader)
        {
            try
            {
                return reader();
            }
            catch(Exception exc)
            {
                log.Warn("Can't read a system value.", exc);
                return null;
            }
        }

        private static string ReadRegistry(string path, string name)
        {
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        private static string ReadCpuUsage()
        {
            using(var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                // The first NextValue of a rate counter returns 0, so a second sample 500 ms later
                // gives the average over that span; for example, 12.6 is formatted as "13%". This
                // blocks the constructor for half a second.
                counter.NextValue();
                Thread.Sleep(500);
                return string.Format("{0:0}%", counter.NextValue());
            }
        }

        private static string ReadDotNetVersions()
        {
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                // Only subkey names that begin with "v" are kept and joined with ", "; a machine
                // without the key gives null.
                return key == null ? null : string.Join(", ", key.GetSubKeyNames().Where(name => name.StartsWith("v")));
            }
        }

        private static string ToMegabytes(ulong bytes)
        {
            // Integer division truncates: 8,589,934,592 bytes gives "8192 MB", and 1,572,864 bytes
            // gives "1 MB".
            return string.Format("{0} MB", bytes / (1024 * 1024));
        }
    }

    public class OpenGLInfo
    {
        public string Version { get; set; }
        public string Vendor { get; set; }
        public string Renderer { get; set; }
        public string Extensions { get; set; }
    }
}
