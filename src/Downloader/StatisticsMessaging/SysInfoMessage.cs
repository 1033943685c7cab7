/*
 * Builds a "sysinfo" statistics message from ids and system-report strings. The hwid, MAC, IP,
 * version, installId and emulatorType values go in as given. All other text values are
 * percent-escaped with Uri.EscapeDataString, so spaces or '&' can't break the query. A null value
 * becomes an empty field.
 */
namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// The system report; its text values come unescaped from SysInfo and are escaped here.
    /// </summary>
    public class SysInfoMessage : StatisticsMessage
    {
        public SysInfoMessage(string hwid, string macAddress, string ipAddress, string version, string installId, string cpu, string cpuUsage, string os, string osArchitecture, string ram, string ramFree, string hddFreeSpace, string dotNetVersions, string gpu, string haxmData, string virtualizationData, string bandwidth, string emulatorType, string openGLVersion, string openGLVendor, string openGLRenderer, string openGLExtensions)
            : base("sysinfo")
        {
            Add("hwid", hwid);
            Add("macAddress", macAddress);
            Add("ipAddress", ipAddress);
            Add("version", version);
            Add("installId", installId);
            // For example, a value of "a b&c" is sent as "a%20b%26c".
            AddEscaped("cpu", cpu);
            AddEscaped("cpuUsage", cpuUsage);
            AddEscaped("os", os);
            AddEscaped("osArchitecture", osArchitecture);
            AddEscaped("ram", ram);
            AddEscaped("ramFree", ramFree);
            AddEscaped("hddFreeSpace", hddFreeSpace);
            AddEscaped("dotNetVersions", dotNetVersions);
            AddEscaped("gpu", gpu);
            AddEscaped("haxmData", haxmData);
            AddEscaped("virtualizationData", virtualizationData);
            AddEscaped("bandwidth", bandwidth);
            Add("emulatorType", emulatorType);
            AddEscaped("openGLVersion", openGLVersion);
            AddEscaped("openGLVendor", openGLVendor);
            AddEscaped("openGLRenderer", openGLRenderer);
            AddEscaped("openGLExtensions", openGLExtensions);
        }
    }
}
