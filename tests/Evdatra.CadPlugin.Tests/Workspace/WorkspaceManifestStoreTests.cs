/*
 * Saves a WorkspaceManifest twice through WorkspaceManifestStore at a path whose .evdatra folder
 * does not exist yet, then loads it back. It also checks that a truncated JSON file loads as an
 * empty manifest instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Workspace
{
    public class WorkspaceManifestStoreTests
    {
        private readonly WorkspaceManifestStore _store = new WorkspaceManifestStore();
        private readonly string _path = Path.Combine(TestEnvironment.NewFolder(), ".evdatra", "manifest.json");

        [Fact]
        public void SavedManifestLoadsBackAndOverwrites()
        {
            var manifest = new WorkspaceManifest
            {
                ProductId = 10,
                VariantId = 3,
                ProjectCode = "PRJ-1",
                Files = new List<WorkspaceManifestFile> { new WorkspaceManifestFile { FileId = 5, Role = "model", BaseRevision = 2, Dirty = true } },
                Locks = new List<WorkspaceManifestLock> { new WorkspaceManifestLock { LockId = 7, LockToken = "t" } }
            };
            _store.SaveAtomic(_path, manifest);
            // Changing ParentRevision between saves lets the load show that the second save
            // replaced the first.
            manifest.ParentRevision = 4;
            _store.SaveAtomic(_path, manifest);

            var loaded = _store.Load(_path);
            Assert.Equal(3, loaded.VariantId);
            Assert.Equal("PRJ-1", loaded.ProjectCode);
            Assert.Equal(4, loaded.ParentRevision);
            var file = Assert.Single(loaded.Files);
            Assert.Equal(2, file.BaseRevision);
            Assert.True(file.Dirty);
            Assert.Equal("t", Assert.Single(loaded.Locks).LockToken);
            // No .tmp file may remain beside the manifest after saving.
            Assert.False(File.Exists(_path + ".tmp"));
        }

        [Fact]
        public void BrokenFileLoadsEmpty()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // JSON cut off inside the files array; Load must give ProductId 0 and an empty,
            // non-null Files list.
            File.WriteAllText(_path, "{ \"productId\": 10, \"files\": [");

            var loaded = _store.Load(_path);

            Assert.Equal(0, loaded.ProductId);
            Assert.Empty(loaded.Files);
        }
    }
}
