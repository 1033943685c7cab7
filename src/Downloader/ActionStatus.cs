/*
 * Collects identifying data about this install and machine once, then sends each status,
 * system-info, exception or file report to every registered messaging queue. Initialize must run
 * first: it stores the identifiers in static fields, looks up the MAC and IPv4 addresses, then
 * builds and starts the queues. Until then the queue list is empty and the Send methods do
 * nothing. Stop waits for the configured quit delay, then stops every queue.
 */
using Downloader.StatisticsMessaging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Downloader
{
    public static class ActionStatus
    {
        public static void SendStatus(Status status)
        {
            // Every message is stamped with the same static identifiers and a fixed "Windows"
            // platform string; fields that Initialize did not set stay string.Empty.
            var actionMessage = new ActionMessage(hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, "Windows", version, emulatorType, status, apkPackageName);

            messagingQueues.ForEach(x => x.Send(actionMessage));
        }

        public static void SendSysInfo(SysInfo sysInfo, string haxmData, string virtualizationData, string bandwidth)
        {
            // The null-conditional reads let a null sysInfo, or a null OpenGLInfo inside it,
            // produce null fields instead of an exception.
            var sysInfoMessage = new SysInfoMessage(hwid, macAddress, ipAddress, version, installId, sysInfo?.CPU, sysInfo?.CPUUsage, sysInfo?.OS, sysInfo?.OSArchitecture, sysInfo?.RAM, sysInfo?.RAMFree, sysInfo?.HDDFreeSpace, sysInfo?.DotNetVersions, sysInfo?.GPU, haxmData, virtualizationData, bandwidth, emulatorType, sysInfo?.OpenGLInfo?.Version, sysInfo?.OpenGLInfo?.Vendor, sysInfo?.OpenGLInfo?.Renderer, sysInfo?.OpenGLInfo?.Extensions);

            messagingQueues.ForEach(x => x.Send(sysInfoMessage));
        }

        public static void SendException(Exception exp)
        {
            var exceptionMessage = new ExceptionMessage(hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, "Windows", version, emulatorType, exp, apkPackageName);

            messagingQueues.ForEach(x => x.Send(exceptionMessage));
        }

        public static void SendFile(string filePath, FileMessage.UploadFileType fileType) 
        {
            var fileMessage = new FileMessage(filePath, fileType, hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, "Windows", version, emulatorType);

            messagingQueues.ForEach(x => x.Send(fileMessage));
        }

       
        /// <summary>
        /// Each call appends new queues to the shared list without removing earlier ones, so every
        /// later message goes to all of them.
        /// </summary>
        public static void Initialize(string instId, string downloaderVersion, string referrerUrl, bool virtualizationEnabled, string _hwid, string emuType, string packageName)
        {
            installId = instId;
            version = downloaderVersion;
            // A null or empty value leaves the field as it was, string.Empty by default; other
            // values are percent-escaped, so a referrer of "a b" is stored as "a%20b". hwid and
            // the remaining arguments are stored unescaped.
            if (!string.IsNullOrEmpty(referrerUrl))
                sourceUrl = Uri.EscapeDataString(referrerUrl);
            virtualization = virtualizationEnabled;
            hwid = _hwid;
            if (!string.IsNullOrEmpty(emuType))
                emulatorType = Uri.EscapeDataString(emuType);
            if (!string.IsNullOrEmpty(packageName))
                apkPackageName = Uri.EscapeDataString(packageName);

            GetMacAndIpAddress();

            var logglyQueue = new LogglyQueue();
            // The LogglyQueue is configured from the log4net section of the application config;
            // when that lookup returns null, only the statistics queue is added.
            logglyQueue = logglyQueue.GetLogglyQueue(System.Configuration.ConfigurationManager.GetSection("log4net") as System.Xml.XmlElement);

            var statisticsQueue = new StatisticsQueue();
            statisticsQueue.Url = statisticsUrl;
            if(logglyQueue != null)
                messagingQueues.Add(logglyQueue);
            messagingQueues.Add(statisticsQueue);

            // Source is set on each queue before any of them is started.
            messagingQueues.ForEach(x => x.Source = "Downloader");
            messagingQueues.ForEach(x => x.Start());
        }

        public static void Stop()
        {
            // The quit delay gives queued messages time to go out before the queues stop.
            System.Threading.Thread.Sleep(Program.DownloaderQuitDelay);
            messagingQueues.ForEach(x => x.Stop());
        }

        /// <summary>
        /// Takes the first interface that is up, is Ethernet or Wi-Fi, and has a first gateway
        /// address other than empty or 0.0.0.0. It records that interface's MAC, then its first
        /// IPv4 unicast address, and stops there. A matching interface without an IPv4 address
        /// still overwrites macAddress, and the loop moves on. On an exception the fields keep what
        /// they held and the error is logged.
        /// </summary>
        private static void GetMacAndIpAddress()
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    var gateway = nic.GetIPProperties().GatewayAddresses?.FirstOrDefault()?.Address?.ToString();

                    if (!string.IsNullOrEmpty(gateway) && gateway != "0.0.0.0"
                        && nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                            || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        {
                            // PhysicalAddress.ToString gives hex digits without separators, such
                            // as 001122AABBCC.
                            macAddress = nic.GetPhysicalAddress().ToString();
                            foreach (var item in nic.GetIPProperties().UnicastAddresses)
                            {
                                if (item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    ipAddress = item.Address.ToString();
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                log.Error(exp);
            }
        }

        internal static string GetISODateString()
        {
            // Formats the current UTC time in a culture-independent ISO 8601 form with
            // milliseconds, then escapes it, so each colon becomes %3A.
            return Uri.EscapeDataString(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static List<StatisticsMessagingQueue> messagingQueues = new List<StatisticsMessagingQueue>();

        /// <summary>
        /// Read from the StatisticsUrl app setting, with a built-in fallback when the setting is
        /// missing.
        /// </summary>
        private static string statisticsUrl = System.Configuration.ConfigurationManager.AppSettings["StatisticsUrl"] ?? "http://telemetry.example";

        private static string hwid = string.Empty;
        private static string macAddress = string.Empty;
        private static string ipAddress = string.Empty;
        private static string version = string.Empty;
        private static string sourceUrl = string.Empty;
        private static string installId = string.Empty;
        private static string emulatorType = string.Empty;
        private static string apkPackageName = string.Empty;
        private static bool virtualization = false;
    }
}
