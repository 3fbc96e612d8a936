/*
 * Runs the built updater under mono against a pending-update JSON file written per test. Each test
 * checks the exit code, stderr, the installer call log, the pending file and the log file. Each
 * test's folder holds the package, the data folder used as XDG_DATA_HOME and, through
 * EVDATRA_STUB_LOG_DIR, msiexec.log. The first test passes the package's real SHA-256 and expects
 * one install call with the staged arguments and the pending file removed. The second passes
 * another checksum and expects exit code 1, no install call and the pending file kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Updater
{
    /// <summary>
    /// U1: the built updater run with mono and the msiexec stand-in on PATH. Kept out of parallel
    /// runs because the updater waits for any process named SLDWORKS.
    /// </summary>
    [CollectionDefinition(nameof(UpdaterTests), DisableParallelization = true)]
    [Collection(nameof(UpdaterTests))]
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test starts with an empty folder.
        /// </summary>
        private readonly string _folder = TestEnvironment.NewFolder();

        [Fact]
        public void InstallsStagedMsiAndRemovesPendingFile()
        {
            var msi = WritePackage("Evdatra CAD Plugin 1.2.3.msi");
            var pendingPath = WritePending(msi, Sha256(msi));

            var run = RunUpdater(pendingPath);

            Assert.Equal(0, run.ExitCode);
            // Exactly one call: /i, the quoted package path, then InstallArguments from the
            // pending file unchanged.
            Assert.Equal(new[] { "/i \"" + msi + "\" /qn REBOOT=ReallySuppress" }, File.ReadAllLines(Path.Combine(_folder, "msiexec.log")));
            Assert.False(File.Exists(pendingPath));
            // This log lies under the data folder that RunUpdater sets as XDG_DATA_HOME.
            Assert.Contains("Updater finished. version=1.2.3", File.ReadAllText(Path.Combine(_folder, "data", "EVDATRA", "CAD Plugin", "logs", "updater.log")));
        }

        [Fact]
        public void RefusesPackageWithWrongChecksum()
        {
            var msi = WritePackage("plugin.msi");
            var pendingPath = WritePending(msi, new string('0', 64));

            var run = RunUpdater(pendingPath);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("MSI checksum mismatch", run.StdErr);
            Assert.False(File.Exists(Path.Combine(_folder, "msiexec.log")));
            Assert.True(File.Exists(pendingPath));
        }

        private string WritePackage(string name)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, "MSI package bytes");
            return path;
        }

        private string WritePending(string msi, string sha256)
        {
            var path = Path.Combine(_folder, "pending-update.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new PendingPluginUpdate
            {
                Version = "1.2.3",
                PackagePath = msi,
                Sha256 = sha256,
                InstallArguments = "/qn REBOOT=ReallySuppress"
            }));
            return path;
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            {
                // Lowercase hex without dashes: BitConverter gives "AB-CD-..." and this returns
                // "abcd...", 64 characters, the form the first test shows the updater accepts.
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private (int ExitCode, string StdErr) RunUpdater(string pendingPath)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location), "evdatra.CadPlugin.Updater.exe");
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" --pending \"" + pendingPath + "\" --timeout-seconds 10")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // stubs/bin goes first on PATH, so the updater's msiexec call resolves there.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(TestEnvironment.RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_folder, "data");
            startInfo.EnvironmentVariables["EVDATRA_STUB_LOG_DIR"] = _folder;
            using (var process = Process.Start(startInfo))
            {
                var stdOut = process.StandardOutput.ReadToEndAsync();
                // Stderr is read to the end while stdout drains in the background, so neither full
                // pipe can stall the updater.
                var stdErr = process.StandardError.ReadToEnd();
                // 60 s leaves room beyond the 10 s timeout passed to the updater.
                Assert.True(process.WaitForExit(60000), "updater did not exit");
                stdOut.Wait();
                return (process.ExitCode, stdErr);
            }
        }
    }
}
