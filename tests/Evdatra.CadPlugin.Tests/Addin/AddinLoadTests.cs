/*
 * Exercises the add-in's load and unload against the shared test server through AddinHarness, with
 * each test's UI work run on UiThread. One test checks what loading adds to the host: command
 * items, command tabs and one task pane. It also checks that a session stored earlier is reused
 * without a login, and that disposing the harness removes everything again. The other test
 * publishes a newer release on the server and lets the add-in stage it at load. After unload it
 * waits for the updater to run the msiexec found first on PATH, whose log then holds its command
 * line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.Addin;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    /// <summary>
    /// Tests in this xUnit collection share one EvdatraServerFixture, so they see the same server
    /// data and do not run in parallel with each other.
    /// </summary>
    [Collection(EvdatraServerCollection.Name)]
    public class AddinLoadTests
    {
        private readonly EvdatraServerFixture _server;

        public AddinLoadTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void LoadJoinsCommandsPaneAndStoredSessionAndUnloadRemovesThem() => UiThread.Run(() =>
        {
            // This separate client is built on the same plugin name as the add-in and is disposed
            // before the harness starts, so the add-in must find the stored session on its own.
            using (var earlier = new EvdatraApiClient(_server.BaseUrl, new AuthSessionStore(AddinHarness.PluginName)))
            {
                earlier.LoginAsync("designer", "designer123").GetAwaiter().GetResult();
            }

            // h is declared outside the using so that the checks after disposal can inspect what
            // unloading left in the host.
            AddinHarness h;
            using (h = new AddinHarness(_server, s => s.CommandTabName = "evdatra-test"))
            {
                var items = h.App.Commands.ActiveItems;
                Assert.Contains(items, i => i.Callback == "OnSelectProject" && i.Name == "Выбрать проект");
                // The enable callback and the catalog-open callback must not appear among the
                // shown command items.
                Assert.DoesNotContain(items, i => i.Callback == "OnEnable" || i.Callback == "OnOpenCatalogItem");
                Assert.All(items, i => Assert.True(h.App.IsCommandEnabled(i)));
                // Three tabs are expected. Each must carry the configured CommandTabName and hold
                // exactly one box listing the active items' command ids in the same order.
                Assert.Equal(3, h.App.Commands.Tabs.Count);
                Assert.All(h.App.Commands.Tabs, t => Assert.Equal(items.Select(i => i.CommandId), Assert.Single(t.Boxes).CommandIds));
                Assert.All(h.App.Commands.Tabs, t => Assert.Equal("evdatra-test", t.Name));
                Assert.True(Assert.Single(h.App.TaskPanes).Active);

                // The stored session is used without a login dialog and the startup refresh lists the projects.
                h.WaitFor(() => h.Find<ListView>("projectList").Items.Count == 2, "the startup catalog refresh");
                Assert.True(h.Find<Button>("logoutButton").Enabled);
                Assert.Contains("Выберите проект EVDATRA", h.Status);
                Assert.Empty(h.Messages);
            }

            // Disposing the harness unloads the add-in, so its pane, command groups and tabs must
            // all be gone.
            Assert.Empty(h.App.TaskPanes);
            Assert.Empty(h.App.Commands.Groups);
            Assert.Empty(h.App.Commands.Tabs);
        });

        [Fact]
        public void NewerReleaseIsStagedAtLoadAndTheUpdaterInstallsItAfterUnload()
        {
            // The folder, package and manifest go under the fixture's ReleasesRoot, matching the
            // relative UpdateManifestUrl set below. DownloadUrl is the package's bare file name,
            // and Sha256 and ByteSize are computed from the written file so they match what is
            // downloaded.
            string folder = Path.Combine(_server.ReleasesRoot, "evdatra-cad-plugin-solidworks", "stable");
            Directory.CreateDirectory(folder);
            string msi = Path.Combine(folder, "evdatra-cad-plugin-99.0.0.msi");
            File.WriteAllText(msi, "msi package 99.0.0");
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(new PluginUpdateManifest
            {
                Version = "99.0.0",
                DownloadUrl = Path.GetFileName(msi),
                Sha256 = PluginUpdateService.ComputeSha256(msi),
                ByteSize = new FileInfo(msi).Length
            }));
            // The updater executable has to sit beside the add-in's assembly for the install after
            // unload to happen.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(SolidWorksUnifiedAddin).Assembly.Location), "evdatra.CadPlugin.Updater.exe")));
            string stubLogs = TestEnvironment.NewFolder();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting stubs/bin first on PATH makes the msiexec there the one that runs; it writes
            // msiexec.log into EVDATRA_STUB_LOG_DIR.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnvironment.RepoRoot, "stubs", "bin") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("EVDATRA_STUB_LOG_DIR", stubLogs);
            try
            {
                // pending is set inside the UiThread delegate and read after it returns.
                PendingPluginUpdate pending = null;
                // A manifest address relative to ApiBaseUrl is joined to it.
                UiThread.Run(() =>
                {
                    using (var h = new AddinHarness(_server, s =>
                    {
                        s.AutoCheckUpdates = true;
                        s.UpdateManifestUrl = "releases/evdatra-cad-plugin-solidworks/stable/manifest.json";
                    }))
                    {
                        h.WaitFor(() => h.Status.Contains("Скачано обновление 99.0.0. Установится после закрытия SolidWorks."), "the staged update");
                        // The staged update record at the default pending path gives the package
                        // path the updater is expected to install.
                        pending = JsonConvert.DeserializeObject<PendingPluginUpdate>(File.ReadAllText(PluginUpdateService.DefaultPendingUpdatePath()));
                    }
                });

                string log = Path.Combine(stubLogs, "msiexec.log");
                // The updater runs after the harness is gone, so the log is polled every 200 ms
                // for up to 300 tries, about 60 seconds.
                for (int i = 0; i < 300 && !File.Exists(log); i++)
                {
                    Thread.Sleep(200);
                }

                // Expected command line: /i with the quoted staged package path, and /qn for an
                // install without UI.
                Assert.Equal("/i \"" + pending.PackagePath + "\" /qn", File.ReadAllText(log).Trim());
            }
            finally
            {
                // PATH and the log variable are restored even when an assertion fails, so later
                // tests in the same process see the original environment.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("EVDATRA_STUB_LOG_DIR", null);
            }
        }
    }
}
