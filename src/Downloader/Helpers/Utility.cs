/*
 * Groups the downloader's helpers: lazily computed machine and installation ids, a file write that
 * creates missing folders, a reachability test over a list of URLs and a check on whether a
 * process id is still alive. Each id is worked out once per process on first read and then cached,
 * so its registry access happens at that point and not when the type loads.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Downloader.Helpers
{
    public static class Utility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Timeout in milliseconds for each URL, so a list of three unreachable URLs can take about
        /// fifteen seconds.
        /// </summary>
        private const int PingTimeout = 5000;

        /// <summary>
        /// Ids of this machine and of this installation.
        /// </summary>
        public static class Info
        {
            private const string InstallIdKey = @"SOFTWARE\" + Program.ProductName;

            /// <summary>
            /// Lazy runs the reader once in a thread-safe way, so every caller in one run sees the
            /// same value.
            /// </summary>
            private static readonly Lazy<string> hwid = new Lazy<string>(ReadHwid);
            private static readonly Lazy<string> installId = new Lazy<string>(ReadInstallId);

            /// <summary>
            /// A hash of the machine's Windows id, or of its name where there is none; the same
            /// on every run.
            /// </summary>
            public static string Hwid
            {
                get { return hwid.Value; }
            }

            /// <summary>
            /// Made on the first run and kept in the user's registry.
            /// </summary>
            public static string InstallId
            {
                get { return installId.Value; }
            }

            private static string ReadHwid()
            {
                // The machine name is the fallback when the registry value is missing or can't be
                // read.
                string machineId = Environment.MachineName;
                try
                {
                    using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        machineId = key?.GetValue("MachineGuid") as string ?? machineId;
                    }
                }
                catch(Exception exc)
                {
                    log.Warn("Can't read the machine id.", exc);
                }

                // MD5 of the UTF-8 bytes gives 16 bytes. BitConverter writes them as "AB-CD-...",
                // and removing the dashes leaves 32 uppercase hex characters.
                using(MD5 md5 = MD5.Create())
                {
                    return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(machineId))).Replace("-", string.Empty);
                }
            }

            private static string ReadInstallId()
            {
                try
                {
                    // CreateSubKey opens the key or creates it, so the first run stores a new GUID
                    // and later runs read the same one back.
                    using(RegistryKey key = Registry.CurrentUser.CreateSubKey(InstallIdKey))
                    {
                        string id = key.GetValue("InstallId") as string;
                        if(string.IsNullOrEmpty(id))
                        {
                            id = Guid.NewGuid().ToString();
                            key.SetValue("InstallId", id);
                        }
                        return id;
                    }
                }
                catch(Exception exc)
                {
                    log.Error("Can't keep the install id.", exc);
                    // When the registry can't be used, the id is random and not stored. Lazy keeps
                    // it for this run only, so the next run gets a different id.
                    return Guid.NewGuid().ToString();
                }
            }
        }

        /// <summary>
        /// Writes the file, creating its folder and replacing what is there.
        /// </summary>
        public static void ForceWriteFile(string path, string text)
        {
            // CreateDirectory does nothing when the folder already exists; WriteAllText replaces
            // any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// True when one of the urls answers, even with an HTTP error.
        /// </summary>
        public static bool NetworkConnectionCheck(string[] urls)
        {
            // URLs are tried in order, and the first that answers ends the loop; a null list gives
            // false.
            foreach(string url in urls ?? new string[0])
            {
                try
                {
                    var request = WebRequest.Create(url.Trim());
                    request.Timeout = PingTimeout;
                    request.GetResponse().Close();
                    return true;
                }
                catch(WebException exc) when (exc.Response != null)
                {
                    // A WebException that carries a response means the server answered with an
                    // error status, which still proves the connection. The response is closed to
                    // release the connection.
                    exc.Response.Close();
                    return true;
                }
                catch(Exception exc)
                {
                    // Timeouts, name-resolution failures and malformed URLs land here, and the
                    // next URL is tried.
                    log.Warn(string.Format("No answer from '{0}'.", url), exc);
                }
            }

            return false;
        }

        public static bool IsProcessRunning(uint pid)
        {
            try
            {
                // GetProcessById throws ArgumentException when no running process has the id,
                // which counts as not running. HasExited covers a process that ended after it was
                // found.
                using(Process process = Process.GetProcessById((int)pid))
                {
                    return !process.HasExited;
                }
            }
            catch(ArgumentException)
            {
                return false;
            }
        }
    }
}
