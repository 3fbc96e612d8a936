/*
 * Publishes a release into the fixture's releases folder, which the server serves under /releases.
 * The test then reads the release's manifest, finds it newer than 1.0.0, and downloads and stages
 * the package. Replacing the package afterwards makes its SHA-256 differ from the manifest's.
 * Staging into a new folder is then refused, and nothing is written.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Tests.Support;
using Newtonsoft.Json;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Domain
{
    [Collection(EvdatraServerCollection.Name)]
    public class PluginUpdateServiceTests
    {
        private readonly EvdatraServerFixture _server;

        public PluginUpdateServiceTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task PublishedNewerReleaseIsStagedAndBadPackageRefused()
        {
            // A unique channel name keeps this release's folder and URL apart from others
            // published under the same releases root.
            var channel = "stable-" + Guid.NewGuid().ToString("N");
            var folder = Path.Combine(_server.ReleasesRoot, "evdatra-cad-plugin-solidworks", channel);
            Directory.CreateDirectory(folder);
            var msi = Path.Combine(folder, "evdatra-cad-plugin-9.1.0.msi");
            File.WriteAllText(msi, "msi package 9.1.0");
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(new PluginUpdateManifest
            {
                Version = "9.1.0",
                Channel = channel,
                DownloadUrl = "evdatra-cad-plugin-9.1.0.msi",
                Sha256 = PluginUpdateService.ComputeSha256(msi)
            }));
            var url = _server.BaseUrl + "/releases/evdatra-cad-plugin-solidworks/" + channel + "/manifest.json";
            var service = new PluginUpdateService(new HttpClient());

            // A channel with no published manifest yields null rather than an exception.
            Assert.Null(await service.TryReadManifestAsync(url.Replace(channel, "unpublished")));

            var manifest = await service.TryReadManifestAsync(url);
            Assert.True(service.IsNewerThanCurrent("1.0.0", manifest));
            var updates = TestEnvironment.NewFolder();
            // Staging copies the package into the updates folder and writes pending-update.json
            // with the manifest's version.
            var pending = await service.DownloadAndPrepareAsync(manifest, updates);
            Assert.Equal(File.ReadAllText(msi), File.ReadAllText(pending.PackagePath));
            Assert.Equal("9.1.0", JsonConvert.DeserializeObject<PendingPluginUpdate>(File.ReadAllText(Path.Combine(updates, "pending-update.json"))).Version);

            // The package replaced after the manifest was published no longer matches its checksum.
            File.WriteAllText(msi, "tampered package!");
            var refused = TestEnvironment.NewFolder();
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndPrepareAsync(manifest, refused));
            // The refused folder stays completely empty, so a failed checksum leaves neither a
            // package nor a pending record behind.
            Assert.Empty(Directory.GetFiles(refused));
        }
    }
}
