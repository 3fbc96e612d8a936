/*
 * Checks how CadFileSyncService downloads a product's closure into a workspace and when it fetches
 * files again. The first test syncs the three-node assembly and then edits one part locally. It
 * shows that the default check mode keeps that edit, while "strict" mode replaces it with the
 * server copy. The second test shows that a closure for a different variant stops the sync before
 * anything is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Domain
{
    [Collection(EvdatraServerCollection.Name)]
    public class CadFileSyncServiceTests
    {
        private readonly EvdatraServerFixture _server;

        public CadFileSyncServiceTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task DownloadsClosureOnceAndAgainInStrictModeWhenChanged()
        {
            var cad = await _server.LoginAsync();
            var nodes = await _server.CreateAssemblyAsync(cad);
            var settings = _server.NewSettings();
            // This service also gets a WorkspaceIndexStore, and the index count below reads what
            // it records.
            var sync = new CadFileSyncService(cad, new WorkspacePathPolicy(), new WorkspaceManifestStore(), new WorkspaceIndexStore());

            var first = await sync.SyncProductAsync(settings, nodes[0].ProductId, nodes[0].VariantId);
            // The first sync downloads all three nodes and picks the root's file as the best
            // assembly path. Both the manifest and the workspace index then list three files.
            Assert.Equal(3, first.Downloaded);
            Assert.Equal(nodes[0].CanonicalFileName, Path.GetFileName(first.BestAssemblyPath));
            Assert.Equal("model of " + nodes[0].Code, File.ReadAllText(first.BestAssemblyPath));
            Assert.Equal(3, new WorkspaceManifestStore().Load(first.ManifestPath).Files.Count);
            Assert.Equal(3, new WorkspaceIndexStore().LoadLocalFiles(settings.WorkspaceRoot).Count);

            var part = Path.Combine(first.ProductRoot, nodes[1].CanonicalFileName);
            File.WriteAllText(part, "edited locally");
            // The default mode does not detect the local edit: 0 files are downloaded, 3 are
            // skipped, and the edited text survives.
            var second = await sync.SyncProductAsync(settings, nodes[0].ProductId, nodes[0].VariantId);
            Assert.Equal(new[] { 0, 3 }, new[] { second.Downloaded, second.Skipped });
            Assert.Equal("edited locally", File.ReadAllText(part));

            settings.LocalCheckMode = "strict";
            // Strict mode finds that the edited part no longer matches the server's copy. It
            // downloads only that file (1 downloaded, 2 skipped) and overwrites the local edit.
            var strict = await sync.SyncProductAsync(settings, nodes[0].ProductId, nodes[0].VariantId);
            Assert.Equal(new[] { 1, 2 }, new[] { strict.Downloaded, strict.Skipped });
            Assert.Equal("model of " + nodes[1].Code, File.ReadAllText(part));
        }

        [Fact]
        public async Task ClosureNotMatchingTheRequestedVariantStopsTheSync()
        {
            var cad = await _server.LoginAsync();
            var nodes = await _server.CreateAssemblyAsync(cad);
            var settings = _server.NewSettings();
            var sync = new CadFileSyncService(cad, new WorkspacePathPolicy(), new WorkspaceManifestStore(), new WorkspaceIndexStore());

            // The server answers for a variant it does not know with the product's whole closure,
            // whose files and edges belong to the product's real variant.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sync.SyncProductAsync(settings, nodes[0].ProductId, 987654));
            // The check covers the error text as well as the exception type. The workspace root
            // must also stay empty, so the sync stops before any file or manifest is written.
            Assert.Contains("неполную структуру", ex.Message);
            Assert.Empty(Directory.GetFileSystemEntries(settings.WorkspaceRoot));
        }
    }
}
