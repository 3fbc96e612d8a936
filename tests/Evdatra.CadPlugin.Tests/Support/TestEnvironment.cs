using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Evdatra.CadPlugin.Tests.Support
{
    /// <summary>
    /// The run settings written by the test project start the test host with HOME, XDG_CONFIG_HOME
    /// and XDG_DATA_HOME in a fresh temporary folder. When the assembly loads, this refuses to run
    /// if they are not, so no test touches the real user's settings, session or workspace.
    /// </summary>
    internal static class TestEnvironment
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            var temp = Path.GetTempPath();
            foreach (var folder in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                if (!Environment.GetFolderPath(folder).StartsWith(temp, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(folder + " is not in " + temp + ": run the tests with dotnet test, whose run settings set HOME and XDG_*.");
                }
            }
        }

        /// <summary>
        /// The checkout's root: the first folder above the test assembly holding the solution.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                var directory = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location));
                while (!File.Exists(Path.Combine(directory.FullName, "Evdatra.CadPlugin.sln")))
                {
                    directory = directory.Parent ?? throw new DirectoryNotFoundException("Evdatra.CadPlugin.sln not found above the test assembly.");
                }

                return directory.FullName;
            }
        }

        /// <summary>
        /// A new empty folder under the temporary HOME.
        /// </summary>
        public static string NewFolder()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
