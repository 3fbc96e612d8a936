/*
 * Runs the add-in's workspace commands against the test server and checks the resulting files,
 * server state and messages. It covers opening a catalog assembly, sync, identity repair, assembly
 * packages, checkout and checkin locks, and opening the product folder. Commands are started by
 * callback name through the application's command invocation, with dialog answers queued before
 * the command runs. Folders opened in Explorer are observed through an executable placed first on
 * PATH that logs its argument. The static helpers at the end are shared with the save-flow tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Evdatra.CadPlugin.Tests.Support;
using SolidWorks.StandIn;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    /// <summary>
    /// Workspace jobs of the pane and command group: open from the catalog, sync, identity repair,
    /// package, locks and the product folder.
    /// </summary>
    [Collection(EvdatraServerCollection.Name)]
    public class WorkspaceJobsTests
    {
        private readonly EvdatraServerFixture _server;

        public WorkspaceJobsTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void OpenCatalogAssemblyDownloadsItsClosureAndOpensIt() => UiThread.Run(() =>
        {
            // Registers an assembly tree on the server before the add-in starts; nodes[0] is the
            // root whose files the open must bring down.
            CadNodeRegisterResponse[] nodes = Call(async () => await _server.CreateAssemblyAsync(await _server.LoginAsync()));
            using (var h = new AddinHarness(_server))
            {
                LoginWithProject(h);
                ListView list = h.Find<ListView>("assemblyList");
                // The catalog fills asynchronously, so the test waits until the assembly's entry
                // appears; each item's Tag holds its catalog entry.
                h.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => ((PluginCatalogItem)i.Tag).ProductId == nodes[0].ProductId), "the assembly in the catalog");
                PluginCatalogItem item = list.Items.Cast<ListViewItem>().Select(i => (PluginCatalogItem)i.Tag).First(i => i.ProductId == nodes[0].ProductId);

                // A result of 1 means the open was accepted; the download and open finish later,
                // hence the wait on the active document's title.
                Assert.Equal(1, h.Addin.OnOpenCatalogItem(item));
                h.WaitFor(() => (h.App.ActiveDoc as StandInDocument)?.Title == nodes[0].CanonicalFileName, "the downloaded assembly to open");

                string folder = Path.GetDirectoryName(((StandInDocument)h.App.ActiveDoc).PathName);
                Assert.StartsWith(h.Settings.WorkspaceRoot, folder);
                // Every registered node's file must sit in the folder of the opened assembly.
                Assert.All(nodes, n => Assert.True(File.Exists(Path.Combine(folder, n.CanonicalFileName)), n.CanonicalFileName));
                Assert.Empty(h.Messages);
            }
        });

        [Fact]
        public void SyncRegistersAnUnboundDocumentAsRootAndDownloadsItsFiles() => UiThread.Run(() =>
        {
            // A copied sample file that has no server identity yet.
            string path = Path.Combine(AddinHarness.CopySamples(), "Top.SLDPRT");
            using (var h = new AddinHarness(_server))
            {
                h.Login();
                StandInDocument doc = h.Open(path);
                // Sync writes the new product id into both the document properties and the file,
                // and adds the product as a project root.
                Command(h, "OnSync");

                string productId = Property(doc, "EVDATRA_PRODUCT_ID");
                Assert.Contains("EVDATRA_PRODUCT_ID = " + productId, File.ReadAllText(path));
                CadProjectRootsResponse roots = Call(async () => await (await _server.LoginAsync()).ListProjectRootsAsync(EvdatraServerFixture.ProjectCode));
                Assert.Contains(roots.Items, r => r.ProductId.ToString() == productId);
                string message = Assert.Single(h.Messages);
                // One file downloaded, none skipped and no locks, followed by the folder under the
                // workspace root.
                Assert.StartsWith("Синхронизация файлов из EVDATRA завершена.\nСкачано: 1\nПропущено: 0\nАктивных lock-ов: 0\nПапка: " + h.Settings.WorkspaceRoot, message);
                // The last line carries the folder after its label; the file downloaded there must
                // have the same text as the local one.
                string root = message.Split('\n').Last().Substring("Папка: ".Length);
                Assert.Equal(File.ReadAllText(path), File.ReadAllText(Path.Combine(root, "Top.SLDPRT")));
            }
        });

        [Fact]
        public void RepairRewritesTheCanonicalIdentityFromTheServer() => UiThread.Run(() =>
        {
            string uid = Guid.NewGuid().ToString("D");
            CadNodeRegisterResponse node = Call(async () => await (await _server.LoginAsync()).RegisterNodeAsync(new CadNodeRegisterRequest
            {
                ProjectCode = EvdatraServerFixture.ProjectCode,
                LocalUid = uid,
                DocumentType = "part",
                ProductName = "Кронштейн",
                Configuration = "Default",
                CreationContext = "first_save",
                DesignationGroupSegment = "1100"
            }));
            string path = Path.Combine(TestEnvironment.NewFolder(), "Кронштейн.SLDPRT");
            // The file claims product 987654 variant 1, while its local uid matches the registered
            // node, so repair must replace both ids with the server's.
            File.WriteAllText(path, "[properties]\nEVDATRA_PRODUCT_ID = 987654\nEVDATRA_VARIANT_ID = 1\nEVDATRA_LOCAL_UID = " + uid + "\n");
            using (var h = new AddinHarness(_server))
            {
                h.Login();
                StandInDocument doc = h.Open(path);
                // Answers Yes to the confirmation that ends in a question and OK to every other
                // message box.
                h.MessageAnswer = text => text.EndsWith("Продолжить?") ? DialogResult.Yes : DialogResult.OK;
                Command(h, "OnRepairActiveDocumentIdentity");

                // The first message is the confirmation naming the old ids; the second reports the
                // restored ones.
                Assert.Contains("Старый productId/variantId: 987654/1", h.Messages[0]);
                Assert.Equal("EVDATRA identity файла восстановлена.\nproductId: " + node.ProductId + "\nvariantId: " + node.VariantId + "\nkind: part", h.Messages[1]);
                Assert.Equal(new[] { node.ProductId.ToString(), node.VariantId.ToString() }, new[] { Property(doc, "EVDATRA_PRODUCT_ID"), Property(doc, "EVDATRA_VARIANT_ID") });
                Assert.Contains("EVDATRA_PRODUCT_ID = " + node.ProductId, File.ReadAllText(path));
                Assert.Equal(2, h.Messages.Count);
            }
        });

        [Fact]
        public void PackageCopiesTheAssemblyWithReadmeAndOpensTheFolder() => UiThread.Run(() =>
        {
            // Explorer launches are logged to this folder by the executable placed on PATH.
            string logs = StubLogs();
            string samples = AddinHarness.CopySamples();
            using (var h = new AddinHarness(_server))
            {
                h.Open(Path.Combine(samples, "Stand.SLDASM"));
                // The dialog answer is queued before the command that shows the dialog.
                string folder = Package(h, null);

                Command(h, "OnCreateAssemblyPackage");
                // With default options the package keeps the subfolder and the drawing; paths are
                // relative and sorted in ordinal order.
                Assert.Equal(new[] { "00_README.txt", "Frame/Frame.SLDASM", "Frame/Leg.SLDPRT", "Stand.SLDASM", "Stand.SLDDRW", "Top.SLDPRT" }, Files(folder));
                Assert.Contains("Source assembly: " + Path.Combine(samples, "Stand.SLDASM"), File.ReadAllText(Path.Combine(folder, "00_README.txt")));
                // The message counts the five files found in the assembly, one fewer than the list
                // above, because 00_README.txt is written by the package itself.
                Assert.Equal("Пакет сборки сформирован.\nИсточник: активная сборка\nФайлов найдено SolidWorks: 5\nПапка: " + folder, Assert.Single(h.Messages));
                h.WaitFor(() => File.Exists(Path.Combine(logs, "explorer.log")), "explorer.exe");
                // The folder opened in Explorer must be the package folder.
                Assert.Equal(folder, File.ReadAllText(Path.Combine(logs, "explorer.log")).Trim());
            }
        });

        [Fact]
        public void PackageHonoursOptionsPrefersASelectedSubAssemblyAndRefusesAPart() => UiThread.Run(() =>
        {
            StubLogs();
            string samples = AddinHarness.CopySamples();
            using (var h = new AddinHarness(_server))
            {
                h.Open(Path.Combine(samples, "Stand.SLDASM"));
                // Turning off drawings, adding suppressed components and flattening into one
                // folder gives Shelf.SLDPRT, no subfolder and no drawing.
                string folder = Package(h, f =>
                {
                    Check(f, "Добавить связанные чертежи", false);
                    Check(f, "Добавить подавленные компоненты", true);
                    Check(f, "Сложить все файлы в одну папку", true);
                });
                Command(h, "OnCreateAssemblyPackage");
                Assert.Equal(new[] { "00_README.txt", "Frame.SLDASM", "Leg.SLDPRT", "Shelf.SLDPRT", "Stand.SLDASM", "Top.SLDPRT" }, Files(folder));

                // With a component selected, the Frame sub-assembly is packaged instead of the
                // open assembly, this time with default options.
                Assert.True(h.App.SelectComponent("Frame-1"));
                folder = Package(h, null);
                Command(h, "OnCreateAssemblyPackage");
                Assert.Equal(new[] { "00_README.txt", "Frame.SLDASM", "Leg.SLDPRT" }, Files(folder));
                Assert.StartsWith("Пакет сборки сформирован.\nИсточник: выделенная подсборка\n", h.Messages.Last());

                h.Open(Path.Combine(samples, "Top.SLDPRT"));
                folder = Package(h, null);
                // With a part open and nothing selected, the command returns 0, shows an error and
                // writes no package.
                Command(h, "OnCreateAssemblyPackage", 0);
                Assert.Equal("Ошибка формирования пакета: Откройте сборку или выделите подсборку в дереве/графике SolidWorks.", h.Messages.Last());
                Assert.False(File.Exists(Path.Combine(folder, "00_README.txt")));
            }
        });

        [Fact]
        public void CheckoutCheckinReleaseAndLockStatusFollowTheServerLock() => UiThread.Run(() =>
        {
            string path = Path.Combine(AddinHarness.CopySamples(), "Top.SLDPRT");
            using (var h = new AddinHarness(_server))
            {
                h.Login();
                StandInDocument doc = h.Open(path);
                // Sync first gives the part its product id and revision 1.
                Command(h, "OnSync");
                int productId = int.Parse(Property(doc, "EVDATRA_PRODUCT_ID"));
                EvdatraCadClient cad = Call(_server.LoginAsync);
                Func<int> serverLocks = () => Call(() => cad.ListLocksAsync(productId, null, null)).Items.Count;
                // Clearing the sync message lets the final count of 6 cover only the lock
                // commands.
                h.Messages.Clear();

                Command(h, "OnCheckout");
                Assert.Matches(@"^Документ взят в работу\.\nLock ID: \d+\nBase revision: 1$", h.Messages.Last());
                Command(h, "OnShowLockStatus");
                Assert.Matches(@"^Server locks: #\d+ \w+ by designer$", h.Messages.Last());
                Assert.Equal(1, serverLocks());

                doc.Data.Properties.Add(new PropertyEntry { Name = "Материал", Value = "Сталь" });
                // Checkin uploads the edited file as revision 2 and releases the lock.
                Command(h, "OnCheckin");
                Assert.StartsWith("Сдача изменений завершена.\n", h.Messages.Last());
                Assert.Contains("\nReleased: True", h.Messages.Last());
                CadFileInfo latest = Call(() => cad.GetLatestFileAsync(productId, "model"));
                Assert.Equal(new object[] { 2, PluginUpdateService.ComputeSha256(path) }, new object[] { latest.Revision, latest.ChecksumSha256 });
                Assert.Equal(0, serverLocks());
                Command(h, "OnShowLockStatus");
                Assert.Equal("Server locks: нет активных lock-ов", h.Messages.Last());

                // A new checkout starts from revision 2; releasing it without changes leaves no
                // lock.
                Command(h, "OnCheckout");
                Assert.EndsWith("Base revision: 2", h.Messages.Last());
                Command(h, "OnReleaseLock");
                Assert.StartsWith("Lock освобожден: ", h.Messages.Last());
                Assert.Equal(0, serverLocks());
                Assert.Equal(6, h.Messages.Count);
            }
        });

        [Fact]
        public void OpenProductFolderShowsTheSyncedProductFolder() => UiThread.Run(() =>
        {
            string logs = StubLogs();
            using (var h = new AddinHarness(_server))
            {
                h.Login();
                h.Open(Path.Combine(AddinHarness.CopySamples(), "Top.SLDPRT"));
                Command(h, "OnSync");
                // The last line of the sync message gives the product folder that the button must
                // open.
                string root = Assert.Single(h.Messages).Split('\n').Last().Substring("Папка: ".Length);

                h.Click("openFolderButton");
                h.WaitFor(() => File.Exists(Path.Combine(logs, "explorer.log")), "explorer.exe");
                Assert.Equal(root, File.ReadAllText(Path.Combine(logs, "explorer.log")).Trim());
                Assert.Single(h.Messages);
            }
        });

        /// <summary>
        /// Logs in and picks the fixture's project in the project dialog, as a user does first.
        /// </summary>
        internal static void LoginWithProject(AddinHarness h)
        {
            h.Login();
            // The answer accepts the dialog with its default choice; the wait below confirms that
            // this was the fixture's project.
            h.Answer<ProjectSelectionForm>(f =>
            {
                ((Button)f.AcceptButton).PerformClick();
                return DialogResult.None;
            });
            h.Click("selectProjectButton");
            // The selection completes asynchronously and is confirmed only through the status
            // text.
            h.WaitFor(() => h.Status.Contains("Проект: " + EvdatraServerFixture.ProjectCode), "the selected project");
        }

        /// <summary>
        /// Queues the answer of the package dialog: a new output folder, the given option changes, Create.
        /// </summary>
        private static string Package(AddinHarness h, Action<Form> options)
        {
            // A "package" path inside a new folder, so each call gets an output location that does
            // not exist yet.
            string folder = Path.Combine(TestEnvironment.NewFolder(), "package");
            h.Answer<PackageOptionsDialog>(f =>
            {
                // The dialog has a single text box, the output folder; the options are applied
                // before accepting so they take effect for this package.
                f.Controls.OfType<TextBox>().Single().Text = folder;
                options?.Invoke(f);
                ((Button)f.AcceptButton).PerformClick();
                return DialogResult.None;
            });
            return folder;
        }

        private static void Check(Form form, string text, bool value)
        {
            form.Controls.OfType<CheckBox>().Single(c => c.Text == text).Checked = value;
        }

        private static string[] Files(string folder)
        {
            // Cuts each path after the folder and its separator, giving entries such as
            // Frame/Leg.SLDPRT, then sorts them in ordinal order so the expected arrays compare
            // regardless of file-system order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Puts stubs/bin first on PATH and points its log at a new folder, so explorer.exe started by
        /// the add-in is the stand-in and records its arguments there.
        /// </summary>
        private static string StubLogs()
        {
            string bin = Path.Combine(TestEnvironment.RepoRoot, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // The prefix is added only once, so repeated calls do not keep growing PATH.
            if (!path.StartsWith(bin + Path.PathSeparator, StringComparison.Ordinal))
            {
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            }

            string logs = TestEnvironment.NewFolder();
            // Each call points the log at a new folder, so a test sees only the Explorer launches
            // made after it.
            Environment.SetEnvironmentVariable("EVDATRA_STUB_LOG_DIR", logs);
            return logs;
        }

        /// <summary>
        /// Runs a command-group callback as its button does and checks its result, showing the
        /// messages shown so far when it differs.
        /// </summary>
        internal static void Command(AddinHarness h, string callback, int expected = 1)
        {
            // InvokeCommand returns the callback's int result; most commands are expected to
            // return 1, and the package refusal returns 0.
            Assert.True(h.App.InvokeCommand(callback) == expected, callback + ": " + string.Join(" | ", h.Messages));
        }

        /// <summary>
        /// A direct server call from the test, run off the UI thread so its awaits do not wait for
        /// the UI thread's synchronization context.
        /// </summary>
        internal static T Call<T>(Func<Task<T>> call)
        {
            // Task.Run moves the awaits to the thread pool, so blocking on the result does not
            // deadlock the UI thread that runs the test.
            return Task.Run(call).GetAwaiter().GetResult();
        }

        internal static string Property(StandInDocument doc, string name)
        {
            // Value of the first property with exactly that name, or null when the document has
            // none.
            return doc.Data.Properties.FirstOrDefault(p => p.Name == name)?.Value;
        }
    }
}
