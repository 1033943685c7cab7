/*
 * Runs Downloader.exe in its own process through StandInServer.RunQuiet against a python server
 * that serves a copy of the test data, then checks the files the run left, the Downloader log and
 * the requests the server logged. Each test builds its own server and temporary folder, and some
 * change the served data before the server starts, so one test's files never reach another's. The
 * Statuses and Log helpers read back the request log and the log file under the local folder.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// Downloader.exe run quietly, as a user runs it, against the stand-in server.
    /// </summary>
    public class DownloaderRunTests
    {
        /// <summary>
        /// Test output folder, which holds Downloader.exe, its config and the assemblies it needs.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void QuietRunDownloadsInstallsAndReportsEachStepOncePerQueue()
        {
            using(var server = new StandInServer())
            {
                // The quiet run is expected to end with exit code 0.
                Assert.Equal(0, server.RunQuiet());

                Assert.True(File.Exists(server.PathOf("local/game.json")));
                Assert.True(File.Exists(server.PathOf("local/playstore.json")));
                string log = Log(server);
                // Matches the message GenericSetup.Run logs: the action, the MSI path in the temp
                // folder, then the arguments, here CUSTOM_UI=true.
                Assert.Contains("install '" + server.PathOf("temp/BelvoTo.msi") + "' CUSTOM_UI=true", log);
                Assert.Contains("platform=Windows", log);

                // Both endpoints must get the same records, so a record sent to only one of them
                // fails the test.
                foreach(string path in new[] { "/statistics", "/loggly/inputs/local-token/tag/Downloader/" })
                {
                    var requests = server.Requests().Where(x => x["path"] == path).ToList();
                    Assert.All(requests, x => Assert.Equal("Downloader", x["source"]));
                    // Assert.Equal compares sequences item by item, so a missing, repeated or
                    // reordered status fails.
                    Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode", "DownloadStarted", "DownloadCompleted", "InstallStarted", "InstallCompleted" },
                        requests.Where(x => x["type"] == "action").Select(x => x["status"]));
                    var sysInfo = Assert.Single(requests, x => x["type"] == "sysinfo");
                    Assert.NotEmpty(sysInfo["os"]);
                    Assert.EndsWith("/s", sysInfo["bandwidth"]);
                }
            }
        }

        [Fact]
        public void MsiMissingOnTheServerIsReportedAndNotInstalled()
        {
            // Removing the MSI from the data folder before the server starts makes its download
            // answer with HTTP 404.
            using(var server = new StandInServer(data => File.Delete(Path.Combine(data, "BelvoTo.msi"))))
            {
                server.RunQuiet();

                // The statuses stop at DownloadFailed, so no install step may follow a failed
                // download.
                Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode", "DownloadStarted", "DownloadFailed" }, Statuses(server));
                // Exactly one exception record is expected, and its text carries the HTTP 404
                // code.
                Assert.Contains("(404)", Assert.Single(server.Requests(), x => x["path"] == "/statistics" && x["type"] == "exception")["exception"]);
                Assert.DoesNotContain("Installation complete.", Log(server));
            }
        }

        [Fact]
        public void EmptyMsiUrlEndsInitializationAndStopsTheResumeService()
        {
            // Both download URLs are emptied, so neither the x86 nor the other field can supply an
            // MSI.
            using(var server = new StandInServer(data => File.WriteAllText(Path.Combine(data, "installer.json"), "{ \"downloadUrl\": \"\", \"downloadUrlx86\": \"\" }")))
            {
                server.RunQuiet();

                Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode" }, Statuses(server));
                string log = Log(server);
                Assert.Contains("resume service", log);
                Assert.Contains("Initialization failed, quit.", log);
            }
        }

        /// <summary>
        /// The product is registered as installed under the current user's uninstall key, with the
        /// name Program.ProductName and version 2.0.0.
        /// </summary>
        [Fact]
        public void InstalledProductNeedsNoMsi()
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DownloaderTestProduct";
            using(var server = new StandInServer())
            {
                using(RegistryKey product = Registry.CurrentUser.CreateSubKey(key))
                {
                    product.SetValue("DisplayName", Program.ProductName);
                    product.SetValue("DisplayVersion", "2.0.0");
                }
                // The key is deleted in finally, before the assertions, so a failing run or
                // assertion still leaves the registry as it was for the next test.
                try
                {
                    server.RunQuiet();
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(key);
                }

                Assert.Equal(new[] { "DownloaderInitialization", "DownloaderEnterSilentMode" }, Statuses(server));
                // A sysinfo record is still expected although no download step is reported.
                Assert.Single(server.Requests(), x => x["path"] == "/statistics" && x["type"] == "sysinfo");
                Assert.False(File.Exists(server.PathOf("temp/BelvoTo.msi")));
                Assert.Contains("Emulator version: 2.0.0", Log(server));
            }
        }

        [Fact]
        public void CommonAppReadsDefaultUrlOnHttpErrorFillsMissingFieldsFromItsNameAndQuitsWhenItFails()
        {
            using(var server = new StandInServer())
            {
                // The copy runs from its own bin folder, so the assemblies it loads must be copied
                // beside it.
                string bin = server.PathOf("bin");
                Directory.CreateDirectory(bin);
                foreach(string file in new[] { "log4net.dll", "Newtonsoft.Json.dll", "WixSharp.Msi.dll" })
                {
                    File.Copy(Path.Combine(Bin, file), Path.Combine(bin, file));
                }
                // The program is expected to split this file name at its underscores:
                // Game_com.example.app_partner gives AppName Game, package com.example.app and
                // referrer partner, as the assertions below check.
                string exe = Path.Combine(bin, "Game_com.example.app_partner.exe");
                File.Copy(Path.Combine(Bin, "Downloader.exe"), exe);
                // The config must be named after the copied exe to be read; the Replace calls only
                // take effect while the original config holds that exact text, and otherwise leave
                // it unchanged.
                File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(Bin, "Downloader.exe.config"))
                    .Replace("\"CommonApp\" value=\"false\"", "\"CommonApp\" value=\"true\"")
                    .Replace("/game.json\"", "/games/{AppId}_{Source}.json\""));

                server.RunQuiet(exe);

                // The file name in the local folder is built from the package and referrer parts
                // of the exe name.
                var data = JsonConvert.DeserializeObject<ApplicationData>(File.ReadAllText(server.PathOf("local/com.example.app_partner.json")));
                Assert.Equal("com.example.app", data.ApkPackageName);
                Assert.Equal("Game", data.AppName);
                Assert.Equal("partner", data.ReferrerUrl);
                Assert.Equal("http://localhost:18080/icon.png", data.IconUrl);

                // Without default.json the application data can no longer be read, yet the run is
                // still expected to exit with 0.
                File.Delete(server.PathOf("data/default.json"));
                Assert.Equal(0, server.RunQuiet(exe));
                Assert.Contains("Failed to read application data of", Log(server));
            }
        }

        /// <summary>
        /// Only /statistics action records, in the order the server logged them.
        /// </summary>
        private static string[] Statuses(StandInServer server)
        {
            return server.Requests().Where(x => x["path"] == "/statistics" && x["type"] == "action").Select(x => x["status"]).ToArray();
        }

        private static string Log(StandInServer server)
        {
            // The local folder is the fourth folder RunQuiet passes, and the Downloader writes its
            // log under it.
            return File.ReadAllText(server.PathOf("local/logs/Downloader.log"));
        }
    }
}
