/*
 * Wraps an MSI package in WixSharp's GenericSetup so that install, repair and uninstall each start
 * with the CUSTOM_UI=true property passed to the installer.
 */
using WixSharp.UI;

namespace CommonProgressing.ExternalMsi
{
    class ManagedMsiSetup : GenericSetup
    {
        public ManagedMsiSetup(string msiFile, bool enableLoging = true) : base(msiFile, enableLoging) { }

        public void StartInstall()
        {
            StartInstall("CUSTOM_UI=true");
        }

        public void StartRepair()
        {
            StartRepair("CUSTOM_UI=true");
        }

        public void StartUnInstall()
        {
            StartUninstall("CUSTOM_UI=true");
        }
    }
}
