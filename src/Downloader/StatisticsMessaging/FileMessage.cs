/*
 * Builds a "file" statistics message that carries a whole text file: its type name, the escaped
 * file name, the installation fields and the escaped text read to the end.
 */
using System.IO;

namespace Downloader.StatisticsMessaging
{
    /// <summary>
    /// A file sent with its content, read while other writers (log4net) may still hold it.
    /// </summary>
    public class FileMessage : StatisticsMessage
    {
        public enum UploadFileType
        {
            DownloaderLog,
            InstallLog
        }

        public FileMessage(string filePath, UploadFileType fileType, string hwid, string installId, string macAddress, string ipAddress, string sourceUrl, bool virtualization, string platform, string version, string emulatorType)
            : base("file")
        {
            Add("fileType", fileType);
            AddEscaped("fileName", Path.GetFileName(filePath));
            AddInstallation(hwid, installId, macAddress, ipAddress, sourceUrl, virtualization, platform, version, emulatorType);

            // FileShare.ReadWrite lets the file open while another writer still holds it. A
            // missing file throws FileNotFoundException out of the constructor.
            using(var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using(var reader = new StreamReader(stream))
            {
                AddEscaped("content", reader.ReadToEnd());
            }
        }
    }
}
