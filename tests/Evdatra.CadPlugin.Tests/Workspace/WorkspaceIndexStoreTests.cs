/*
 * Checks WorkspaceIndexStore against a fresh workspace root. A second file mapping with the same
 * FileId must replace the first row and not add one. A preview stored with a null variant must be
 * found only by the same product, null variant and source checksum.
 */
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Workspace
{
    public class WorkspaceIndexStoreTests
    {
        private readonly WorkspaceIndexStore _store = new WorkspaceIndexStore();
        private readonly PluginSettings _settings = new PluginSettings { WorkspaceRoot = TestEnvironment.NewFolder(), ProjectCode = "PRJ-1" };

        [Fact]
        public void FileMappingUpsertReplacesTheRow()
        {
            _store.UpsertFileMapping(_settings, new CadFileInfo { FileId = 5, ProductId = 10, Role = "model", ChecksumSha256 = "aaa", ByteSize = 10 }, "a.sldprt", "/x/a.sldprt");
            _store.UpsertFileMapping(_settings, new CadFileInfo { FileId = 5, ProductId = 10, Role = "model", ChecksumSha256 = "bbb", ByteSize = 20 }, "a.sldprt", "/x/a.sldprt");

            var file = Assert.Single(_store.LoadLocalFiles(_settings.WorkspaceRoot));
            Assert.Equal(5, file.FileId);
            Assert.Equal("bbb", file.ChecksumSha256);
            Assert.Equal(20, file.ByteSize);
        }

        [Fact]
        public void PreviewIsFoundByProductNullVariantAndSourceChecksum()
        {
            // The trailing 100 and 2 come back as ServerFileId and ServerRevision.
            _store.UpsertPreview(_settings, 10, null, "src-1", "png-1", "p.png", "/x/p.png", 100, 2);

            var found = _store.FindPreview(_settings, 10, null, "src-1");
            Assert.NotNull(found);
            Assert.Null(found.VariantId);
            Assert.Equal("png-1", found.PreviewChecksumSha256);
            Assert.Equal(100, found.ServerFileId);
            Assert.Equal(2, found.ServerRevision);
            // Same product and null variant but another source checksum finds nothing.
            Assert.Null(_store.FindPreview(_settings, 10, null, "src-2"));
        }
    }
}
