/*
 * Test helpers: a private app-data tree and Desktop for the whole test run (through the XDG
 * variables that Mono reads for those folders), fixture files with chosen ages, zip reading, and
 * the stand-ins of stubs/ started as child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Daybreak.IPC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LGLite.Tests
{
    internal static class Fixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lglite-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string AppData = Path.Combine(Root, "appdata");
        public static readonly string Desktop = Path.Combine(Root, "Desktop");

        static Fixture()
        {
            // Set before any LGLite class reads a special folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            Directory.CreateDirectory(Desktop);
        }

        /// <summary>
        /// Empties the app-data tree, so a test sees only the files it writes.
        /// </summary>
        public static void Reset()
        {
            if (Directory.Exists(AppData))
                Directory.Delete(AppData, true);
            Directory.CreateDirectory(AppData);
        }

        public static string WriteFile(string relativePath, string content, double ageHours)
        {
            var path = Path.Combine(AppData, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-ageHours));
            return path;
        }

        /// <summary>
        /// Entry names with '/' between folders: under MONO_IOMAP the archive writes backslashes.
        /// </summary>
        public static List<string> Entries(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
                return zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        }

        public static string ReadEntry(string zipPath, string namePrefix)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            using (var reader = new StreamReader(zip.Entries.Single(e => e.FullName.StartsWith(namePrefix)).Open()))
                return reader.ReadToEnd();
        }

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// Starts a stand-in script of stubs/ and waits for its "listening" line.
        /// </summary>
        public static Stub StartStub(string script, params string[] arguments)
        {
            var process = Process.Start(new ProcessStartInfo("python3",
                string.Join(" ", new[] { "-u", Path.Combine(RepoRoot, "stubs", script) }.Concat(arguments).Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("listening", process.StandardOutput.ReadLine() ?? "(exited)");
            return new Stub(process);
        }

        /// <summary>
        /// The IPC stand-in service on a socket of its own, which the native stand-in then uses.
        /// </summary>
        public static Stub StartService(params string[] arguments)
        {
            var socket = Path.Combine(Root, "oafipc.sock");
            Environment.SetEnvironmentVariable("OAFIPC_SOCKET", socket);
            return StartStub("oaf_service.py", arguments.Concat(new[] { "--socket", socket }).ToArray());
        }
    }

    internal sealed class Stub : IDisposable
    {
        private readonly Process _process;

        public Stub(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Stops the stand-in and returns the lines it printed after its "listening" line.
        /// </summary>
        public string Stop()
        {
            Dispose();
            return _process.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Collects what an IPC callback receives.
    /// </summary>
    internal sealed class Reply
    {
        private readonly ManualResetEventSlim _received = new ManualResetEventSlim();

        public SendPayload Sent { get; private set; }
        public RecvPayload Received { get; private set; }
        public OafError Error { get; private set; }

        public void Callback(SendPayload sent, RecvPayload received, OafError error)
        {
            Sent = sent;
            Received = received;
            Error = error;
            _received.Set();
        }

        public bool Arrives(int milliseconds = 10000)
        {
            return _received.Wait(milliseconds);
        }

        public string Value => ((RecvPlainStringInnerData) Received.payload).value;
    }
}
