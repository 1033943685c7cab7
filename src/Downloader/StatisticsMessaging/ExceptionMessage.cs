using System;

namespace Downloader.StatisticsMessaging
{
    public class ExceptionMessage : StatisticsMessage
    {
        public ExceptionMessage(string hwid, string installId, string macAddress, string ipAddress, string sourceUrl, bool virtualization, string platform, string version, string emulatorType, Exception exception, string apkPackageName)
            : base("exception")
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
            AddEscaped("exception", exception?.ToString());
            Add("apkPackageName", apkPackageName);
        }
    }
}
