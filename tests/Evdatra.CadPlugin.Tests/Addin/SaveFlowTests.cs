/*
 * Runs the add-in's save handling against the test server. It covers first saves answered through
 * the first-save dialog, later saves that upload only changed files, and the direct BOM sync
 * written to the workspace manifest and the server. The private helpers share one pattern: queue a
 * dialog answer, call Save3 on the document, then read back document properties, the latest server
 * file or the manifest. Server-side checks go through a separately logged-in client via Call, and
 * each test ends by asserting that no message, or exactly the expected one, was shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Evdatra.CadPlugin.Tests.Support;
using SolidWorks.StandIn;
using Xunit;
using static Evdatra.CadPlugin.Tests.Addin.WorkspaceJobsTests;

namespace Evdatra.CadPlugin.Tests.Addin
{
    /// <summary>
    /// SolidWorks' own save events as the add-in joins them: first save with server numbering,
    /// after-save upload and the direct BOM sync of assemblies.
    /// </summary>
    [Collection(EvdatraServerCollection.Name)]
    public class SaveFlowTests
    {
        private readonly EvdatraServerFixture _server;

        public SaveFlowTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void FirstSaveNumbersAndRedirectsIntoTheWorkspaceAndLaterSavesUploadAndSyncTheBom() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                LoginWithProject(h);
                // A second client logged in to the same server reads revisions, locks and edges
                // independently of the add-in.
                EvdatraCadClient cad = Call(_server.LoginAsync);
                var part = (StandInDocument)h.App.NewPart();
                // The group passed here becomes the third segment checked by the pattern below,
                // for example EVD.KRN.1100.001.
                string code = FirstSave(h, part, "Втулка", "1100");

                Assert.Matches(@"^EVD\.KRN\.1100\.\d{3}$", code);
                // The first save moves the file into WorkspaceRoot/projects/<project code>/, named
                // with the designation followed by the entered name.
                Assert.Equal(Path.Combine(h.Settings.WorkspaceRoot, "projects", EvdatraServerFixture.ProjectCode, code + " Втулка.SLDPRT"), part.PathName);
                Assert.Contains("EVDATRA_PRODUCT_ID = ", File.ReadAllText(part.PathName));
                int partId = int.Parse(Property(part, "EVDATRA_PRODUCT_ID"));
                Assert.Equal(1, Latest(cad, partId).Revision);
                // Adding a property changes the file content, so the next save must upload
                // revision 2 with a checksum equal to the local file's SHA-256.
                part.Data.Properties.Add(new PropertyEntry { Name = "Материал", Value = "Бронза" });
                Save(h, part);
                Assert.Equal(new object[] { 2, PluginUpdateService.ComputeSha256(part.PathName) }, new object[] { Latest(cad, partId).Revision, Latest(cad, partId).ChecksumSha256 });

                var assembly = (StandInAssembly)h.App.NewAssembly();
                assembly.AddComponent(part);
                string assemblyCode = FirstSave(h, assembly, "Узел", "1100");
                int assemblyId = int.Parse(Property(assembly, "EVDATRA_PRODUCT_ID"));
                Assert.Matches(@"^EVD\.KRN\.1100\.\d{3}$", assemblyCode);
                Assert.Equal(assemblyCode + " Узел.SLDASM", Path.GetFileName(assembly.PathName));
                WorkspaceManifest manifest = Manifest(h);
                // The manifest records parent revision 1 and a single direct child: the part with
                // quantity 1.
                Assert.Equal(new object[] { 1, partId, 1m }, new object[] { manifest.ParentRevision, manifest.DirectChildren.Single().ProductId, manifest.DirectChildren.Single().Quantity });
                // The same parent-child edge must also reach the server's workspace graph for the
                // assembly.
                CadWorkspaceEdge edge = Call(() => cad.GetWorkspaceAsync(assemblyId, null, EvdatraServerFixture.ProjectCode)).Edges.Single(e => e.ParentProductId == assemblyId);
                Assert.Equal(new object[] { partId, 1m }, new object[] { edge.ProductId, edge.Quantity });
                Assert.False(string.IsNullOrEmpty(manifest.DirectBomHash));
                Assert.Empty(h.Messages);
            }
        });

        [Fact]
        public void SaveSkipsAnUnchangedFileUploadsAChangedOneAndReleasesTheLockWhenTheUploadIsRefused() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                LoginWithProject(h);
                EvdatraCadClient cad = Call(_server.LoginAsync);
                var part = (StandInDocument)h.App.NewPart();
                FirstSave(h, part, "Шайба", "1100");
                int partId = int.Parse(Property(part, "EVDATRA_PRODUCT_ID"));
                // Counts the server locks on the part; after each save the add-in must leave none
                // behind.
                Func<int> serverLocks = () => Call(() => cad.ListLocksAsync(partId, null, null)).Items.Count;

                // DownloadedAt of the part's manifest entry; if it is unchanged after a save, the
                // file was not uploaded again.
                Func<DateTime?> recorded = () => Manifest(h).Files.Single(f => f.ProductId == partId).DownloadedAt;
                DateTime? uploaded = recorded();
                Save(h, part);
                Assert.Equal(uploaded, recorded());
                Assert.Equal(1, Latest(cad, partId).Revision);
                part.Data.Properties.Add(new PropertyEntry { Name = "Масса", Value = "0.1" });
                Save(h, part);
                Assert.Equal(2, Latest(cad, partId).Revision);
                Assert.Equal(0, serverLocks());

                // The test client takes a lock and uploads a different file under the same name,
                // raising the server revision to 3 without the add-in knowing, so the add-in's
                // next upload still rests on revision 2.
                string other = Path.Combine(TestEnvironment.NewFolder(), Path.GetFileName(part.PathName));
                File.WriteAllText(other, "changed elsewhere");
                Call(async () =>
                {
                    CadLockInfo lockInfo = await cad.AcquireLockAsync(new CadLockRequest { ProductId = partId, Scope = "product" });
                    await cad.UploadStreamAsync(new CadUploadStreamRequest { ProductId = partId, VariantId = int.Parse(Property(part, "EVDATRA_VARIANT_ID")), OriginalName = Path.GetFileName(other), LockToken = lockInfo.LockToken }, other);
                    return await cad.ReleaseLockAsync(lockInfo.LockId, "test upload");
                });
                part.Data.Properties.Add(new PropertyEntry { Name = "Покрытие", Value = "Цинк" });
                Save(h, part);
                // The save still succeeds locally, and a single message reports the unfinished
                // sync with the server's conflict code. The revision stays at the test's 3, and
                // the lock the add-in took is released.
                Assert.StartsWith("Файл сохранен локально, но EVDATRA-синхронизация не завершилась: ", Assert.Single(h.Messages));
                Assert.Contains("cad_revision_conflict", h.Messages[0]);
                Assert.Equal(3, Latest(cad, partId).Revision);
                Assert.Equal(0, serverLocks());
            }
        });

        [Fact]
        public void DirectBomGroupsInstancesKeepsAssembliesApartAndIsSkippedWhileAChildHasNoIdentity() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                LoginWithProject(h);
                EvdatraCadClient cad = Call(_server.LoginAsync);
                var part = (StandInDocument)h.App.NewPart();
                FirstSave(h, part, "Болт", "1100");
                int partId = int.Parse(Property(part, "EVDATRA_PRODUCT_ID"));
                var assembly = (StandInAssembly)h.App.NewAssembly();
                assembly.AddComponent(part);
                // Two instances of the same part must collapse into one manifest child with
                // quantity 2.
                assembly.AddComponent(part);
                FirstSave(h, assembly, "Соединение", "1100");
                int assemblyId = int.Parse(Property(assembly, "EVDATRA_PRODUCT_ID"));
                Assert.Equal(new object[] { partId, 2m }, new object[] { Manifest(h).DirectChildren.Single().ProductId, Manifest(h).DirectChildren.Single().Quantity });
                Func<decimal> serverQuantity = () => Call(() => cad.GetWorkspaceAsync(assemblyId, null, EvdatraServerFixture.ProjectCode)).Edges.Single(e => e.ParentProductId == assemblyId && e.ProductId == partId).Quantity;

                // Another assembly of the project saved in between is no base for this one's BOM.
                var other = (StandInAssembly)h.App.NewAssembly();
                other.AddComponent(part);
                FirstSave(h, other, "Фланец", "1100");
                // A third instance is added and the first assembly is made active again. Despite
                // the other assembly's save in between, the quantity sent must be 3, counted from
                // this assembly alone.
                assembly.AddComponent(part);
                Activate(h, assembly);
                Save(h, assembly);
                Assert.Equal(3m, serverQuantity());
                // Kept so it can be compared with the manifest after the skipped sync.
                WorkspaceManifest synced = Manifest(h);

                assembly.AddComponent(part);
                // A fourth instance is added together with a part that was never saved; that part
                // has no product id, so the whole direct BOM sync is skipped.
                assembly.AddComponent((StandInDocument)h.App.NewPart());
                Activate(h, assembly);
                Save(h, assembly);
                Assert.Contains("Direct BOM sync skipped: У дочернего компонента нет EVDATRA_PRODUCT_ID", AddinLogger.ReadAllSafe());
                WorkspaceManifest skipped = Manifest(h);
                // Skipping leaves the hash, revision 2 and quantity 3 unchanged, even though the
                // assembly now holds four instances of the part.
                Assert.Equal(new object[] { synced.DirectBomHash, 2, 3m }, new object[] { skipped.DirectBomHash, skipped.ParentRevision, skipped.DirectChildren.Single().Quantity });
                Assert.Equal(3m, serverQuantity());
                Assert.Empty(h.Messages);
            }
        });

        [Fact]
        public void FirstSaveOfAPartInsideARegisteredAssemblyTakesTheAssemblysGroup() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                LoginWithProject(h);
                var assembly = (StandInAssembly)h.App.NewAssembly();
                // The parent assembly is registered first, in group 2200.
                string assemblyCode = FirstSave(h, assembly, "Каретка", "2200");
                Assert.StartsWith("EVD.KRN.2200.", assemblyCode);
                var part = (StandInDocument)h.App.NewPart();
                assembly.AddComponent(part);

                var shown = new List<string>();
                // With a registered parent, the dialog shows the parent's designation and no group
                // label, and the part takes the parent's 2200 group rather than the 1100 passed
                // here.
                string code = FirstSave(h, part, "Ролик", "1100", shown);
                Assert.Contains("Родительская сборка: " + assemblyCode, shown);
                Assert.DoesNotContain("Группа обозначений", shown);
                Assert.StartsWith("EVD.KRN.2200.", code);
                // The server's node usage must list the assembly as the part's only parent.
                CadNodeUsageResponse usage = Call(async () => await (await _server.LoginAsync()).GetNodeUsageAsync(int.Parse(Property(part, "EVDATRA_PRODUCT_ID")), null));
                Assert.Equal(int.Parse(Property(assembly, "EVDATRA_PRODUCT_ID")), usage.Items.Single().ParentProductId);
            }
        });

        /// <summary>
        /// Saves a new document, answering the first-save dialog with "save to EVDATRA", the name and,
        /// when the dialog asks for one, the designation group; returns the designation written.
        /// </summary>
        private static string FirstSave(AddinHarness h, StandInDocument doc, string name, string group, List<string> shown = null)
        {
            h.Answer<FirstSaveDialog>(f =>
            {
                // Labels are collected before the boxes are filled, for tests that check what the
                // dialog showed.
                shown?.AddRange(f.Controls.OfType<Label>().Select(l => l.Text));
                // The name box comes first; a second box exists only when the dialog asks for the
                // designation group.
                TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = name;
                if (boxes.Length > 1)
                {
                    boxes[1].Text = group;
                }

                // The button is found by its caption and clicked so its own handler runs; the
                // answer then returns None instead of a result of its own.
                f.Controls.OfType<Button>().Single(b => b.Text == "Сохранить в EVDATRA").PerformClick();
                return DialogResult.None;
            });
            Save(h, doc);
            // The designation is read from the document property the add-in wrote during the save.
            return Property(doc, "Обозначение");
        }

        private static void Save(AddinHarness h, StandInDocument doc)
        {
            int errors = 0;
            int warnings = 0;
            // If Save3 returns false, the test fails and reports the error count and every message
            // shown so far.
            Assert.True(doc.Save3(1, ref errors, ref warnings), "Save3 errors=" + errors + ": " + string.Join(" | ", h.Messages));
        }

        private static void Activate(AddinHarness h, StandInDocument doc)
        {
            int errors = 0;
            // Activates the document by its title, so the next save acts on it after another
            // document was worked on.
            h.App.ActivateDoc3(doc.Title, false, 0, ref errors);
        }

        private static CadFileInfo Latest(EvdatraCadClient cad, int productId)
        {
            // The product's latest "model" file on the server, carrying its revision and SHA-256
            // checksum.
            return Call(() => cad.GetLatestFileAsync(productId, "model"));
        }

        private static WorkspaceManifest Manifest(AddinHarness h)
        {
            // The manifest is loaded afresh from WorkspaceRoot/projects/<project
            // code>/.evdatra/manifest.json on every call, so each read sees the state left by the
            // last save.
            return new WorkspaceManifestStore().Load(Path.Combine(h.Settings.WorkspaceRoot, "projects", EvdatraServerFixture.ProjectCode, ".evdatra", "manifest.json"));
        }
    }
}
