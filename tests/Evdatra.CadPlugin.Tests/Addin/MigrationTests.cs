/*
 * Drives the assembly import through the OnMigrateAssembly command on fresh copies of the sample
 * files. Each harness is logged in with a project, has Stand.SLDASM open and answers every prompt.
 * The summary message is compared line by line: a first import copies, uploads and relinks four
 * files, and a second one skips them all. Pressing Stop during registration leaves nothing
 * uploaded or copied, and the scan options change how many files are found.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Evdatra.CadPlugin.Tests.Support;
using SolidWorks.StandIn;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    /// <summary>
    /// Import of the active assembly (A6) through the command group: the job, a repeated import,
    /// cancellation from the progress form and the scan options.
    /// </summary>
    [Collection(EvdatraServerCollection.Name)]
    public class MigrationTests
    {
        private readonly EvdatraServerFixture _server;

        public MigrationTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ImportCopiesUploadsAndRelinksTheAssemblyAndASecondImportSkipsEverything() => UiThread.Run(() =>
        {
            // Each test gets its own copy of the samples, because the import writes identity
            // properties back into these files.
            string samples = AddinHarness.CopySamples();
            using (var h = Start(samples))
            {
                string summary = Migrate(h, 1);
                Assert.Equal(2, h.Messages.Count);
                Assert.StartsWith("Импорт в EVDATRA завершен.\nФайлов найдено: 4\nСкопировано: 4\nПропущено копирование: 0\nЗагружено: 4\nПропущено загрузку: 0\nОшибок загрузки: 0\n" +
                    "Preview проверено: 4\nPreview загружено: 4\nPreview пропущено: 0\nОшибок preview: 0\nBOM синхронизировано: 2\nBOM пропущено: 0\nОшибок BOM: 0\n" +
                    "References обновлено: 4\nReferences пропущено: 0\nОшибок references: 0\nWorkspace: " + Path.Combine(h.Settings.WorkspaceRoot, "projects", EvdatraServerFixture.ProjectCode), summary);

                // The product root is cut from the summary's last line after the Workspace:
                // prefix; the second import must report the same root.
                string productRoot = summary.Split('\n').Last().Substring("Workspace: ".Length);
                WorkspaceManifest manifest = new WorkspaceManifestStore().Load(Path.Combine(productRoot, ".evdatra", "manifest.json"));
                string stand = File.ReadAllText(Path.Combine(samples, "Stand.SLDASM"));
                // The identity is written into the original Stand.SLDASM in the samples folder,
                // not only into the workspace copy.
                Assert.Contains("EVDATRA_PRODUCT_ID = " + manifest.ProductId, stand);

                EvdatraCadClient cad = AddinHarness.Await(_server.LoginAsync);
                CadWorkspace tree = AddinHarness.Await(() => cad.GetWorkspaceAsync(manifest.ProductId, manifest.VariantId, EvdatraServerFixture.ProjectCode));
                // Names are sorted before comparing, so the server's node order does not matter;
                // Shelf is not among the nodes.
                Assert.Equal(new[] { "Frame", "Leg", "Stand", "Top" }, tree.Nodes.Select(n => n.ProductName).OrderBy(n => n));
                CadFileInfo model = AddinHarness.Await(() => cad.GetLatestFileAsync(manifest.ProductId, "model", manifest.VariantId));
                // LocalPath is combined with WorkspaceRoot to find the root product's model copy.
                // The server's latest model must carry that copy's checksum, so the uploaded file
                // equals the copy as it now is on disk.
                string copy = Path.Combine(h.Settings.WorkspaceRoot, manifest.Files.Single(f => f.Role == "model" && f.ProductId == manifest.ProductId).LocalPath);
                Assert.Equal(PluginUpdateService.ComputeSha256(copy), model.ChecksumSha256);
                Assert.NotNull(AddinHarness.Await(() => cad.GetLatestFileAsync(manifest.ProductId, "preview", manifest.VariantId)));
                // References come from the copy's path = lines in file order. The first two now
                // point into the workspace, while Shelf.SLDPRT, which is not among the imported
                // files, keeps its sample path.
                string[] references = File.ReadAllLines(copy).Where(l => l.StartsWith("path = ")).Select(l => l.Substring("path = ".Length)).ToArray();
                Assert.Equal(3, references.Length);
                Assert.All(references.Take(2), r => Assert.StartsWith(h.Settings.WorkspaceRoot, r));
                Assert.Equal(Path.Combine(samples, "Shelf.SLDPRT"), references[2]);

                // Run again on the same workspace, the import finds the same four files but
                // copies, uploads, syncs and relinks nothing. It still checks all four previews
                // and uploads none.
                Assert.StartsWith("Импорт в EVDATRA завершен.\nФайлов найдено: 4\nСкопировано: 0\nПропущено копирование: 4\nЗагружено: 0\nПропущено загрузку: 4\nОшибок загрузки: 0\n" +
                    "Preview проверено: 4\nPreview загружено: 0\nPreview пропущено: 4\nОшибок preview: 0\nBOM синхронизировано: 0\nBOM пропущено: 2\nОшибок BOM: 0\n" +
                    "References обновлено: 0\nReferences пропущено: 4\nОшибок references: 0\nWorkspace: " + productRoot, Migrate(h, 1));
            }
        });

        [Fact]
        public void StopOnTheProgressFormEndsTheImportBeforeAnythingIsUploaded() => UiThread.Run(() =>
        {
            string samples = AddinHarness.CopySamples();
            using (var h = Start(samples))
            {
                // form is set by the Answer handler and read on the import's thread; phase is
                // filled through Invoke and checked after Migrate returns.
                MigrationProgressForm form = null;
                string phase = null;
                h.Answer<MigrationProgressForm>(f =>
                {
                    form = f;
                    return DialogResult.None;
                });
                // Frame's identity is saved on the import's thread while it registers: Stop is pressed there.
                ((StandInAssembly)h.App.Documents.Single(d => d.Title == "Frame.SLDASM")).FileSavePostNotify += (type, name) =>
                {
                    // The handler waits up to 10 seconds for the progress form to exist. It then
                    // reads the label and clicks the form's only button through Invoke, because
                    // WinForms controls must be touched on their own thread.
                    Assert.True(SpinWait.SpinUntil(() => form != null, 10000));
                    form.Invoke(new Action(() =>
                    {
                        phase = form.Controls[0].Text;
                        form.Controls.OfType<Button>().Single().PerformClick();
                    }));
                    return 0;
                };

                // A stopped import makes the command return 0, and its last message is the stop
                // notice.
                Assert.Equal("Импорт в EVDATRA остановлен.", Migrate(h, 0));
                // The phase text shows the import was at the second of four registrations when
                // Stop was pressed.
                Assert.Equal("Регистрация в EVDATRA: 2 / 4", phase);
                Assert.Equal(2, h.Messages.Count);
                // Stand already has a product id, so the root was registered, yet the server has
                // no model file for it. Top never got an identity, and no SolidWorks file reached
                // the workspace.
                int rootId = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(samples, "Stand.SLDASM")), @"EVDATRA_PRODUCT_ID = (\d+)").Groups[1].Value);
                EvdatraCadClient cad = AddinHarness.Await(_server.LoginAsync);
                Assert.Null(AddinHarness.Await(() => cad.GetLatestFileAsync(rootId, "model")));
                Assert.DoesNotContain("EVDATRA_PRODUCT_ID", File.ReadAllText(Path.Combine(samples, "Top.SLDPRT")));
                Assert.Empty(Directory.GetFiles(h.Settings.WorkspaceRoot, "*.SLD*", SearchOption.AllDirectories));
            }
        });

        [Fact]
        public void ScanFollowsIncludeSuppressedIncludeHiddenAndMaxDepth() => UiThread.Run(() =>
        {
            // Including hidden and suppressed components gives five files, against four with the
            // options used in the first test.
            using (var h = Start(AddinHarness.CopySamples(), s => s.IncludeHidden = s.IncludeSuppressed = true))
            {
                Assert.StartsWith("Импорт в EVDATRA завершен.\nФайлов найдено: 5\n", Migrate(h, 1));
                // Both options are turned off and MaxDepth is set to 1 in one step, so only their
                // joint effect is checked: five files down to three.
                h.SaveSettings(s =>
                {
                    s.IncludeHidden = s.IncludeSuppressed = false;
                    s.MaxDepth = 1;
                });
                Assert.StartsWith("Импорт в EVDATRA завершен.\nФайлов найдено: 3\n", Migrate(h, 1));
            }
        });

        /// <summary>
        /// Runs the import command, confirming it, and returns the last message shown.
        /// </summary>
        private static string Migrate(AddinHarness h, int expected)
        {
            int result = h.App.InvokeCommand("OnMigrateAssembly");
            // On a mismatch the failure text carries the return value and every message joined by
            // |. A return of 1 means a finished import and 0 a stopped one.
            Assert.True(result == expected, "OnMigrateAssembly returned " + result + ": " + string.Join(" | ", h.Messages));
            return h.Messages.Last();
        }

        private AddinHarness Start(string samples, Action<PluginSettings> configure = null)
        {
            var h = new AddinHarness(_server, configure);
            WorkspaceJobsTests.LoginWithProject(h);
            h.Open(Path.Combine(samples, "Stand.SLDASM"));
            // Prompts ending with Продолжить? are answered Yes so the import goes ahead; every
            // other message, such as the summary, gets OK.
            h.MessageAnswer = text => text.EndsWith("Продолжить?") ? DialogResult.Yes : DialogResult.OK;
            return h;
        }
    }
}
