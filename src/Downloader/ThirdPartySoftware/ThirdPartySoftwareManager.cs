namespace Downloader.ThirdPartySoftware
{
    /// <summary>
    /// Created once installation starts; it has no work of its own yet.
    /// </summary>
    public class ThirdPartySoftwareManager
    {
    }
}
