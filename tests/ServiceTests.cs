/*
 * Runs the built NLSvc.exe as a separate process, either under mono-service or under plain mono
 * with "install". The test then reads the program's NLog file to check that lifecycle messages
 * came in the expected order. Run starts a process and fails the test if it doesn't exit within 60
 * seconds. WaitFor polls a condition while the service runs in the background. AssertInOrder
 * accepts the expected lines as an ordered subsequence of the log, with other text allowed between
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace NLSvc.Tests
{
    public class ServiceTests
    {
        private static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLSvc.exe");

        [Fact]
        public void Service_runs_the_engine_under_the_host_and_stops_on_sigterm()
        {
            var dir = NewFolder();
            var lockFile = Path.Combine(dir, "lock");
            var log = Path.Combine(dir, "logs", "NLSvc.log");
            // The lock file passed with -l receives the host's process id, which is read back
            // below to signal the service.
            Assert.Equal(0, Run("mono-service", $"-l:{lockFile} -d:{dir} {BuiltExe}"));
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("NLServiceControl.Start")));

            var pid = File.ReadAllText(lockFile).Trim();
            // kill with no signal option sends SIGTERM. The service counts as gone once its /proc
            // entry disappears.
            Assert.Equal(0, Run("kill", pid));
            Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid)));

            // The message loop must start before the engine's Create and Start, and stop only
            // after the engine's Stop and Destroy.
            AssertInOrder(File.ReadAllText(log), "Starting service main thread", "Message loop started",
                "NLServiceControl.Create", "NLServiceControl.Start", "Stopping service", "NLServiceControl.Stop",
                "NLServiceControl.Destroy", "Message loop stopped", "Service stopped");
        }

        [Fact]
        public void Install_registers_the_engine_after_the_service()
        {
            // Outside the host, NLog's ${basedir} is the exe's own folder: run a copy for a log of its own.
            var dir = NewFolder();
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(BuiltExe)))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));

            Assert.Equal(0, Run("mono", Path.Combine(dir, "NLSvc.exe") + " install"));

            // The service install must be logged first, then the after-install hook, and only then
            // the engine's Install.
            AssertInOrder(File.ReadAllText(Path.Combine(dir, "logs", "NLSvc.log")),
                "Installing service Rja", "After install", "NLServiceControl.Install");
        }

        private static string NewFolder()
        {
            // A GUID in "N" format is 32 hex digits without dashes, so each call gets a fresh
            // folder.
            var dir = Path.Combine(Path.GetTempPath(), "nlsvc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static int Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. It then checks once more, so a
            // condition met during the last sleep still counts.
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Each search starts just past the previous match. For a log "xAyB", the lines A then B
        /// pass: A is found at 1, the search moves to 2, and B is found at 3. B then A fails: B is
        /// found at 3, and A doesn't occur from position 4 onward.
        /// </summary>
        private static void AssertInOrder(string log, params string[] lines)
        {
            var at = 0;
            foreach (var line in lines)
            {
                var found = log.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"'{line}' missing after position {at} in:\n{log}");
                at = found + line.Length;
            }
        }
    }
}
