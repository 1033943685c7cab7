/*
 * Calls parts of the Downloader directly in the test process: the IPC services, the UI-thread
 * exception reporter, the network check, the MSI wrapper, the resume-file copy and the image URL
 * template. Several tests set static fields on Program or CommonAppData first, and those values
 * stay for later tests in the same process, which is why each test sets the fields it needs
 * itself.
 */
using CommonProgressing;
using CommonProgressing.CommonOperations.RemoteDownloaderInfo;
using CommonProgressing.ExternalMsi;
using Downloader.Helpers;
using log4net.Appender;
using log4net.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// The Downloader's parts called in this process, as the program calls them.
    /// </summary>
    public class InProcessTests
    {
        [Fact]
        public void InfoAndProgressingServicesAnswerOverIpc()
        {
            // The static fields are set before listening starts, so the services read these
            // values.
            Program.isQuietMode = true;
            Program.applicationData = new ApplicationData { AppName = "Game", OpenWindowOnClose = new OpenWindowOnClose { Mode = WindowMode.Maximized } };
            Program.playStoreData = new PlayStoreData { Caption = "Store" };
            // Server and client use the same port; the progress service is reached below through a
            // remoting proxy at the Progressing object on that port.
            IpcServer.StartListening(9191);
            var client = new RemoteDownloaderInfoClient();
            client.Connect(9191);

            ((CommonProgress)Activator.GetObject(typeof(CommonProgress), "ipc://localhost:9191/Progressing")).UpdateProgress(42);

            // An update through the proxy must land in the shared ProgressDispatcher instance,
            // which the info client reads as well.
            Assert.Equal(42, ProgressDispatcher.Instance.ProgressValue);
            Assert.Equal(42, client.GetProgressValue());
            Assert.Equal(Process.GetCurrentProcess().Id, client.GetProcessId());
            Assert.True(client.IsQuiteMode());
            ApplicationData applicationData = client.GetApplicationData();
            // The data comes back over IPC as a separate instance with the same values, not as the
            // object held by Program.
            Assert.NotSame(Program.applicationData, applicationData);
            Assert.Equal("Game", applicationData.AppName);
            Assert.Equal(WindowMode.Maximized, applicationData.OpenWindowOnClose.Mode);
            Assert.Equal("Store", client.GetPlaystoreData().Caption);
        }

        [Fact]
        public void UiThreadExceptionIsSentToTheStatisticsServerAloneWithoutLogglySettings()
        {
            using(var server = new StandInServer())
            {
                Program.isQuietMode = true;
                // The space in the source URL checks that the value arrives unchanged after
                // StandInServer.Requests decodes the form fields.
                ActionStatus.Initialize("install-1", "1.0.0.0", "http://referrer/a b", false, "hw-1", "Standard", "com.example.app");
                // Called directly with a null sender, as an unhandled UI-thread exception would
                // reach it.
                MainForm.UIThreadException(null, new ThreadExceptionEventArgs(new InvalidOperationException("boom")));
                // The requests are read after Stop, so the test expects both records to have been
                // sent by the time Stop returns.
                ActionStatus.Stop();

                var requests = server.Requests();
                // Per the test's name, no Loggly settings apply here, so every record must go to
                // /statistics alone.
                Assert.All(requests, x => Assert.Equal("/statistics", x["path"]));
                Assert.Equal(new[] { "action", "exception" }, requests.Select(x => x["type"]));
                Assert.Equal("GeneralError", requests[0]["status"]);
                Assert.Equal("http://referrer/a b", requests[0]["sourceUrl"]);
                Assert.Equal("hw-1", requests[0]["hwid"]);
                Assert.Equal("install-1", requests[1]["installId"]);
                Assert.Contains("boom", requests[1]["exception"]);
                // The exception timestamp must be from within the last minute, so a fixed or stale
                // value fails.
                Assert.True(DateTime.Parse(requests[1]["timestamp"]) > DateTime.Now.AddMinutes(-1));
            }
        }

        [Fact]
        public void NetworkCheckNeedsOneServerThatAnswers()
        {
            // Nothing is expected to listen on port 1, and the second URL answers 404 once the
            // server runs, so an HTTP error still counts as an answering server.
            string[] urls = { "http://127.0.0.1:1/", "http://localhost:18080/no-such-file" };
            Assert.False(Utility.NetworkConnectionCheck(urls));
            using(new StandInServer())
            {
                Assert.True(Utility.NetworkConnectionCheck(urls));
            }
        }

        [Fact]
        public void MsiActionsPassCustomUi()
        {
            var memory = new MemoryAppender();
            // Log events are kept in memory so the messages GenericSetup writes can be checked.
            BasicConfigurator.Configure(memory);
            // GetTempFileName creates an empty file, which satisfies the existence check in
            // GenericSetup.Run.
            string msi = Path.GetTempFileName();
            var setup = new ManagedMsiSetup(msi);

            setup.StartInstall();
            setup.StartRepair();
            setup.StartUnInstall();

            // Each of the three actions must log, in call order, GenericSetup's message with
            // CUSTOM_UI=true as its arguments.
            Assert.Equal(new[] { "install", "repair", "uninstall" }.Select(x => $"Windows Installer stand-in: {x} '{msi}' CUSTOM_UI=true"),
                memory.GetEvents().Where(x => x.LoggerName == "WixSharp.UI.GenericSetup").Select(x => x.RenderedMessage));
        }

        [Fact]
        public void ResumeFolderGetsTheDownloaderAndItsConfig()
        {
            // A unique folder per run keeps the copies from meeting files of an earlier run.
            Program.localAppDataTempPath = Path.Combine(Path.GetTempPath(), "downloader-resume-" + Guid.NewGuid().ToString("N"));

            ResumeServiceManager.CopyFiles();

            foreach(string file in new[] { "Downloader.exe", "Downloader.exe.config", "log4net.dll" })
            {
                Assert.True(File.Exists(Path.Combine(Program.localAppDataTempPath, file)), file);
            }
            Directory.Delete(Program.localAppDataTempPath, true);
        }

        [Fact]
        public void ImageUrlTemplateIsFilledOnlyWithAnAppId()
        {
            // The placeholders use mixed case, so the replacement must ignore case: with AppId
            // com.example.app, width 64 and height 32 it gives com.example.app_64x32.png.
            const string template = "http://localhost/{appid}_{ImgWidth}x{IMGHEIGHT}.png";
            CommonAppData.AppId = string.Empty;
            // An empty AppId yields an empty string instead of a half-filled URL.
            Assert.Equal(string.Empty, CommonAppData.ParseTemplateImageUrl(template, 64, 32));

            CommonAppData.AppId = "com.example.app";
            Assert.Equal("http://localhost/com.example.app_64x32.png", CommonAppData.ParseTemplateImageUrl(template, 64, 32));
        }
    }
}
