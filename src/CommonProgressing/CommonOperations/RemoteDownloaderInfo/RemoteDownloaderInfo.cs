/*
 * Exposes the running downloader's live state to other processes through .NET Remoting. Because
 * the class is a MarshalByRefObject, each call made on a client proxy runs here, in the hosting
 * process. Every getter reads current values at call time from the static state of
 * Downloader.Program, its form or the ProgressDispatcher singleton, so nothing is cached in this
 * object.
 */
using CommonProgressing.CommonOperations.RemoteDownloaderInfo;
using Downloader;
using System.Diagnostics;

namespace CommonProgressing.CommonOperations.RemoteDownloaderInfo
{
    public class RemoteDownloaderInfo : System.MarshalByRefObject, IRemoteDownloaderInfo
    {
        public int GetProcessId()
        {
            // Reports the hosting process's id, which lets a client tell which process serves it.
            return Process.GetCurrentProcess().Id;
        }

        public int GetProgressValue()
        {
            return ProgressDispatcher.Instance.ProgressValue;
        }

        public bool IsQuiteMode()
        {
            return Downloader.Program.isQuietMode;
        }

        public ApplicationData GetApplicationData()
        {
            return Downloader.Program.applicationData;
        }

        public PlayStoreData GetPlaystoreData()
        {
            return Downloader.Program.playStoreData;
        }

        public Downloader.CommonProgressing.ProgressStatus GetProgressStatus()
        {
            return Downloader.Program.form.ProgressStatus;
        }

        public string GetStatusText()
        {
            return Downloader.Program.form.GetStatusText();
        }

        public string GetDownloadSpeedText()
        {
             return Downloader.Program.form.GetDownloadSpeedText();
        }

        public string GetTimeRemainingText()
        {
            return Downloader.Program.form.GetTimeRemainingText();
        }
    }
}
