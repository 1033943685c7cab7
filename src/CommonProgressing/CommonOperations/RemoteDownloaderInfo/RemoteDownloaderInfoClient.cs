/*
 * Client side of the remoting link to a running downloader. Connect registers an IPC channel and
 * obtains a proxy for IRemoteDownloaderInfo. Each getter then checks that both the channel and the
 * proxy exist and forwards the call across the process boundary. On failure a getter logs, drops
 * the channel reference and rethrows, except IsQuiteMode, which returns false. Once the channel
 * reference is dropped, every getter throws ApplicationException until Connect assigns a new
 * channel, and Disconnect unregisters the channel when one is held.
 */
using CommonProgressing;
using CommonProgressing.CommonOperations.RemoteDownloaderInfo;
using Downloader;
using log4net;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace CommonProgressing.CommonOperations.RemoteDownloaderInfo
{
    class RemoteDownloaderInfoClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by Connect and cleared by any getter whose remote call fails; null here is what
        /// marks the link as down.
        /// </summary>
        private IChannel channel;
        /// <summary>
        /// Proxy returned by Activator.GetObject; it stays null if channel registration throws in
        /// Connect.
        /// </summary>
        private IRemoteDownloaderInfo remoteDownloader;
        // Creates an IPC channel and register it with channel service.
        public void Connect(int port)
        {
            // Register the channel with ChannelServices
            Hashtable props = new Hashtable();
            props["name"] = "DownloaderInfo";
            // The channel is assigned before the try block, so even when registration fails,
            // channel is non-null and the connection check fails only on the null proxy.
            channel = new IpcChannel(props, null, null);
            
            string endpoint = string.Format("ipc://localhost:{0}/Info", port);
            
            try
            {
                // The proxy obtained below comes from Activator.GetObject, which only builds a
                // transparent proxy and does not contact the server, so an absent downloader shows
                // up as an exception on the first getter call, not here.
                ChannelServices.RegisterChannel(channel, false);

                // Get a proxy to the remote object
                remoteDownloader = (IRemoteDownloaderInfo)Activator.GetObject(typeof(IRemoteDownloaderInfo), endpoint);
                log.Info("Remoting object successfully created.");
            }
            catch(Exception exp)
            {
                // Failures are logged and not rethrown; the caller learns of them only when a
                // later getter finds remoteDownloader null and throws ApplicationException.
                log.Error("Error during establishing connect or creating remote object.", exp);
            }
        }

        public bool IsQuiteMode()
        {
            // Same guard as in every getter: a missing channel or proxy throws
            // ApplicationException before any remote call is tried.
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.IsQuiteMode();
            }
            catch (Exception exp)
            {
                // A failed call drops the channel reference so later calls fail fast at the guard;
                // here the failure is reported as false instead of rethrown, so callers cannot
                // tell it apart from a downloader that is not in that mode.
                log.Error("Can't get mode of remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                return false;
            }
        }

        public int GetProcessId()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetProcessId();
            }
            catch (Exception exp)
            {
                log.Error("Can't get PID of remote Downloader. Possibly Downloader is not running.", exp);
                // Clearing channel makes every later getter throw ApplicationException at the
                // guard; the caught exception is then rethrown to this caller.
                channel = null;
                throw exp;
            }
        }

        public int GetProgressValue()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetProgressValue();
            }
            catch (Exception exp)
            {
                log.Error("Can't get progress from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public Downloader.CommonProgressing.ProgressStatus GetProgressStatus()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                // The status value is produced by the downloader's form at the moment of the call.
                return remoteDownloader.GetProgressStatus();
            }
            catch (Exception exp)
            {
                log.Error("Can't get status from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public string GetStatusText()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetStatusText();
            }
            catch (Exception exp)
            {
                log.Error("Can't get status text from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public string GetDownloadSpeedText()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetDownloadSpeedText();
            }
            catch (Exception exp)
            {
                log.Error("Can't get download speed from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public string GetTimeRemainingText()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetTimeRemainingText();
            }
            catch (Exception exp)
            {
                log.Error("Can't get time remaining from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public ApplicationData GetApplicationData()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                // ApplicationData is marked Serializable rather than derived from
                // MarshalByRefObject, so remoting hands back a copy, and later changes on either
                // side are not shared.
                return remoteDownloader.GetApplicationData();
            }
            catch (Exception exp)
            {
                log.Error("Can't get application Data from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }
        
        public PlayStoreData GetPlaystoreData()
        {
            if (IsConnectionToRemoteDownloaderEstablished() == false)
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetPlaystoreData();
            }
            catch (Exception exp)
            {
                log.Error("Can't get Playstore Data from remote Downloader. Possibly Downloader is not running.", exp);
                channel = null;
                throw exp;
            }
        }

        public void Disconnect()
        {
            try
            {
                // Skipped when channel is null, which is also the state after any getter's remote
                // call has failed.
                if(channel != null)
                {
                    ChannelServices.UnregisterChannel(channel);
                    log.Info("Disconnected from IPC channel.");
                }
            }
            catch(Exception exp)
            {
                // Unregistering errors are logged as warnings and not passed on to the caller.
                log.Warn("Failed to unregistering IPC channel.", exp);
            }
        }

        /// <summary>
        /// Returns true only when Connect has stored both a channel and a proxy and no getter has
        /// since cleared the channel; each missing piece is logged separately.
        /// </summary>
        private bool IsConnectionToRemoteDownloaderEstablished()
        {
            if (channel == null)
            {
                log.Error("Channel is not opened.");
                return false;
            }

            if(remoteDownloader == null)
            {
                log.Error("Remote Downloader is not connected.");
                return false;
            }

            return true;
        }
    }
}
