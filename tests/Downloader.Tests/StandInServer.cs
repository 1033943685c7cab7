/*
 * Starts stubs/server.py under python3 on port 18080, serving a copy of stubs/data from a new
 * temporary folder and logging each request as a JSON line in that folder. RunQuiet then runs
 * Downloader.exe under mono with further folders inside it, Requests parses the request log into
 * form fields, and Dispose stops the server and deletes the folder. Every instance uses the same
 * port, so test parallelization is turned off for the whole assembly.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
    /// <summary>
    /// stubs/server.py on the port that Downloader.exe.config names, serving a copy of stubs/data
    /// in a new folder, which also holds the request log and the Downloader's folders.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Repository root, found by walking up from the output folder to the first folder that
        /// holds stubs/server.py.
        /// </summary>
        private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private readonly string requestLog;
        private readonly Process process;

        /// <summary>
        /// A new GUID per instance, so each server gets its own empty folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "downloader-test-" + Guid.NewGuid().ToString("N"));

        public StandInServer(Action<string> changeData = null)
        {
            string data = Path.Combine(Folder, "data");
            Directory.CreateDirectory(data);
            foreach(string file in Directory.GetFiles(Path.Combine(Root, "stubs", "data")))
            {
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            }
            // The change runs after copying and before the server starts, so the server only ever
            // serves the changed files.
            changeData?.Invoke(data);

            requestLog = Path.Combine(Folder, "requests.log");
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "server.py")}\" 18080 \"{data}\" \"{requestLog}\"") { UseShellExecute = false });

            // Waits until the port accepts a connection, trying 50 times 100 ms apart, about 5
            // seconds; if it never does, the constructor returns anyway.
            for(int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 18080).Close();
                    return;
                }
                catch(SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// Runs Downloader.exe, or a copy of it under another name, quietly with the folders below
        /// Folder as arguments, and returns its exit code.
        /// </summary>
        public int RunQuiet(string exe = null)
        {
            exe = exe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloader.exe");
            // Passed in this order after /q; the tests expect the MSI under temp and the log and
            // data files under local.
            string[] folders = { "temp", "profile", "desktop", "local" };
            using(Process downloader = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" /q " + string.Join(" ", folders.Select(x => $"\"{PathOf(x)}\""))) { UseShellExecute = false }))
            {
                // Two minutes at most; a hung Downloader fails the test instead of blocking it.
                Xunit.Assert.True(downloader.WaitForExit(120000), "Downloader did not exit.");
                return downloader.ExitCode;
            }
        }

        /// <summary>
        /// The form fields of each logged request, with its path under "path".
        /// </summary>
        public List<Dictionary<string, string>> Requests()
        {
            // With no log file yet the result is an empty list.
            return (File.Exists(requestLog) ? File.ReadAllLines(requestLog) : new string[0]).Select(line =>
            {
                JObject request = JObject.Parse(line);
                // Splitting at the first '=' only keeps later ones in the value, so a=1&b=x%3Dy
                // gives a as 1 and b as x=y; a field without '=' maps to null, and a repeated name
                // makes ToDictionary throw.
                var fields = ((string)request["body"]).Split('&').Select(x => x.Split(new[] { '=' }, 2))
                    .ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1]) : null);
                // Added last, so it replaces any form field that is also named path.
                fields["path"] = (string)request["path"];
                return fields;
            }).ToList();
        }

        public void Dispose()
        {
            process.Kill();
            // Waits until the server has exited before its folder is deleted.
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }

        private static string FindRoot(string folder)
        {
            // Trimming the trailing separator lets GetDirectoryName return the parent; without it,
            // a folder ending in a separator would give itself back and the search would never
            // move up.
            return File.Exists(Path.Combine(folder, "stubs", "server.py")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
