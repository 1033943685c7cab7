namespace Downloader.CommonProgressing
{
    /// <summary>
    /// States of the window's work, read over IPC by a view-only instance.
    /// </summary>
    public enum ProgressStatus
    {
        Initializing,
        Downloading,
        Installing,
        WaitingForUserLogin,
        Done,
        Failed
    }
}
