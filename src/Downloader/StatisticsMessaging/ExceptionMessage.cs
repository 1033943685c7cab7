/*
 * Builds an "exception" statistics message whose exception field holds the full ToString text,
 * with type, message and stack trace, percent-escaped. A null exception gives an empty field.
 */
using System;

namespace Downloader.StatisticsMessaging
{
    public class ExceptionMessage : StatisticsMessage
    {
        public ExceptionMessage(string hwid, string installId, string macAddress, string ipAddress, string sourceUrl, bool virtualization, string platform, string version, string emulatorType, Exception exception, string apkPackageName)
            : base("exception")
        {
            AddInstallation(hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, platform, version, emulatorType);
            AddEscaped("exception", exception?.ToString());
            Add("apkPackageName", apkPackageName);
        }
    }
}
