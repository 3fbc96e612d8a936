/*
 * Turns workspace and file metadata into absolute paths under a workspace root. Library products,
 * recognized by node Kind or Origin, get an "id__name" folder under libraries/standard or
 * libraries/purchased. Every other product goes under projects/<project code>, and that code must
 * be present. FindNode chooses the node a file belongs to, names are cleaned of invalid file-name
 * characters, and every returned path passes EnsureUnderRoot, which throws if the path resolves
 * outside the root.
 */
using System;
using System.IO;
using System.Linq;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Infrastructure.Workspace
{
    public sealed class WorkspacePathPolicy
    {
        public string GetProductRoot(string workspaceRoot, CadWorkspace workspace)
        {
            var root = NormalizeRoot(workspaceRoot);
            var node = FindNode(workspace, new CadFileInfo
            {
                ProductId = workspace?.ProductId ?? workspace?.Root?.ProductId ?? 0,
                VariantId = workspace?.VariantId ?? workspace?.Root?.VariantId
            });
            var productDir = ResolveContainerPath(workspace, node);
            // For example, root "C:\ws\" with a node of Kind "fst", id 12 and name "Bolt" gives
            // "C:\ws\libraries\standard\products\12__Bolt".
            return EnsureUnderRoot(root, Path.Combine(root, productDir));
        }

        public string GetManifestPath(string workspaceRoot, CadWorkspace workspace)
        {
            return EnsureUnderRoot(
                NormalizeRoot(workspaceRoot),
                Path.Combine(GetProductRoot(workspaceRoot, workspace), ".evdatra", "manifest.json"));
        }

        public string GetLocalPath(string workspaceRoot, CadWorkspace workspace, CadFileInfo file)
        {
            var root = NormalizeRoot(workspaceRoot);
            var node = FindNode(workspace, file);
            // A missing or blank original name becomes "file_<id>", e.g. "file_42", or "file_0"
            // when there is no file.
            var fileName = SafeFileName(file?.OriginalName, "file_" + (file?.FileId ?? 0));
            // Files with the preview role go into .evdatra\preview inside the container; all other
            // roles sit directly in it.
            var relative = Path.Combine(ResolveContainerPath(workspace, node), ResolveFileFolder(file), fileName);
            return EnsureUnderRoot(root, Path.Combine(root, relative));
        }

        public string ToRelativePath(string workspaceRoot, string fullPath)
        {
            var root = NormalizeRoot(workspaceRoot);
            var target = Path.GetFullPath(fullPath ?? string.Empty);
            // The root ends with a separator, so a sibling such as "C:\wsx" does not pass for root
            // "C:\ws\"; the comparison ignores case.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Path is outside workspace root: " + target);
            }

            // The result has no leading separator, so "C:\ws\projects\A\x.step" becomes
            // "projects\A\x.step".
            return target.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static CadWorkspaceNode FindNode(CadWorkspace workspace, CadFileInfo file)
        {
            if (workspace == null || file == null)
            {
                return null;
            }

            // Matching goes in order: exact product and variant, where two null variants compare
            // equal; then the first node of the same product; then a node copied from Root.
            var exact = workspace.Nodes?.FirstOrDefault(n => n.ProductId == file.ProductId && n.VariantId == file.VariantId);
            if (exact != null)
            {
                return exact;
            }

            var product = workspace.Nodes?.FirstOrDefault(n => n.ProductId == file.ProductId);
            if (product != null)
            {
                return product;
            }

            if (workspace.Root != null && workspace.Root.ProductId == file.ProductId)
            {
                return new CadWorkspaceNode
                {
                    ProductId = workspace.Root.ProductId,
                    VariantId = workspace.Root.VariantId,
                    ProductName = workspace.Root.ProductName,
                    VariantTitle = workspace.Root.VariantTitle,
                    Kind = workspace.Root.Kind,
                    Origin = workspace.Root.Origin
                };
            }

            return null;
        }

        private static string ResolveContainerPath(CadWorkspace workspace, CadWorkspaceNode node)
        {
            // Each value falls back through the node, then the workspace, then its Root, ending at
            // id 0 and the name "product".
            var productId = node?.ProductId ?? workspace?.ProductId ?? workspace?.Root?.ProductId ?? 0;
            var productName = node?.ProductName ?? workspace?.Root?.ProductName ?? "product";
            var productSegment = SafeSegment(productId + "__" + SafeSegment(productName, "product"), "0__product");
            if (IsStandardLibraryNode(node))
            {
                return Path.Combine("libraries", "standard", "products", productSegment);
            }

            if (IsPurchasedLibraryNode(node))
            {
                return Path.Combine("libraries", "purchased", "products", productSegment);
            }

            // Non-library nodes share one folder per project code with no product segment, and a
            // blank code throws, even when the call comes from GetProductRoot.
            return Path.Combine("projects", SafeSegment(RequireProjectCode(workspace?.ProjectCode), "project"));
        }

        private static bool IsStandardLibraryNode(CadWorkspaceNode node)
        {
            // Kind must be "fst" after trimming, in any case; this check runs before the purchased
            // check, so it wins when both apply.
            return string.Equals((node?.Kind ?? string.Empty).Trim(), "fst", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPurchasedLibraryNode(CadWorkspaceNode node)
        {
            var origin = (node?.Origin ?? string.Empty).Trim();
            // Origin "buy" or "stock", in any case, marks a purchased library product.
            return string.Equals(origin, "buy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(origin, "stock", StringComparison.OrdinalIgnoreCase);
        }

        private static string ResolveFileFolder(CadFileInfo file)
        {
            var role = (file?.Role ?? string.Empty).Trim().ToLowerInvariant();
            return role == "preview" ? Path.Combine(".evdatra", "preview") : string.Empty;
        }

        /// <summary>
        /// This uses the same normalization as WorkspaceIndexStore, so the index database and these
        /// paths resolve to the same root.
        /// </summary>
        private static string NormalizeRoot(string workspaceRoot)
        {
            var value = string.IsNullOrWhiteSpace(workspaceRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "EVDATRA")
                : Environment.ExpandEnvironmentVariables(workspaceRoot.Trim());
            var fullPath = Path.GetFullPath(value);
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private static string RequireProjectCode(string projectCode)
        {
            var value = (projectCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Workspace path cannot be built without CAD projectCode.");
            }

            return value;
        }

        private static string EnsureUnderRoot(string root, string path)
        {
            var fullPath = Path.GetFullPath(path);
            // GetFullPath collapses ".." segments, so any combination that climbs above the root
            // fails this check and throws.
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Resolved path is outside workspace root: " + fullPath);
            }

            return fullPath;
        }

        private static string SafeSegment(string value, string defaultValue)
        {
            var result = string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
            // Every invalid character becomes '_', including directory separators, so a name can
            // never add folder levels; on Windows "a/b:c" becomes "a_b_c".
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalid, '_');
            }

            return result.Length == 0 ? defaultValue : result;
        }

        private static string SafeFileName(string value, string defaultValue)
        {
            var safe = SafeSegment(value, defaultValue);
            // Dots are valid file-name characters, so "." and ".." survive SafeSegment, but as a
            // name they would refer to a directory, so they fall back to the default.
            return safe == "." || safe == ".." ? defaultValue : safe;
        }
    }
}
