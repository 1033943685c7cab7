/*
 * Describes the delivered app and how it is presented: package and APK details, branding, emulator
 * key bindings and commands, windows and shortcuts, and idle timeouts. Every type here is
 * Serializable, so instances can be handed to other processes by value, as
 * RemoteDownloaderInfo.GetApplicationData does. Every member is a plain auto-property with no
 * checks, so any reference-typed member may be null.
 */
using System;
using System.Collections.Generic;

namespace Downloader
{
    [Serializable]
    public class ApplicationData : ApplicationDataBase
    {
        public string ApkPackageName { get; set; }
        public string ApkUrl { get; set; }
        public string Orientation { get; set; }
        public string ApkImageUrl { get; set; }
        public string SiteName { get; set; }
        public string AppName { get; set; }
        public string Publisher { get; set; }
        public string TrademarkString { get; set; }
        public bool NeedGoogleAccount { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes or verifies the hash.
        /// </summary>
        public string MD5Hash { get; set; }
        public string ReferrerUrl { get; set; }
        public string Gpu { get; set; }
        /// <summary>
        /// This member and the lists inside EmulatorOption are reference types that stay null until
        /// something assigns them.
        /// </summary>
        public EmulatorOption EmulatorOptions { get; set; }
        public List<string> EmulatorCommands { get; set; }
        public OpenWindowOnClose OpenWindowOnClose { get; set; }
        public UrlShortcut UrlShortcut { get; set; }
        public WebBrowserOption WebBrowserOptions { get; set; }
        public IdleOption IdleOptions { get; set; }
    }

    [Serializable]
    public class EmulatorOption
    {
        public List<KeyBindingSwipe> KeyBindingSwipes { get; set; }
        public List<KeyBindingTap> KeyBindingTaps { get; set; }
        public List<KeyBindingsJoy> KeyBindingsJoy { get; set; }
        public List<KeyBindingsTilt> KeyBindingsTilt { get; set; }
        public List<KeyBindingsMultiTouch> KeyBindingsMultiTouch { get; set; }
        /// <summary>
        /// Nullable, so an absent size can be told apart from zero.
        /// </summary>
        public int? KeyBindingsSizeH { get; set; }
        public int? KeyBindingsSizeW { get; set; }
    }

    [Serializable]
    public class KeyBindingSwipe
    {
        public string Key { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Coordinates are stored as given; nothing here checks their range or order.
        /// </summary>
        public int X1 { get; set; }
        public int X2 { get; set; }
        public int Y1 { get; set; }
        public int Y2 { get; set; }
    }

    [Serializable]
    public class KeyBindingTap
    {
        public string Key { get; set; }
        public string Description { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    [Serializable]
    public class KeyBindingsJoy
    {
        public string KeyUp { get; set; }
        public string KeyUpDescription { get; set; }
        public string KeyDown { get; set; }
        public string KeyDownDescription { get; set; }
        public string KeyLeft { get; set; }
        public string KeyLeftDescription { get; set; }
        public string KeyRight { get; set; }
        public string KeyRightDescription { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Radius { get; set; }
    }

    [Serializable]
    public class KeyBindingsTilt
    {
        public string KeyDown { get; set; }
        public string KeyLeft { get; set; }
        public string KeyRight { get; set; }
        public string KeyUp { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    [Serializable]
    public class KeyBindingsMultiTouch
    {
        public string Description { get; set; }
        /// <summary>
        /// HoldType and MultiTouchType are free strings, not enums, so unknown values are not
        /// rejected here.
        /// </summary>
        public string HoldType { get; set; }
        public string Key { get; set; }
        public string MultiTouchType { get; set; }
    }

    [Serializable]
    public class OpenWindowOnClose
    {
        public string Url { get; set; }
        /// <summary>
        /// WindowMode is an enum, so an unset Mode holds its zero value rather than null.
        /// </summary>
        public WindowMode Mode { get; set; }
    }

    [Serializable]
    public class UrlShortcut
    {
        public string Caption { get; set; }
        public string Url { get; set; }
        public string IconUrl { get; set; }
    }

    [Serializable]
    public class WebBrowserOption
    {
        public string Url { get; set; }
        /// <summary>
        /// Location and size are plain integers that default to 0 when unset.
        /// </summary>
        public int LocationX { get; set; }
        public int LocationY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    [Serializable]
    public class IdleOption
    {
        /// <summary>
        /// Both timeouts are whole seconds and default to 0 when unset.
        /// </summary>
        public int IdleUserTimeoutSeconds { get; set; }
        public int InactiveWindowTimeoutSeconds { get; set; }
    }
}
