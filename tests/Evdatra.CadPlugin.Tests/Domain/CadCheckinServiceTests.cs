/*
 * Drives one part through checkout, check-in and release against the shared test server. After
 * each step it checks both what CadCheckinService reports and how many locks the server lists for
 * that variant. The part is first synced into a fresh workspace, so a local file and a manifest
 * exist to work on. The steps must run in this order because each check-in and release needs an
 * earlier checkout.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Domain
{
    /// <summary>
    /// Being in the server collection lets xUnit hand the shared EvdatraServerFixture to the
    /// constructor. xUnit also runs this class one test at a time with the other classes in that
    /// collection.
    /// </summary>
    [Collection(EvdatraServerCollection.Name)]
    public class CadCheckinServiceTests
    {
        private readonly EvdatraServerFixture _server;

        public CadCheckinServiceTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task CheckoutCheckinAndReleaseFollowTheServerLock()
        {
            var cad = await _server.LoginAsync();
            // Index 1 of the created assembly is used as the part to lock. The sync test treats
            // index 0 as the assembly root.
            var part = (await _server.CreateAssemblyAsync(cad))[1];
            var settings = _server.NewSettings();
            var manifests = new WorkspaceManifestStore();
            var synced = await new CadFileSyncService(cad, new WorkspacePathPolicy(), manifests).SyncProductAsync(settings, part.ProductId, part.VariantId);
            var path = Path.Combine(synced.ProductRoot, part.CanonicalFileName);
            var checkin = new CadCheckinService(cad, new WorkspacePathPolicy(), manifests);
            // The server is asked again on each call, so each assertion sees the lock count at
            // that moment.
            Func<Task<int>> serverLocks = async () => (await cad.ListLocksAsync(part.ProductId, part.VariantId, null)).Items.Count;

            // Checking in with no checkout made yet is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => checkin.CheckinAsync(settings, part.ProductId, part.VariantId, path, "model"));

            var checkout = await checkin.CheckoutAsync(settings, part.ProductId, part.VariantId, path, "model");
            // Checkout takes a variant-scoped lock on revision 1, the revision synced above, and
            // the server then lists exactly one lock.
            Assert.Equal(new object[] { "variant", 1, 1 }, new object[] { checkout.Scope, checkout.BaseRevision, await serverLocks() });
            var unchanged = await checkin.CheckinAsync(settings, part.ProductId, part.VariantId, path, "model");
            // The file was not edited, so check-in skips the upload but still releases the lock,
            // leaving zero server locks.
            Assert.Equal(new[] { true, false, true }, new[] { unchanged.SkippedUnchanged, unchanged.Uploaded, unchanged.Released });
            Assert.Equal(0, await serverLocks());

            await checkin.CheckoutAsync(settings, part.ProductId, part.VariantId, path, "model");
            // Appending changes the file's content and its SHA-256, so the next check-in cannot be
            // skipped.
            File.AppendAllText(path, " v2");
            var changed = await checkin.CheckinAsync(settings, part.ProductId, part.VariantId, path, "model");
            Assert.Equal(new[] { true, true }, new[] { changed.Uploaded, changed.Released });
            var latest = await cad.GetLatestFileAsync(part.ProductId, "model", part.VariantId);
            // The upload becomes revision 2, and the server's checksum for it equals the local
            // file's SHA-256.
            Assert.Equal(new object[] { 2, PluginUpdateService.ComputeSha256(path) }, new object[] { latest.Revision, latest.ChecksumSha256 });
            Assert.Equal(0, await serverLocks());

            // A new checkout starts from revision 2. ReleaseAsync then gives up that lock without
            // a check-in, returns the same lock id and removes the lock from the local manifest
            // too.
            var again = await checkin.CheckoutAsync(settings, part.ProductId, part.VariantId, path, "model");
            Assert.Equal(2, again.BaseRevision);
            Assert.Equal(again.LockId, (await checkin.ReleaseAsync(settings, part.ProductId, part.VariantId)).LockId);
            Assert.Equal(0, await serverLocks());
            Assert.Empty(manifests.Load(again.ManifestPath).Locks);
        }
    }
}
