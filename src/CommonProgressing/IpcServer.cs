/*
 * Opens a .NET Remoting IPC channel for the given port and publishes two SingleCall services,
 * "Progressing" and "Info", that clients reach by URI. Any failure is logged and swallowed, so
 * callers get no signal.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

using CommonProgressing.CommonOperations.RemoteDownloaderInfo;

using log4net;


namespace CommonProgressing
{
	public class IpcServer
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void StartListening(Int32 port)
		{
			log.Info(String.Format("Starting listening on port: {0}.", port));

			try
			{
				IpcChannel serverChannel = new IpcChannel(new Hashtable()
				{
					["portName"] = string.Format("localhost:{0}", port),
					["authorizedGroup"] = WindowsIdentity.GetCurrent().Name
				}, null, null);

				ChannelServices.RegisterChannel(serverChannel, false);
				// SingleCall creates a new object for every call, so no state survives between
				// calls.
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(CommonProgress), "Progressing", WellKnownObjectMode.SingleCall);
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteDownloaderInfo), "Info", WellKnownObjectMode.SingleCall);
			}
			catch (Exception ex)
			{
				log.Error("Can't register channel of IpcServer.", ex);
			}
		}
	}
}
