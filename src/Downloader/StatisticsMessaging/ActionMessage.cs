/*
 * Builds an "action" statistics message: the shared installation fields, then the Status written
 * as its enum name, then the APK package name. The last two are added without escaping.
 */
namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// A reported step (Status) of the downloader.
    /// </summary>
    public class ActionMessage : StatisticsMessage
    {
        public ActionMessage(string hwid, string installId, string macAddress, string ipAddress, string sourceUrl, bool virtualization, string platform, string version, string emulatorType, Status status, string apkPackageName)
            : base("action")
        {
            AddInstallation(hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, platform, version, emulatorType);
            Add("status", status);
            Add("apkPackageName", apkPackageName);
        }
    }
}
