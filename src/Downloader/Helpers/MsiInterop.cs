/*
 * Finds an installed program's DisplayVersion by walking the Uninstall subkeys of HKLM and then
 * HKCU, each in its native and WOW6432Node view, and comparing each entry's DisplayName without
 * regard to case. Any registry failure is logged and gives an empty result.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Reflection;

namespace Downloader.Helpers
{
    /// <summary>
    /// Reads the Windows Installer products from the Uninstall entries of the registry.
    /// </summary>
    public static class MsiInterop
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both views are searched because 32-bit installers on 64-bit Windows register under
        /// WOW6432Node. A path that is absent under a root opens as null and is skipped.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// The DisplayVersion of the installed product with that DisplayName, empty when there is
        /// none.
        /// </summary>
        public static string GetProductVersion(string productName)
        {
            try
            {
                // The search returns at the first match, so HKLM wins over HKCU, and the native
                // view wins over WOW6432Node, when a name appears more than once.
                foreach(RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    foreach(string path in UninstallKeys)
                    {
                        using(RegistryKey uninstall = root.OpenSubKey(path))
                        {
                            foreach(string name in uninstall?.GetSubKeyNames() ?? new string[0])
                            {
                                using(RegistryKey product = uninstall.OpenSubKey(name))
                                {
                                    // Entries with no string DisplayName, and subkeys that fail to
                                    // open, compare unequal and are passed over. A null
                                    // productName throws here and ends in the catch.
                                    if(productName.Equals(product?.GetValue("DisplayName") as string, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A match with no DisplayVersion gives empty, the same as
                                        // no match.
                                        return product.GetValue("DisplayVersion") as string ?? string.Empty;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                log.Error(string.Format("Can't read the installed version of '{0}'.", productName), exc);
            }

            return string.Empty;
        }
    }
}
