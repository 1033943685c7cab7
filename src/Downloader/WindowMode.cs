namespace Downloader
{
    /// <summary>
    /// How the window of OpenWindowOnClose is opened.
    /// </summary>
    public enum WindowMode
    {
        Normal,
        Maximized,
        FullScreen
    }
}
