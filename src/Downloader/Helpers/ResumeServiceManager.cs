/*
 * Prepares and controls the resume service. CopyFiles mirrors the running executable, its .config
 * and the DLLs in its folder into Program.localAppDataTempPath. Stop halts the Windows service
 * named from Program.ProductName unless it is already stopped. Both log failures instead of
 * throwing, so their callers carry on either way.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace Downloader.Helpers
{
    /// <summary>
    /// The resume service starts the downloader again from the resume folder
    /// (Program.localAppDataTempPath) when an install was cut off.
    /// </summary>
    public static class ResumeServiceManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ServiceName = Program.ProductName + "ResumeService";

        /// <summary>
        /// Copies the downloader, its config and the assemblies beside it into the resume folder.
        /// </summary>
        public static void CopyFiles()
        {
            try
            {
                string exe = typeof(Program).Assembly.Location;
                // The resume folder is created first so the copies have a target; an existing
                // folder is left as it is.
                Directory.CreateDirectory(Program.localAppDataTempPath);

                // Only DLLs directly in the executable's folder are copied, not those in its
                // subfolders.
                foreach(string file in Directory.GetFiles(Path.GetDirectoryName(exe), "*.dll"))
                {
                    CopyFile(file);
                }
                CopyFile(exe);
                CopyFile(exe + ".config");
            }
            catch(Exception exc)
            {
                // A failure part way through ends the copying and leaves the files copied so far
                // in place.
                log.Error("Can't copy the downloader's files into the resume folder.", exc);
            }
        }

        public static void Stop()
        {
            try
            {
                using(var service = new ServiceController(ServiceName))
                {
                    // Stop is only requested when the service is not already stopped; a missing
                    // service throws and is logged.
                    if(service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        log.Info("Resume service is stopped.");
                    }
                }
            }
            catch(Exception exc)
            {
                log.Error("Can't stop the resume service.", exc);
            }
        }

        private static void CopyFile(string file)
        {
            // A missing source file, such as an absent .config, is skipped; an existing target
            // file is overwritten.
            if(File.Exists(file))
            {
                File.Copy(file, Path.Combine(Program.localAppDataTempPath, Path.GetFileName(file)), true);
            }
        }
    }
}
