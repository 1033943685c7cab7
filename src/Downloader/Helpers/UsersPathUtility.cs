/*
 * Resolves folders of the account the process runs as through Environment.GetFolderPath. The temp
 * path is built under local application data rather than taken from the TEMP variable.
 */
using System;
using System.IO;

namespace Downloader.Helpers
{
    /// <summary>
    /// Folders of the logged-in user.
    /// </summary>
    public static class UsersPathUtility
    {
        public static string GetLoggedUserLocalApplicationDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string GetLoggedUserLocalApplicationDataTempPath()
        {
            // For example, C:\Users\name\AppData\Local gives C:\Users\name\AppData\Local\Temp.
            return Path.Combine(GetLoggedUserLocalApplicationDataPath(), "Temp");
        }

        public static string GetLoggedUserProfilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public static string GetLoggedUserDesktopPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
    }
}
