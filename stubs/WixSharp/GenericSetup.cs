// Stand-in for WixSharp's WixSharp.UI.GenericSetup and for Windows Installer behind it: neither
// is served here. It only checks that the MSI file is there and logs the action it stands for;
// nothing is installed. The real WixSharp assembly can take its place.
using System.IO;
using log4net;

namespace WixSharp.UI
{
    public class GenericSetup
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(GenericSetup));

        private readonly string msiFile;

        public GenericSetup(string msiFile, bool enableLoging = true)
        {
            this.msiFile = msiFile;
        }

        /// <summary>Throws FileNotFoundException when the MSI file is missing.</summary>
        public void StartInstall(string arguments = null)
        {
            Run("install", arguments);
        }

        public void StartRepair(string arguments = null)
        {
            Run("repair", arguments);
        }

        public void StartUninstall(string arguments = null)
        {
            Run("uninstall", arguments);
        }

        private void Run(string action, string arguments)
        {
            if(!File.Exists(msiFile))
            {
                throw new FileNotFoundException("MSI file not found.", msiFile);
            }

            log.Info(string.Format("Windows Installer stand-in: {0} '{1}' {2}", action, msiFile, arguments));
        }
    }
}
