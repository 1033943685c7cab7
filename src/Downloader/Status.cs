namespace Downloader
{
    /// <summary>
    /// Steps of the downloader that are reported to the statistics servers.
    /// </summary>
    public enum Status
    {
        GeneralError,
        DownloaderInitialization,
        DownloaderEnterSilentMode,
        DownloadStarted,
        DownloadCompleted,
        DownloadFailed,
        InstallStarted,
        InstallCompleted,
        InstallFailed
    }
}
