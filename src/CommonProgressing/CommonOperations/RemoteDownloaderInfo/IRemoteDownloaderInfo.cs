using Downloader;

namespace CommonProgressing.CommonOperations.RemoteDownloaderInfo
{
    /// <summary>
    /// What a running downloader tells another one over IPC.
    /// </summary>
    public interface IRemoteDownloaderInfo
    {
        int GetProcessId();
        int GetProgressValue();
        bool IsQuiteMode();
        ApplicationData GetApplicationData();
        PlayStoreData GetPlaystoreData();
        Downloader.CommonProgressing.ProgressStatus GetProgressStatus();
        string GetStatusText();
        string GetDownloadSpeedText();
        string GetTimeRemainingText();
    }
}
