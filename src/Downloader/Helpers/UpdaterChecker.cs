/*
 * Keeps the updater Windows service, named from Program.ProductName, running: it logs the current
 * status and starts the service only when it is fully stopped. A service in a pending state is
 * left alone, and errors such as a missing service are only logged.
 */
using log4net;
using System;
using System.Reflection;
using System.ServiceProcess;

namespace Downloader.Helpers
{
    public static class UpdaterChecker
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ServiceName = Program.ProductName + "UpdaterService";

        /// <summary>
        /// Starts the updater service when it is stopped.
        /// </summary>
        public static void CheckUpdaterService()
        {
            try
            {
                using(var service = new ServiceController(ServiceName))
                {
                    log.Info(string.Format("Updater service status: {0}.", service.Status));
                    if(service.Status == ServiceControllerStatus.Stopped)
                    {
                        // Start returns without waiting for the service to reach Running.
                        service.Start();
                        log.Info("Updater service is started.");
                    }
                }
            }
            catch(Exception exc)
            {
                log.Error("Can't check the updater service.", exc);
            }
        }
    }
}
