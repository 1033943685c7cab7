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
            Add("hwid", hwid);
            Add("installId", installId);
            Add("macAddress", macAddress);
            Add("ipAddress", ipAddress);
            Add("sourceUrl", sourceUrl);
            Add("virtualization", virtualization);
            Add("platform", platform);
            Add("version", version);
            Add("emulatorType", emulatorType);
            Add("status", status);
            Add("apkPackageName", apkPackageName);
        }
    }
}
