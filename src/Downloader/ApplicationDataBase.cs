/*
 * Holds the fields shared by ApplicationData and PlayStoreData: terms-of-service settings, an
 * inactive flag, and icon, image, video and JSON URLs. It is Serializable so its subclasses can
 * cross process boundaries by value.
 */
using System;

namespace Downloader
{
    [Serializable]
    public class ApplicationDataBase
    {
        public bool TermsOfServiceEnabled { get; set; }
        public string TermsOfServiceUrl { get; set; }
        public bool Inactive { get; set; }
        public string IconUrl { get; set; }
        public string UrlJson { get; set; }
        public string LoginScreenPicture { get; set; }
        public string GameIntroVideoUrl { get; set; }
        public string DownloaderImageUrl { get; set; }
    }
}
