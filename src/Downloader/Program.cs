/*
 * Runs an installer front end. It reads app settings and command-line arguments, moves log files
 * under the user's local data folder, and uses a machine-wide named mutex so only one instance
 * installs at a time. An instance that cannot take the mutex connects over IPC on a fixed port to
 * the one that holds it, and mirrors that instance's progress in a view-only window until it
 * finishes or exits. The owning instance fetches the game and Play Store JSON descriptors with
 * retries, waits for a network connection, resolves the MSI URL from a JSON endpoint, and opens
 * the main window. Install then downloads the MSI, reports system, virtualization and haxm data,
 * and runs the MSI. Main and Initialization fill the static fields before the window opens;
 * Install and the download code read them afterwards.
 */
using CommonProgressing.ExternalMsi;
using Downloader.CommonProgressing;
using Downloader.ThirdPartySoftware;
using Downloader.Helpers;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace Downloader
{
    static partial class Program
    {
        #region Externals

        /// <summary>
        /// Kernel32 entry point that IsVirtualizationEnabled uses on systems other than Windows 7,
        /// passing a feature number and getting back whether the processor reports it.
        /// </summary>
        [DllImport("Kernel32")]
        private static extern bool IsProcessorFeaturePresent(uint feature);

        #endregion

        #region Constants

        /// <summary>
        /// Logger named after the declaring type. Main sets its global "pid" property and the
        /// properties from SetLogglyProperties, so every entry written through this logger carries
        /// them.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const string ProductName = "BelvoTo";
        public const string ProductVersion = "1.0.0.0";
        public const int EstimationTimeout = 40000;
        public const string DotNetFramework451Url = "http://downloads.example/installer/NDP451-KB2858728-x86-x64-AllOS-ENU.exe";
        /// <summary>
        /// Address of the JSON document that GetMsiUrl queries for the MSI download URL. If the key
        /// is missing this is null, and the request fails and is logged.
        /// </summary>
        public static readonly string InstallerUrl = ConfigurationManager.AppSettings["InstallerUrl"];
        /// <summary>
        /// Stays empty until DownloadMsi completes; Install sends it with the system report
        /// whatever its value, so it is empty whenever the download was skipped or failed.
        /// </summary>
        private static string bandwidth = string.Empty;
        public static string gameJsonFilePath = string.Empty;
        public static string playStoreJsonFilePath = string.Empty;
        public static ApplicationData applicationData = null;
        public static PlayStoreData playStoreData = null;
        public static bool haxmInstalled = false;
        public static string haxmData = string.Empty;
        public static string virtualizationData = string.Empty;
        public static string sUrl = string.Empty;
        public static string installId = string.Empty;
        /// <summary>
        /// Default is the logged-in user's local data path; the fifth command-line argument
        /// replaces it. Logs, the game JSON and playstore.json are all written below it.
        /// </summary>
        public static string localAppDataPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataPath(), "BelvoTo"); //the current user's local appdata path
        /// <summary>
        /// Folder that DownloadMsi creates and saves the MSI into. The second command-line argument
        /// replaces it.
        /// </summary>
        public static string localAppDataTempPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataTempPath(), "BelvoTo_resume"); //the current user's local appdata/Local/Temp path
        public static string profileUserPath = UsersPathUtility.GetLoggedUserProfilePath(); //the logged in user's profile
        public static string desktopUserPath = UsersPathUtility.GetLoggedUserDesktopPath(); ////the logged in user's desktop
        public static string hwid = string.Empty;
        public static bool isPlayStoreLaunching = false;
        public static bool isQuietMode = false;
        public static bool emulatorInstalled = false;
        /// <summary>
        /// Decides which MSI URL GetMsiUrl picks and which havtool build IsVirtualizationEnabled
        /// runs.
        /// </summary>
        public static bool is64OS = Wow.Is64BitOperatingSystem;
        public static string installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BelvoTo");
        public static MainForm form;
        /// <summary>
        /// Used by TryReadApplicationData, which allows retryCount + 1 attempts; a numeric
        /// RetryCount setting replaces the default of 5.
        /// </summary>
        public static int retryCount = 5;
        /// <summary>
        /// volatile because Install writes it on its worker thread, so other threads see the
        /// current value without caching it.
        /// </summary>
        public static volatile bool isMSIRunning = false;
        public static bool isMSINeedResume = false;
        public static string emulatorType = string.Empty;
        /// <summary>
        /// Main overwrites this default with the SilentMode setting, which is null when the key is
        /// missing. Here it is only logged.
        /// </summary>
        public static string silentMode = "InstallApp";
        public static string silentModeArg = string.Empty;
        public static string msiUrl = string.Empty;
        public static string apkPackageName = string.Empty;

        public static ThirdPartySoftwareManager thirdPartySoftwareManager;

        /// <summary>
        /// Forms the machine-wide mutex name in Main, so every instance on the machine contends for
        /// the same object.
        /// </summary>
        private const string APPGUID = "DD508370-31EB-4AC3-BE0D-58FBCBCD7BF9";

        /// <summary>
        /// Same port for the IPC server started by the owning instance and for the client a second
        /// instance connects with; the two must match.
        /// </summary>
        private const int DownloaderStatePort = 9090;
        /// <summary>
        /// Milliseconds between polls of the remote instance in InterfaceLoop.
        /// </summary>
        private const int UpdateRemoteDownloaderStatusInterval = 500;
        /// <summary>
        /// Milliseconds Main sleeps before quitting on a configuration or initialization failure.
        /// </summary>
        internal const int DownloaderQuitDelay = 8000;

        /// <summary>
        /// Set only in a second instance that runs in view-only mode; InterfaceLoop reads progress
        /// through it.
        /// </summary>
        public static global::CommonProgressing.CommonOperations.RemoteDownloaderInfo.RemoteDownloaderInfoClient remoteProgressClient;

        public static string gameJsonUrl;
        public static string playstoreJsonUrl;

        public static bool isCommonApp = false;
        public static string defaultUrl = string.Empty;

        /// <summary>
        /// Held in a static field so CurrentDomain_UnhandledException can release it. Main creates
        /// it without taking ownership and takes it later with WaitOne.
        /// </summary>
        private static Mutex mutex;

        #endregion

        #region Variables for virtualization

        /// <summary>
        /// Filled by DetectVirtualization before Initialization passes it to
        /// ActionStatus.Initialize.
        /// </summary>
        public static bool isVirtualizationEnabled;
        public static SysInfo sysInfo;

        #endregion

        #region Main
        
        /// <summary>
        /// Windows Forms and MessageBox need the single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Logging is configured first so argument parsing and the steps after it are logged.
            XmlConfigurator.Configure(); //log

            // Adds the process id to every log entry through log4net's global context.
            GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            log.InfoFormat("--------------- Downloader started v. {0} ---------------", Application.ProductVersion);

            if(args.Length != 0)
            {
                // Parsed before the log folder is set, because the fifth argument can change
                // localAppDataPath, which decides where the logs go.
                ArgsConfig(args);//Passed Arguments
            }

            ConfigureLog4NetFilePathToCurrentUserAppdata("logs");

            // The "Global\" prefix puts the name in the machine-wide namespace, so instances in
            // different user sessions also see each other. Creating it does not take ownership;
            // WaitOne does that further down.
            using(mutex = new Mutex(false, "Global\\" + APPGUID))
            {               
                //Catch exceptions
                Application.ThreadException += new ThreadExceptionEventHandler(MainForm.UIThreadException);
                // Takes effect only if called before any window is created, which is why it comes
                // ahead of MainForm. It routes UI-thread exceptions to the ThreadException handler
                // above.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // A missing GameUrl or PlayStoreUrl key gives null. The process continues as long
                // as at least one of the two is set.
                gameJsonUrl = ConfigurationManager.AppSettings["GameUrl"];
                playstoreJsonUrl = ConfigurationManager.AppSettings["PlayStoreUrl"];
                // EmulatorType and CommonApp are required: a missing key makes ToString throw, and
                // bool.Parse accepts only "true" or "false" in any letter case.
                emulatorType = ConfigurationManager.AppSettings["EmulatorType"].ToString();
                isCommonApp = bool.Parse(ConfigurationManager.AppSettings["CommonApp"].ToString());
                defaultUrl = ConfigurationManager.AppSettings["DefaultUrl"] ?? string.Empty;

                // A missing or non-numeric RetryCount keeps the default of 5.
                if(int.TryParse(ConfigurationManager.AppSettings["RetryCount"], out int configuredRetryCount))
                {
                    retryCount = configuredRetryCount;
                }

                silentMode = ConfigurationManager.AppSettings["SilentMode"];
                silentModeArg = ConfigurationManager.AppSettings["SilentModeArg"];

                // Runs before the JSON is read, so apkPackageName is still empty here;
                // SetApkPackageName updates the property once a descriptor is loaded.
                SetLogglyProperties();

                // The process quits if neither descriptor can be fetched. The mutex is not owned
                // yet, so there is nothing to release.
                if(string.IsNullOrEmpty(gameJsonUrl) && string.IsNullOrEmpty(playstoreJsonUrl))
                {
                    log.Error("Game's json urls are not specified, quit.");
                    Thread.Sleep(DownloaderQuitDelay);
                    return;
                }

                // Copied into static fields that Initialization later passes to
                // ActionStatus.Initialize.
                PrepareHWIDAndInstallId();

                sysInfo = new SysInfo(isQuietMode);
                DetectVirtualization(sysInfo);

                // In common-app mode the game URL is a template. CommonAppData must initialize
                // first and supply the values that ParseTemplateUrl fills in.
                if(!string.IsNullOrEmpty(gameJsonUrl) && isCommonApp)
                {
                    if(!CommonAppData.Initialize())
                    {
                        log.Error("Failed to initialize common application.");

                        if(!isQuietMode)
                        {
                            MessageBox.Show("Failed to initialize application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        return;
                    }

                    gameJsonUrl = CommonAppData.ParseTemplateUrl(gameJsonUrl);
                }

                // A zero timeout makes this a test and return at once. If it returns false,
                // another process owns the mutex and is installing.
                if(!mutex.WaitOne(0, false))
                {
                    if(isQuietMode)
                    {
                        // A quiet instance has no window to show progress in, so it just exits.
                        log.Warn("Can not start Downloader in Quiet mode when another installation in progress.");

                        return;
                    }
                    else
                    {
                        try
                        {
                            remoteProgressClient = new global::CommonProgressing.CommonOperations.RemoteDownloaderInfo.RemoteDownloaderInfoClient();
                            // Connects to the IPC server that the owning instance starts on the
                            // same port. A TimeoutException here is handled by the first catch
                            // below.
                            remoteProgressClient.Connect(DownloaderStatePort);

                            // When the running instance has a window of its own, this one only
                            // tells the user and exits once the box is dismissed. A quiet running
                            // instance gets a view-only window here instead.
                            if(!remoteProgressClient.IsQuiteMode())
                            {
                                if(MessageBox.Show("BelvoToLauncher currently is installing. Please wait!", "Message", MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK)
                                {
                                    log.Warn("Can not start Downloader when another instance running in not Silent mode.");
                                    return;
                                }
                            }

                            // The remote PID lets InterfaceLoop detect when the owning instance
                            // exits.
                            uint remoteDownloaderPid = (uint)remoteProgressClient.GetProcessId();
                            log.Debug(string.Format("Detected another instance of Downloader with PID='{0}'.", remoteDownloaderPid));

                            // Taken from the running instance rather than downloaded again, so
                            // this process shows the same application as the one doing the work.
                            applicationData = remoteProgressClient.GetApplicationData();
                            playStoreData = remoteProgressClient.GetPlaystoreData();
                            log.Debug("Application data and Play Store data have been read from another instance of Downloader.");
                            SetApkPackageName(applicationData);

                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);

                            // MainForm(true) is the view-only window. Its progress comes from
                            // InterfaceLoop on a background thread, so that thread cannot keep the
                            // process alive after the window closes.
                            form = new MainForm(true);
                            log.Debug("Downloader interface form has been created.");

                            var interfaceLoopThread = new Thread(() => InterfaceLoop(remoteDownloaderPid))
                            {
                                IsBackground = true
                            };
                            interfaceLoopThread.Start();
                            log.Debug("Downloader starting in interface mode.");

                            Application.Run(form);

                            return;
                        }

                        catch(System.TimeoutException exc)
                        {
                            log.Error(exc);
                            log.Warn("Another instance already running!");
                            if(!isQuietMode)
                            {
                                MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            return;
                        }

                        catch(Exception exc)
                        {
                            log.Error(exc);
                            log.Warn("Another instance already running!");
                            if(!isQuietMode)
                            {
                                MessageBox.Show("Another instance already running!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            return;
                        }
                    }
                }

                // Later relative paths, such as the helper tools, resolve against the executable's
                // folder.
                Directory.SetCurrentDirectory(Application.StartupPath);
                log.Debug("Current directory: " + Application.StartupPath);

                if(!string.IsNullOrEmpty(gameJsonUrl))
                {
                    // The local copy keeps only the file name from the URL and is stored under
                    // localAppDataPath.
                    gameJsonFilePath = Path.Combine(localAppDataPath, Path.GetFileName(gameJsonUrl));
                    log.Debug(string.Format("Path to Game json file: {0}", gameJsonFilePath));

                    // Null after all attempts, or after the user dismisses the error box, ends the
                    // run. The mutex is owned now, so it is released first.
                    applicationData = TryReadApplicationData<ApplicationData>(gameJsonUrl, gameJsonFilePath, retryCount);
                    if(applicationData == null)
                    {
                        log.Error(string.Format("Failed to read application data of: '{0}', quit.", gameJsonUrl));
                        mutex.ReleaseMutex();
                        return;
                    }

                    if(isCommonApp)
                    {
                        // Fills each missing field of the descriptor from CommonAppData and writes
                        // the result back to the local file, leaving null properties out of the
                        // JSON.
                        if(string.IsNullOrEmpty(applicationData.ApkPackageName) || string.IsNullOrEmpty(applicationData.AppName) || string.IsNullOrEmpty(applicationData.ReferrerUrl))
                        {
                            applicationData.ApkPackageName = string.IsNullOrEmpty(applicationData.ApkPackageName) ? CommonAppData.AppId : applicationData.ApkPackageName;
                            applicationData.AppName = string.IsNullOrEmpty(applicationData.AppName) ? CommonAppData.GameTitle : applicationData.AppName;
                            applicationData.ReferrerUrl = string.IsNullOrEmpty(applicationData.ReferrerUrl) ? CommonAppData.Source : applicationData.ReferrerUrl;

                            Utility.ForceWriteFile(gameJsonFilePath, JsonConvert.SerializeObject(applicationData, Formatting.None,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            }));
                        }
                    }

                    SetApkPackageName(applicationData);

                    // The referrer URL later reaches ActionStatus.Initialize as sUrl.
                    sUrl = applicationData.ReferrerUrl;
                }

                if(!string.IsNullOrEmpty(playstoreJsonUrl))
                {
                    playStoreJsonFilePath = Path.Combine(localAppDataPath, "playstore.json");
                    log.Debug(string.Format("Path to PlayStore json file: '{0}'.", playStoreJsonFilePath));

                    // No game descriptor means this run installs only the Play Store part.
                    if(applicationData == null)
                    {
                        isPlayStoreLaunching = true;
                    }

                    // The Play Store descriptor is always cached under the fixed name
                    // playstore.json, whatever its URL is called.
                    playStoreData = TryReadApplicationData<PlayStoreData>(playstoreJsonUrl, playStoreJsonFilePath, retryCount);
                    if(playStoreData == null)
                    {
                        log.Error(string.Format("Failed to read playstore data of: '{0}', quit.", playstoreJsonUrl));
                        mutex.ReleaseMutex();
                        return;
                    }
                }

                // IPC server start
                global::CommonProgressing.IpcServer.StartListening(DownloaderStatePort);

                // Quits unless at least one descriptor file path was set above.
                if(string.IsNullOrEmpty(gameJsonFilePath) && string.IsNullOrEmpty(playStoreJsonFilePath))
                {
                    log.Error("Failed to read application data: no JSON file is specified, quit.");
                    mutex.ReleaseMutex();
                    return;
                }

                // Only interactive runs check the network. The loop keeps offering Retry until a
                // ping server answers or the user picks Cancel; a missing PingServers key passes
                // null.
                if(!isQuietMode)
                {
                    // check network
                    string[] urls = ConfigurationManager.AppSettings["PingServers"]?.Split(',');

                    while(!Utility.NetworkConnectionCheck(urls))
                    {
                        if(MessageBox.Show("Please enable your Internet connection.", "No network connection", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                        {
                            log.Info("No network connection. User has closed Downloader.");
                            return;
                        }
                    }
                }

                // Initialization fails only when no emulator is installed and no MSI URL could be
                // resolved. ResumeServiceManager is stopped before quitting, and the delay keeps
                // the process up for eight seconds before the mutex is released.
                if(!Initialization())
                {
                    ResumeServiceManager.Stop();
                    log.Error("Initialization failed, quit.");
                    Thread.Sleep(DownloaderQuitDelay);
                    mutex.ReleaseMutex();
                    return;
                }

                thirdPartySoftwareManager = new ThirdPartySoftwareManager();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // MainForm(false) is the working window. Application.Run blocks until it closes,
                // and only then are status reporting stopped and the mutex released.
                form = new MainForm(false);
                Application.Run(form);

                ActionStatus.Stop();
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Moves log4net's files into the folder below localAppDataPath, creating both.
        /// </summary>
        private static void ConfigureLog4NetFilePathToCurrentUserAppdata(string folder)
        {
            // The folder is created first so the appenders can open their files when
            // ActivateOptions runs.
            string logFolder = Path.Combine(localAppDataPath, folder);
            Directory.CreateDirectory(logFolder);

            foreach(FileAppender appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
            {
                // Only the configured file name is kept. For example, a configured
                // "x\downloader.log" becomes "<localAppDataPath>\logs\downloader.log".
                // ActivateOptions is needed for the appender to reopen at the new path.
                appender.File = Path.Combine(logFolder, Path.GetFileName(appender.File));
                appender.ActivateOptions();
                log.Info(string.Format("Log file: '{0}'.", appender.File));
            }
        }

        private static void SetLogglyProperties()
        {
            // These values ride on every later log entry. Utility.Info is read directly here,
            // before PrepareHWIDAndInstallId copies the same values into hwid and installId.
            GlobalContext.Properties["emulatorId"] = Utility.Info.Hwid;
            GlobalContext.Properties["installationId"] = Utility.Info.InstallId;
            GlobalContext.Properties["version"] = Application.ProductVersion;
            GlobalContext.Properties["platform"] = "Windows";
            GlobalContext.Properties["apkPackageName"] = apkPackageName;
        }

        private static void DetectVirtualization(SysInfo sysInfo)
        {
            // Windows 7 is detected by a case-insensitive match of "windows 7" in the OS name. The
            // out parameter fills virtualizationData, which is later sent in the system report.
            isVirtualizationEnabled = IsVirtualizationEnabled(sysInfo.OS.ToLowerInvariant().Contains("windows 7"), is64OS, out virtualizationData);
            log.Info(string.Format("Virtualization enabled: {0}", isVirtualizationEnabled));
        }
        
        /// <summary>
        /// Runs on a background thread in a view-only instance. Every 500 ms it copies progress,
        /// status, speed and remaining time from the remote instance into the window, and it ends
        /// when that process exits, reaches WaitingForUserLogin or Done, or an IPC call throws.
        /// </summary>
        private static void InterfaceLoop(uint remoteDownloaderPid)
        {
            if(form == null)
            {
                log.Error("Can't process Downloader interface loop without form.");
                return;
            }

            try
            {
                // Polling depends on the PID. Once the owning process has exited, the loop ends
                // without another IPC call.
                while(Utility.IsProcessRunning(remoteDownloaderPid))
                {
                    int progress = remoteProgressClient.GetProgressValue();
                    global::CommonProgressing.ProgressDispatcher.Instance.Update(progress);

                    ProgressStatus progressStatus = remoteProgressClient.GetProgressStatus();
                    // These statuses mean the owning instance needs no more mirroring, so the
                    // viewer closes its window.
                    if(progressStatus == ProgressStatus.WaitingForUserLogin ||
                       progressStatus == ProgressStatus.Done)
                    {
                        log.Warn(string.Format("Detected that another instance has been set to {0} status. Now exiting from ViewOnly mode.", progressStatus));
                        form.isUserCloseApplication = false;
                        form?.Close();
                        return;
                    }

                    string statusMessage = remoteProgressClient.GetStatusText();
                    form.SetStatusLabelText(statusMessage);

                    string downloadSpeedText = remoteProgressClient.GetDownloadSpeedText();
                    form.SetDownloadSpeedText(downloadSpeedText);
                    // The speed label is shown only while the remote instance reports a non-empty
                    // speed text.
                    form.SetDownloadSpeedTextVisibility(!string.IsNullOrEmpty(downloadSpeedText));

                    string timeRemainingText = remoteProgressClient.GetTimeRemainingText();
                    form.SetTimeRemainingText(timeRemainingText);

                    Thread.Sleep(UpdateRemoteDownloaderStatusInterval);
                }

                log.Warn("Detected that another instance has been closed. Now exiting from ViewOnly mode.");
            }

            catch(Exception exc)
            {
                log.Error("Error has been occured in interface mode loop. Now Downloader is closing.", exc);
            }

            finally
            {
                // Runs on every exit path, including the early return above, so the view-only
                // window always closes and Application.Run in Main returns.
                form.isUserCloseApplication = false;
                form.Close();
            }
        }

        private static void SetApkPackageName(ApplicationData applicationData)
        {
            // Keeps the static field and the apkPackageName log property equal; both are taken
            // from the descriptor.
            apkPackageName = applicationData.ApkPackageName;
            GlobalContext.Properties["apkPackageName"] = applicationData.ApkPackageName;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)//diplay exceptions
        {
            // ExceptionObject is typed as object, so it is cast with as before being logged and
            // reported.
            Exception ex = e.ExceptionObject as Exception;

            log.Error("Current Domain unhandled exception.", ex);

            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(ex);

            if(!isQuietMode)
            {
                MessageBox.Show($@"Exception: {ex.Message}. At: {ex.StackTrace}.", "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The null-conditional covers an exception raised before Main assigns the mutex.
            mutex?.ReleaseMutex();
        }

        #endregion

        #region Arguments

        /// <summary>
        /// Arguments are positional: the first turns on quiet mode only when it equals "/q", and
        /// positions two to five replace the temp, profile, desktop and local data paths. An empty
        /// entry keeps the default, so {"/q", "", "P"} sets quiet mode, keeps the temp path and
        /// sets the profile path to "P".
        /// </summary>
        private static void ArgsConfig(string[] args)
        {
            log.Info("Reading configuration arguments.");

            // Any first argument other than "/q" leaves quiet mode off, but the later positions
            // still apply.
            if(!string.IsNullOrEmpty(args[0]) && args[0] == "/q")
            {
                log.Info("Downloader work's in silent mode.");
                isQuietMode = true;
            }

            if(args.Length >= 2 && !string.IsNullOrEmpty(args[1]))
            {
                log.Debug("localAppDataTempPath: " + args[1]);
                localAppDataTempPath = args[1];
            }

            if(args.Length >= 3 && !string.IsNullOrEmpty(args[2]))
            {
                log.Debug("profileUserPath: " + args[2]);
                profileUserPath = args[2];
            }

            if(args.Length >= 4 && !string.IsNullOrEmpty(args[3]))
            {
                log.Debug("desktopUserPath: " + args[3]);
                desktopUserPath = args[3];
            }

            if(args.Length >= 5 && !string.IsNullOrEmpty(args[4]))
            {
                log.Debug("localAppDataPath: " + args[4]);
                localAppDataPath = args[4];
            }
        }

        #endregion

        #region Installation

        private static void PrepareHWIDAndInstallId()
        {
            // Both come from Utility.Info. Main calls this before Initialization, which needs them
            // for ActionStatus.Initialize.
            hwid = Utility.Info.Hwid;
            installId = Utility.Info.InstallId;
        }

        private static void PreInit()
        {
            log.Info("Preinitialization complete");
        }

        /// <summary>
        /// The window's work, started off the UI thread once it is shown: downloads the MSI unless
        /// the emulator is installed, sends the system report, installs the MSI and closes the
        /// window. A failure is reported and shown, and ends without Done.
        /// </summary>
        public static void Install()
        {
            PreInit();

            // Names the failure phase for the catch below. It starts as DownloadFailed and becomes
            // InstallFailed once the download is done, so the reported status follows the phase
            // that threw.
            Status failure = Status.DownloadFailed;
            try
            {
                string msiFile = null;
                // The finally runs whether or not the download throws, so the haxm check and the
                // system report with the bandwidth still happen.
                try
                {
                    if(!emulatorInstalled)
                    {
                        // When the emulator is already installed there is no download, and msiFile
                        // stays null. The install block below is skipped in that case too.
                        msiFile = DownloadMsi(msiUrl);
                    }
                }
                finally
                {
                    haxmInstalled = IsHaxmInstalled();
                    ActionStatus.SendSysInfo(sysInfo, haxmData, virtualizationData, bandwidth);
                }

                if(!emulatorInstalled)
                {
                    failure = Status.InstallFailed;
                    form.ProgressStatus = ProgressStatus.Installing;
                    form.SetStatusLabelText("Installing...");
                    ActionStatus.SendStatus(Status.InstallStarted);

                    // Set only while the MSI runs; the finally clears it even when StartInstall
                    // throws.
                    isMSIRunning = true;
                    try
                    {
                        new ManagedMsiSetup(msiFile).StartInstall();
                    }
                    finally
                    {
                        isMSIRunning = false;
                    }

                    ActionStatus.SendStatus(Status.InstallCompleted);
                }

                form.SetStatusLabelText("Done.");
                form.ProgressStatus = ProgressStatus.Done;
                log.Info("Installation complete.");
            }
            catch(Exception exc)
            {
                log.Error("Installation failed.", exc);
                // Failed replaces Done, and the form is still closed below.
                form.ProgressStatus = ProgressStatus.Failed;
                ActionStatus.SendStatus(failure);
                ActionStatus.SendException(exc);

                if(!isQuietMode)
                {
                    MessageBox.Show(string.Format("Installation failed.{0}Reason: {1}", Environment.NewLine, exc.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Runs after both success and failure, so the working window always closes and Main
            // continues past Application.Run.
            form.isUserCloseApplication = false;
            form.Close();
        }

        /// <summary>
        /// Downloads the MSI into the resume folder, showing progress, speed and time left, and
        /// keeps the average speed as bandwidth.
        /// </summary>
        private static string DownloadMsi(string url)
        {
            form.ProgressStatus = ProgressStatus.Downloading;
            form.SetStatusLabelText("Downloading...");
            ActionStatus.SendStatus(Status.DownloadStarted);

            Directory.CreateDirectory(localAppDataTempPath);
            // The local name is the last segment of the URL path, with any query string dropped.
            // The MSI is saved in localAppDataTempPath.
            string msiFile = Path.Combine(localAppDataTempPath, Path.GetFileName(new Uri(url).LocalPath));
            log.Info(string.Format("Downloading '{0}' into '{1}'.", url, msiFile));
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The elapsed time is floored at 0.001 s so an early progress event cannot divide by
            // zero. For example, 5,242,880 bytes after 2 s gives 2,621,440 B/s, shown as "2.5
            // MB/s".
            Func<long, double> bytesPerSecond = bytes => bytes / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);

            using(var client = new WebClient())
            {
                client.DownloadProgressChanged += (sender, e) =>
                {
                    double speed = bytesPerSecond(e.BytesReceived);

                    global::CommonProgressing.ProgressDispatcher.Instance.Update(e.ProgressPercentage);
                    form.SetDownloadSpeedText("Download speed: " + FormatSpeed(speed));
                    form.SetDownloadSpeedTextVisibility(true);
                    // WebClient reports a negative total when the size is unknown, and the time
                    // label is then blanked. Otherwise 1,048,576 bytes left at 524,288 B/s gives
                    // ceil(2) = 2 s, shown as "00:00:02". Dividing by at least 1 avoids division
                    // by zero.
                    form.SetTimeRemainingText(e.TotalBytesToReceive < 0 ? string.Empty :
                        "Time left: " + TimeSpan.FromSeconds(Math.Ceiling((e.TotalBytesToReceive - e.BytesReceived) / Math.Max(speed, 1))).ToString(@"hh\:mm\:ss"));
                };
                // Blocks the calling thread until the file is written or the download throws. The
                // progress handler still runs for each progress event.
                client.DownloadFileTaskAsync(new Uri(url), msiFile).GetAwaiter().GetResult();
            }

            // The average speed over the whole transfer, using the file size on disk and the total
            // time since the stopwatch started.
            bandwidth = FormatSpeed(bytesPerSecond(new FileInfo(msiFile).Length));
            log.Info(string.Format("MSI downloaded, bandwidth: {0}.", bandwidth));

            // Hides the download labels before the install phase begins.
            form.SetDownloadSpeedText(string.Empty);
            form.SetDownloadSpeedTextVisibility(false);
            form.SetTimeRemainingText(string.Empty);
            ActionStatus.SendStatus(Status.DownloadCompleted);

            return msiFile;
        }

        private static string FormatSpeed(double bytesPerSecond)
        {
            // Switches to MB/s at 1,048,576 B/s and shows one decimal. For example, 1,572,864
            // gives "1.5 MB/s" and 512,000 gives "500.0 KB/s".
            return bytesPerSecond >= 1024 * 1024 ? string.Format("{0:0.0} MB/s", bytesPerSecond / (1024 * 1024)) : string.Format("{0:0.0} KB/s", bytesPerSecond / 1024);
        }

        private static bool Initialization()
        {
            log.Info("Initialization.");
            log.Info(string.Format("RetryCount: {0}", retryCount));
            log.Info(string.Format("SilentMode: {0}", silentMode));
            log.Info(string.Format("SilentModeArg: {0}", silentModeArg));
            log.Info(string.Format("CommonApp: {0}", isCommonApp));

            // Looks up an installed product by ProductName. A non-empty version counts as
            // installed, and the download and install steps are skipped.
            var productVersion = MsiInterop.GetProductVersion(ProductName);
            emulatorInstalled = !string.IsNullOrEmpty(productVersion);
            log.Info(string.Format("Emulator installed: {0}. Emulator version: {1}", emulatorInstalled, productVersion));

            if(!Directory.Exists(localAppDataPath))//Create MyAppData
            {
                Directory.CreateDirectory(localAppDataPath);
                log.Debug(string.Format("Directory is created: {0}", localAppDataPath));
            }

            // Must run before any SendStatus call, since it supplies the IDs and context that
            // status reports carry.
            ActionStatus.Initialize(installId, Application.ProductVersion, sUrl, isVirtualizationEnabled, hwid, emulatorType, apkPackageName);
            ActionStatus.SendStatus(Status.DownloaderInitialization);

            if(isQuietMode)
            {
                ActionStatus.SendStatus(Status.DownloaderEnterSilentMode);
            }

            #region Detect OS and get Json

            // Runs even when the emulator is installed; an empty result then only gets logged.
            msiUrl = GetMsiUrl(InstallerUrl, is64OS, isQuietMode);
            log.Info(string.Format("MSI url: '{0}'.", msiUrl));


            #endregion

            if(!emulatorInstalled)
            {
                //if VM not installed
                if(string.IsNullOrEmpty(msiUrl))
                {
                    log.Error("MSI url is empty.");
                    return false;
                }
                // Interactive runs only.
                if(!isQuietMode)
                {
                    ResumeServiceManager.CopyFiles();
                }
            }

            if(emulatorInstalled)
            {
                // Only for an existing installation: a fresh install needs no updater check yet.
                UpdaterChecker.CheckUpdaterService();
            }

            log.Info("Initialization complete.");

            return true;
        }

        #endregion

        #region Virtualization

        /// <summary>
        /// Returns true only when the check confirms virtualization and puts a readable explanation
        /// in virtData. On Windows 7 it runs the bundled havtool for the OS bitness and maps its
        /// exit code; elsewhere it asks Kernel32 for processor feature 21. Any exception gives
        /// false.
        /// </summary>
        public static bool IsVirtualizationEnabled(bool isWindows7, bool is64BitOS, out string virtData)
        {
            virtData = string.Empty;
            try
            {
                if(isWindows7)
                {
                    string path = is64BitOS ? "amd64" : "i386";
                    int exitCode = 0;

                    path = @"havdetectiontool\sources\" + path + @"\havtool.exe";

                    // The path is relative to the executable's folder, so the havtool folder must
                    // ship beside it.
                    path = Path.Combine(Application.StartupPath, path);
                    if(File.Exists(path))
                    {
                        using(Process p = new Process())
                        {
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.StartInfo.FileName = path;
                            p.StartInfo.Arguments = "/q";
                            p.StartInfo.CreateNoWindow = true;
                            p.Start();

                            // Only the exit code is used; the output is never read.
                            p.WaitForExit();
                            exitCode = p.ExitCode;
                        }

                        // Only exit code 0 means enabled. An exit code not listed below leaves
                        // virtData empty and returns false.
                        switch(exitCode)
                        {
                            case 0:
                                virtData = "This computer is configured with hardware-assisted virtualization.";
                                break;
                            case 1:
                                virtData = "This computer does not have hardware-assisted virtualization.";
                                break;
                            case 2:
                                virtData = "Hardware-assisted virtualization is not enabled on this computer.";
                                break;
                            case 3:
                                virtData = "The configuration on this computer is not compatible with " +
                                            "Windows Virtual PC.";
                                break;
                            case -1:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." +
                                            Environment.NewLine +
                                            "Error occurred while running the hardware-assisted " +
                                            "virtualization detection tool.";
                                break;
                            case -2:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." +
                                            Environment.NewLine + "This tool will does not run on this " +
                                            "operating system.";
                                break;
                            case -3:
                                virtData = "Cannot run the hardware-assisted virtualization detection tool." +
                                            Environment.NewLine + "This tool runs on computers that have a " +
                                            "processor from Intel, AMD or VIA.";
                                break;
                        }

                        return exitCode == 0;
                    }
                    else
                    {
                        log.Warn($"Can't find HAVTool file (virtualization is false): '{path}'.");
                        return false;
                    }
                }
                else
                {
                    if(IsProcessorFeaturePresent(21))
                    {
                        virtData = "Virtualization is enabled in the firmware.";
                        return true;
                    }

                    virtData = "Virtualization is disabled in the firmware.";
                    return false;
                }
            }
            catch(Exception exc)
            {
                log.Error("Failed to detect virtualization.", exc);
                return false;
            }
        }

        /// <summary>
        /// Runs haxm_check.exe, keeps its trimmed output in haxmData for the system report, and
        /// returns true only when both the VT and NX markers are followed by "yes". A missing tool
        /// or any other exception gives false.
        /// </summary>
        public static bool IsHaxmInstalled()
        {
            try
            {
                string stdOutHaxm = string.Empty;
                using(Process p = new Process())
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.FileName = Path.Combine(Application.StartupPath, "haxm_check.exe");
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();
                    // Output is read to the end before WaitForExit, so the child cannot block on a
                    // full output pipe while this process waits.
                    stdOutHaxm = p.StandardOutput.ReadToEnd();

                    haxmData = stdOutHaxm.Trim();

                    p.WaitForExit();
                }

                // Splitting on both markers leaves one piece per answer. For "VT support --
                // yes\r\nNX support -- yes" the pieces are "yes\r\n" and "yes"; both trim to
                // "yes", so the result is true. Any text before the first marker makes a third
                // piece and the result false.
                string[] HaxmResult = stdOutHaxm.Split(new string[] { "VT support -- ", "NX support -- " }, StringSplitOptions.RemoveEmptyEntries);
                bool isHaxmWorking = HaxmResult.Length == 2;
                for(int i = 0; i < HaxmResult.Length; i++)
                {
                    isHaxmWorking &= (HaxmResult[i].Trim() == "yes");
                }

                return isHaxmWorking;
            }
            catch(Exception exc)
            {
                log.Error("Failed to detect VT/NX support.", exc);
                return false;
            }
        }

        #endregion

        #region Json get

        /// <summary>
        /// Returns the MSI URL for the OS bitness, or an empty string on any failure, after showing
        /// an error box unless silent.
        /// </summary>
        private static string GetMsiUrl(string url, bool is64BitOS, bool isSilentMode)
        {
            log.Info("Getting MSI download url from: " + url);

            try
            {
                string msiUrl;

                // A random query value gives each request a different URL, so a cache keyed on the
                // URL cannot return an earlier answer.
                using(WebClient client = new WebClient())
                using(MemoryStream memoryStream = new MemoryStream(client.DownloadData(string.Format("{0}?q={1}", url, new Random().Next()))))
                using(StreamReader reader = new StreamReader(memoryStream))
                {
                    JObject jsonObject = JObject.Parse(reader.ReadToEnd());
                    // A 64-bit OS reads "downloadUrl" and a 32-bit OS reads "downloadUrlx86". A
                    // missing key gives null and is treated as empty below.
                    msiUrl = (is64BitOS ? (string)jsonObject["downloadUrl"] : (string)jsonObject["downloadUrlx86"]);
                }

                if(string.IsNullOrEmpty(msiUrl))
                {
                    log.Error("Url to .msi file is empty.");
                    if(!isSilentMode)
                    {
                        MessageBox.Show("Url to .msi file is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return string.Empty;
                }

                log.Info(string.Format("MSI download url: '{0}'.", msiUrl));

                return msiUrl;
            }
            catch(Exception exc)
            {
                log.Error(string.Format("Can't get json on address: '{0}'.", url), exc);
                if(!isSilentMode)
                {
                    MessageBox.Show(string.Format("Can't get json on address: {0}{1}Reason:{2}{3}", url,
                        Environment.NewLine, Environment.NewLine, exc.Message), "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return string.Empty;
            }

           
        }

        //Client json get
        private static T TryReadApplicationData<T>(string jsonUrl, string jsonFile, int maxRetryCount) where T : ApplicationDataBase
        {
            int currentRetryCount = 0;
            T result = null;

            // Allows up to maxRetryCount + 1 attempts: with 5, the count is tested at 0 through 5,
            // and the check fails at 6. Failed attempts are retried only in quiet mode, after a
            // general exception, or after a failed fallback; a null result in an interactive run
            // ends it at once.
            while(result == null)
            {
                if(currentRetryCount > maxRetryCount)
                {
                    return null;
                }

                try
                {
                    result = ReadApplicationData<T>(jsonUrl, jsonFile);

                    if(result == null)
                    {
                        if(!isQuietMode)
                        {
                            // After the only button, OK, is pressed the method gives up, so
                            // interactive runs make a single attempt on a null result.
                            if(MessageBox.Show("Can't read application data from server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                            {
                                return null;
                            }
                        }
                    }
                }

                //commonApp
                catch(WebException exc)
                {
                    // The fallback applies only to the game descriptor in common-app mode with a
                    // DefaultUrl set, and only after an HTTP error response. Every other
                    // WebException ends the retries with null.
                    if(isCommonApp && !string.IsNullOrEmpty(defaultUrl) && exc.Status == WebExceptionStatus.ProtocolError && typeof(T).Name == "ApplicationData")
                    {
                        // jsonFile is reassigned here and is not restored, so later attempts
                        // against jsonUrl also save to the default file name.
                        jsonFile = Path.Combine(localAppDataPath, Path.GetFileName(defaultUrl));
                        try
                        {
                            result = ReadApplicationData<T>(defaultUrl, jsonFile);
                        }
                        catch(Exception defaultExc)
                        {
                            log.Error(string.Format("Failed to read default application data from: '{0}'", defaultUrl), defaultExc);
                        }
                    }
                    else
                    {
                        log.Error(string.Format("Failed to read default application data from: '{0}'", jsonUrl), exc);
                        return null;
                    }
                }

                catch(Exception exc)
                {
                    log.Error(string.Format("Failed to read application data from: '{0}'", jsonUrl), exc);
                }

                finally
                {
                    // Counts every pass, including those that threw, so the limit above is always
                    // reached.
                    currentRetryCount++;
                }
            }

            return result;
        }

        /// <summary>
        /// Downloads the JSON to jsonFile, overwriting any copy already there, then parses the
        /// saved file. Network errors are thrown to the caller, and a missing file afterwards gives
        /// null.
        /// </summary>
        private static T ReadApplicationData<T>(string jsonUrl, string jsonFile) where T : ApplicationDataBase
        {
            log.Info(string.Format("Reading application data from: {0}", jsonUrl));

            using(var client = new WebClient())
            {
                client.DownloadFile(jsonUrl, jsonFile);
            }

            if(File.Exists(jsonFile))
            {
                string data = File.ReadAllText(jsonFile);

                log.Info(string.Format("Data read from json: '{0}'", data));

                // Returns null when the content is only the JSON literal null. Malformed JSON
                // throws, and TryReadApplicationData handles that as a general exception.
                return JsonConvert.DeserializeObject<T>(data);
            }
            else
            {
                log.Error(string.Format("Can't find file: '{0}'", jsonFile));

                return null;
            }
        }
        #endregion

    }
}
