/*
 * Applies a pending plugin update described by a JSON record. It reads the record path and a wait
 * timeout from command-line switches, checks that the record names an existing .msi file, and
 * waits until no SolidWorks process remains. It then verifies the optional SHA-256, runs msiexec
 * elevated, and removes the record. Each step throws on failure; Main catches the exception,
 * appends it to updater.log, writes the message to stderr and returns 1, while success returns 0.
 * The checksum is checked after the wait, right before the install.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;

namespace Evdatra.CadPlugin.Updater
{
    internal static class Program
    {
        /// <summary>
        /// GetProcessesByName expects the process name without ".exe".
        /// </summary>
        private const string SolidWorksProcessName = "SLDWORKS";

        private static int Main(string[] args)
        {
            try
            {
                var pendingPath = ReadArgument(args, "--pending") ?? PluginUpdateService.DefaultPendingUpdatePath();
                // A missing or unparsable value gives 300 seconds.
                var timeoutSeconds = ReadIntArgument(args, "--timeout-seconds", 300);
                var logPath = ResolveLogPath();

                Log(logPath, "Updater started. pending=" + pendingPath);

                var pending = ReadPendingUpdate(pendingPath);
                ValidatePendingUpdate(pending);

                WaitForSolidWorksExit(timeoutSeconds, logPath);
                VerifyChecksum(pending);
                InstallMsi(pending, logPath);
                // The record is removed only after a successful install, so a failed run leaves it
                // in place for another attempt; TryDelete swallows errors, so a leftover record
                // never turns success into failure.
                TryDelete(pendingPath, logPath);

                Log(logPath, "Updater finished. version=" + pending.Version);
                return 0;
            }
            catch (Exception exception)
            {
                // logPath is declared inside the try block, so the path is resolved again here; if
                // resolving or writing the log throws, that exception escapes Main.
                Log(ResolveLogPath(), "Updater failed: " + exception);
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        private static PendingPluginUpdate ReadPendingUpdate(string pendingPath)
        {
            if (string.IsNullOrWhiteSpace(pendingPath) || !File.Exists(pendingPath))
            {
                throw new FileNotFoundException("Pending update file not found.", pendingPath);
            }

            // A JSON "null" document deserializes to null, and the fallback turns it into an empty
            // record that then goes through the same validation.
            return JsonConvert.DeserializeObject<PendingPluginUpdate>(File.ReadAllText(pendingPath))
                ?? new PendingPluginUpdate();
        }

        private static void ValidatePendingUpdate(PendingPluginUpdate pending)
        {
            if (pending == null)
            {
                throw new InvalidOperationException("Pending update is empty.");
            }

            if (string.IsNullOrWhiteSpace(pending.PackagePath))
            {
                throw new InvalidOperationException("Pending update does not contain packagePath.");
            }

            if (!File.Exists(pending.PackagePath))
            {
                throw new FileNotFoundException("Update package not found.", pending.PackagePath);
            }

            // The extension test ignores case, so "Setup.MSI" passes.
            if (!pending.PackagePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only MSI packages are supported now: " + pending.PackagePath);
            }
        }

        private static void WaitForSolidWorksExit(int timeoutSeconds, string logPath)
        {
            // The timeout is clamped to at least one second, so at least one check always runs;
            // with the default 300 seconds and 2-second sleeps, that is about 150 polls.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));

            while (DateTime.UtcNow < deadline)
            {
                var processes = Process.GetProcessesByName(SolidWorksProcessName);
                if (processes.Length == 0)
                {
                    Log(logPath, "SolidWorks is not running.");
                    return;
                }

                Log(logPath, "Waiting for SolidWorks exit. processes=" + string.Join(",", processes.Select(p => p.Id.ToString(CultureInfo.InvariantCulture))));
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            // Reached only when SolidWorks was still seen at the last poll before the deadline.
            throw new TimeoutException("SolidWorks is still running. Close SolidWorks and run updater again.");
        }

        private static void VerifyChecksum(PendingPluginUpdate pending)
        {
            // An empty or missing hash skips verification entirely.
            if (string.IsNullOrWhiteSpace(pending.Sha256))
            {
                return;
            }

            var actual = PluginUpdateService.ComputeSha256(pending.PackagePath);
            // The stored value is trimmed and compared ignoring case, so surrounding whitespace or
            // letter case in the record does not cause a mismatch.
            if (!string.Equals(actual, pending.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("MSI checksum mismatch. Expected " + pending.Sha256 + ", actual " + actual);
            }
        }

        private static void InstallMsi(PendingPluginUpdate pending, string logPath)
        {
            var arguments = "/i \"" + pending.PackagePath + "\" " + NormalizeInstallArguments(pending.InstallArguments);
            Log(logPath, "Starting msiexec " + arguments);

            // UseShellExecute with the "runas" verb asks Windows to start msiexec elevated, which
            // can show a UAC prompt; if the prompt is declined, Process.Start throws and Main
            // reports the failure.
            var startInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas"
            };

            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("Unable to start msiexec.");
                }

                process.WaitForExit();
                Log(logPath, "msiexec exitCode=" + process.ExitCode.ToString(CultureInfo.InvariantCulture));

                // 3010 is the Windows Installer code for success that needs a restart, so it
                // counts as success.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                {
                    throw new InvalidOperationException("MSI installation failed. Exit code: " + process.ExitCode);
                }
            }
        }

        private static string NormalizeInstallArguments(string arguments)
        {
            // Null or whitespace-only arguments fall back to /qn, a quiet install with no user
            // interface.
            var normalized = (arguments ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            return "/qn";
        }

        private static string ReadArgument(string[] args, string name)
        {
            if (args == null)
            {
                return null;
            }

            // The loop stops one element early so that every match has a following value; a
            // trailing "--pending" with nothing after it is treated as absent, and the first match
            // wins.
            for (var index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }

            return null;
        }

        private static int ReadIntArgument(string[] args, string name, int fallback)
        {
            int value;
            return int.TryParse(ReadArgument(args, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        private static string ResolveLogPath()
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVDATRA", "CAD Plugin", "logs");
            // CreateDirectory does nothing when the folder already exists, so calling this on
            // every run is harmless.
            Directory.CreateDirectory(logDir);
            return Path.Combine(logDir, "updater.log");
        }

        private static void Log(string logPath, string message)
        {
            // Each call opens, appends to and closes the file, and any write error propagates to
            // the caller.
            File.AppendAllText(
                logPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }

        private static void TryDelete(string path, string logPath)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception)
            {
                Log(logPath, "Unable to delete " + path + ": " + exception.Message);
            }
        }
    }
}
