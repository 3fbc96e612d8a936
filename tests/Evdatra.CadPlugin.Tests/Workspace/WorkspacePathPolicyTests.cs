/*
 * Checks where WorkspacePathPolicy puts local files. Project nodes go under projects/<projectCode>
 * and previews into that folder's .evdatra/preview. Library nodes go under libraries/standard or
 * libraries/purchased, in a folder named <productId>__<productName>. It also checks refusals: a
 * project code or path that leaves the root, and a blank project code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Workspace
{
    public class WorkspacePathPolicyTests
    {
        private readonly WorkspacePathPolicy _policy = new WorkspacePathPolicy();
        private readonly string _root = TestEnvironment.NewFolder();

        /// <summary>
        /// Product 10 is the project assembly; 42 goes to the standard library by Kind fst and 43
        /// to the purchased one by Origin buy.
        /// </summary>
        private static CadWorkspace Workspace(string projectCode)
        {
            return new CadWorkspace
            {
                ProductId = 10,
                ProjectCode = projectCode,
                Nodes = new List<CadWorkspaceNode>
                {
                    new CadWorkspaceNode { ProductId = 10, ProductName = "Рама", Kind = "asm" },
                    new CadWorkspaceNode { ProductId = 42, ProductName = "Bolt M6", Kind = "fst" },
                    new CadWorkspaceNode { ProductId = 43, ProductName = "Motor", Origin = "buy" }
                }
            };
        }

        [Fact]
        public void PlacesProjectPartsUnderProjectAndLibraryPartsUnderTheirLibraries()
        {
            var workspace = Workspace("PRJ-1");

            Assert.Equal(Path.Combine(_root, "projects", "PRJ-1", "top.sldasm"),
                _policy.GetLocalPath(_root, workspace, new CadFileInfo { FileId = 1, ProductId = 10, Role = "model", OriginalName = "top.sldasm" }));
            Assert.Equal(Path.Combine(_root, "projects", "PRJ-1", ".evdatra", "preview", "top.png"),
                _policy.GetLocalPath(_root, workspace, new CadFileInfo { FileId = 2, ProductId = 10, Role = "preview", OriginalName = "top.png" }));
            Assert.Equal(Path.Combine(_root, "libraries", "standard", "products", "42__Bolt M6", "bolt.sldprt"),
                _policy.GetLocalPath(_root, workspace, new CadFileInfo { FileId = 3, ProductId = 42, Role = "model", OriginalName = "bolt.sldprt" }));
            Assert.Equal(Path.Combine(_root, "libraries", "purchased", "products", "43__Motor", "motor.sldprt"),
                _policy.GetLocalPath(_root, workspace, new CadFileInfo { FileId = 4, ProductId = 43, Role = "model", OriginalName = "motor.sldprt" }));
            // An OriginalName of .. is not used; the file falls back to file_<FileId>, here
            // file_5, in the project folder.
            Assert.Equal(Path.Combine(_root, "projects", "PRJ-1", "file_5"),
                _policy.GetLocalPath(_root, workspace, new CadFileInfo { FileId = 5, ProductId = 10, OriginalName = ".." }));
            Assert.Equal(Path.Combine(_root, "projects", "PRJ-1", ".evdatra", "manifest.json"), _policy.GetManifestPath(_root, workspace));
        }

        [Fact]
        public void RefusesPathsOutsideRootAndWorkspaceWithoutProject()
        {
            Assert.Throws<InvalidOperationException>(() => _policy.GetProductRoot(_root, Workspace("..")));
            // This path begins with the root's text but lies in the sibling folder root+"2", so
            // the check must compare whole folder names, not a string prefix.
            Assert.Throws<InvalidOperationException>(() => _policy.ToRelativePath(_root, _root + "2" + Path.DirectorySeparatorChar + "a.sldprt"));
            // A whitespace-only project code counts as missing, and the message names projectCode.
            var missing = Assert.Throws<InvalidOperationException>(() => _policy.GetProductRoot(_root, Workspace(" ")));
            Assert.Contains("projectCode", missing.Message);
        }
    }
}
