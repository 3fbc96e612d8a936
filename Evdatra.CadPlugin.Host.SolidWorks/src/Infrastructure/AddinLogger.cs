using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evdatra.CadPlugin.Host.SolidWorks.Infrastructure
{
    /// <summary>
    /// Add-in diagnostics: each line is appended to addin.log beside the updater's log and passed
    /// to MessageLogged. Logging never throws.
    /// </summary>
    public static class AddinLogger
    {
        private static readonly object Sync = new object();

        public static event Action<string> MessageLogged;

        public static string LogFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EVDATRA", "CAD Plugin", "logs", "addin.log");

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + (message ?? string.Empty);
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }

            try
            {
                MessageLogged?.Invoke(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The whole log file, or an empty string when it is missing or cannot be read.
        /// </summary>
        public static string ReadAllSafe()
        {
            try
            {
                lock (Sync)
                {
                    return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath, Encoding.UTF8) : string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
