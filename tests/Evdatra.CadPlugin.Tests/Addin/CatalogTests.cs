/*
 * Checks the add-in's catalog pane against the shared test server. The first test uploads a PNG
 * preview for a new assembly and picks the fixture's project in the project selection dialog. It
 * expects that choice to be saved in settings and the assembly to be listed with its preview. It
 * also expects an assembly created later to appear after a manual refresh. The second test opens a
 * file carrying EVDATRA identity properties with no project configured. It expects the identity in
 * the status text and the project to be resolved from the node.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    [Collection(EvdatraServerCollection.Name)]
    public class CatalogTests
    {
        private readonly EvdatraServerFixture _server;

        public CatalogTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SelectedProjectIsSavedAndItsAssembliesShowWithPreviewsAndManualRefresh() => UiThread.Run(() =>
        {
            EvdatraCadClient cad = AddinHarness.Await(_server.LoginAsync);
            // Only the first node returned by CreateAssemblyAsync is used; its ProductId and
            // VariantId tie the preview upload to it.
            CadNodeRegisterResponse assembly = AddinHarness.Await(() => _server.CreateAssemblyAsync(cad))[0];
            string png = Path.Combine(TestEnvironment.NewFolder(), "preview.png");
            // A blank 16×16 bitmap is enough for a preview; its SHA-256 is sent with the upload as
            // ChecksumSha256.
            using (var image = new Bitmap(16, 16))
            {
                image.Save(png, ImageFormat.Png);
            }

            AddinHarness.Await(() => cad.UploadStreamAsync(new CadUploadStreamRequest { ProductId = assembly.ProductId, VariantId = assembly.VariantId, Role = "preview", OriginalName = "preview.png", ChecksumSha256 = PluginUpdateService.ComputeSha256(png) }, png));

            using (var h = new AddinHarness(_server, s => s.ProjectCode = "PRS-01"))
            {
                h.Login();
                h.WaitFor(() => h.Find<ListView>("projectList").Items.Count == 2, "the projects");
                // The handler is registered before the click that opens the dialog. It selects the
                // row whose PluginCatalogItem tag has the fixture's project code and presses the
                // form's AcceptButton itself.
                h.Answer<ProjectSelectionForm>(f =>
                {
                    f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => ((PluginCatalogItem)i.Tag).ProjectCode == EvdatraServerFixture.ProjectCode).Selected = true;
                    ((Button)f.AcceptButton).PerformClick();
                    return DialogResult.None;
                });
                h.Click("selectProjectButton");
                Assert.Equal(EvdatraServerFixture.ProjectCode, h.Settings.ProjectCode);

                ListView assemblies = h.Find<ListView>("assemblyList");
                // A row whose ImageKey is no longer placeholder shows that the uploaded preview
                // reached the list, not only the assembly.
                h.WaitFor(() => assemblies.Items.Cast<ListViewItem>().Any(i => ((PluginCatalogItem)i.Tag).ProductId == assembly.ProductId && i.ImageKey != "placeholder"), "the assembly with its preview");
                Assert.Contains("Проект: " + EvdatraServerFixture.ProjectCode, h.Status);

                // This assembly is created after the list was first filled, so only the refresh
                // button can bring it in.
                CadNodeRegisterResponse added = AddinHarness.Await(() => _server.CreateAssemblyAsync(cad))[0];
                h.Click("refreshCatalogButton");
                h.WaitFor(() => assemblies.Items.Cast<ListViewItem>().Any(i => ((PluginCatalogItem)i.Tag).ProductId == added.ProductId), "the assembly added before the manual refresh");
                Assert.Empty(h.Messages);
            }
        });

        [Fact]
        public void OpenedRegisteredDocumentShowsIdentityAndResolvesItsProject() => UiThread.Run(() =>
        {
            CadNodeRegisterResponse node = AddinHarness.Await(async () => (await _server.CreateAssemblyAsync(await _server.LoginAsync()))[0]);
            string path = Path.Combine(TestEnvironment.NewFolder(), "Тележка.SLDASM");
            // The file body is text with a [properties] section holding the product id, variant id
            // and local uid that the status line later reports as the document's identity.
            File.WriteAllText(path, "[properties]\nEVDATRA_PRODUCT_ID = " + node.ProductId + "\nEVDATRA_VARIANT_ID = " + node.VariantId + "\nEVDATRA_LOCAL_UID = uid-a16\n");

            // An empty ProjectCode leaves the project to be found from the opened node's usage.
            using (var h = new AddinHarness(_server, s => s.ProjectCode = string.Empty))
            {
                h.Login();
                h.WaitFor(() => h.Find<ListView>("projectList").Items.Count == 2, "the projects");
                h.Open(path);
                Assert.Contains("EVDATRA identity: productId=" + node.ProductId + ", variantId=" + node.VariantId + ", localUid=uid-a16", h.Status);
                // The project is resolved after Open returns, so settings and status are waited
                // for instead of asserted at once.
                h.WaitFor(() => h.Settings.ProjectCode == EvdatraServerFixture.ProjectCode, "the project resolved from node usage");
                h.WaitFor(() => h.Status.Contains("Проект: " + EvdatraServerFixture.ProjectCode), "the resolved project in the pane");
                Assert.Contains("Рабочий контекст EVDATRA: Тележка.SLDASM", h.Status);
            }
        });
    }
}
