/*
 * Brings a product's CAD files from the server into a local workspace folder and returns counts
 * plus the paths of any SolidWorks assembly files found. SyncProductAsync fetches the workspace
 * structure, asks the server which locally indexed files are missing or stale, narrows the server
 * file list to the BOM closure of the requested product/variant by a breadth-first walk over
 * edges, keeps the newest revision per file key and rejects a closure that holds only a lone root
 * file. Each file is then either skipped, when already present locally (and, in strict mode, its
 * SHA-256 matches), or downloaded to a temporary path and moved into place, updating manifest and
 * index per file. The manifest is saved once at the end, so an exception leaves it unsaved while
 * files already moved stay on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Core.Integration;

namespace Evdatra.CadPlugin.Core.Domain
{
    /// <summary>
    /// Summary returned by SyncProductAsync; Downloaded and Skipped together count the files of the
    /// filtered closure that were processed.
    /// </summary>
    public sealed class CadFileSyncResult
    {
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        public string ProjectCode { get; set; } = string.Empty;
        public int Downloaded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Number of workspace locks whose Status equals "active", ignoring case.
        /// </summary>
        public int ActiveLocks { get; set; }
        public string ProductRoot { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        /// <summary>
        /// Set by TrackAssemblyCandidate: the first assembly seen, replaced by any later assembly
        /// belonging to the workspace's own product.
        /// </summary>
        public string BestAssemblyPath { get; set; } = string.Empty;
        public List<string> AssemblyCandidates { get; } = new List<string>();
    }

    public sealed class CadFileSyncService
    {
        /// <summary>
        /// Product/variant pair used while walking the BOM; in IdentityMatches a null VariantId
        /// acts as a wildcard, and a ProductId of zero or less means matching by variant alone.
        /// </summary>
        private sealed class CadIdentity
        {
            public CadIdentity(int productId, int? variantId)
            {
                ProductId = productId;
                VariantId = variantId;
            }

            public int ProductId { get; }
            public int? VariantId { get; }
        }

        private readonly EvdatraCadClient _cadClient;
        private readonly WorkspacePathPolicy _pathPolicy;
        private readonly WorkspaceManifestStore _manifestStore;
        private readonly WorkspaceIndexStore _indexStore;

        public CadFileSyncService(
            EvdatraCadClient cadClient,
            WorkspacePathPolicy pathPolicy,
            WorkspaceManifestStore manifestStore,
            WorkspaceIndexStore indexStore = null)
        {
            _cadClient = cadClient ?? throw new ArgumentNullException(nameof(cadClient));
            _pathPolicy = pathPolicy ?? throw new ArgumentNullException(nameof(pathPolicy));
            _manifestStore = manifestStore ?? throw new ArgumentNullException(nameof(manifestStore));
            _indexStore = indexStore ?? new WorkspaceIndexStore();
        }

        public async Task<CadFileSyncResult> SyncProductAsync(
            PluginSettings settings,
            int productId,
            int? variantId,
            IProgress<CadFileSyncProgress> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            if (productId <= 0) throw new ArgumentOutOfRangeException(nameof(productId), "Product id must be positive.");
            var workspaceRoot = settings?.WorkspaceRoot;
            var projectCode = EvdatraCadClient.RequireProjectCode(settings?.ProjectCode);
            ReportProgress(progress, 0, 0, 0, 0, null, "Подготовка: запрос структуры сборки");
            var workspace = await _cadClient.GetWorkspaceAsync(productId, variantId, projectCode, ct).ConfigureAwait(false);
            var productRoot = _pathPolicy.GetProductRoot(workspaceRoot, workspace);
            var manifestPath = _pathPolicy.GetManifestPath(workspaceRoot, workspace);
            var manifest = _manifestStore.Load(manifestPath);
            ReportProgress(progress, 0, 0, 0, 0, null, "Подготовка: оценка локального кеша");
            // The locally indexed files go with the request so the server can report which of them
            // are missing or stale.
            var estimate = await _cadClient.EstimateWorkspaceAsync(new CadWorkspaceEstimateRequest
            {
                ProjectCode = projectCode,
                Items = new List<CadWorkspaceItem> { new CadWorkspaceItem { ProductId = productId, VariantId = variantId } },
                LocalFiles = _indexStore.LoadLocalFiles(settings?.WorkspaceRoot)
            }, ct).ConfigureAwait(false);
            // Union of missing and stale ids; any file listed here is downloaded even when a local
            // copy exists.
            var downloadIds = new HashSet<int>(
                ExtractFileIds(estimate?.Missing).Concat(ExtractFileIds(estimate?.Stale)));
            // Strict mode compares SHA-256 hashes of local files; any other value only checks that
            // the file exists.
            var strict = string.Equals(settings?.LocalCheckMode, "strict", StringComparison.OrdinalIgnoreCase);

            var result = new CadFileSyncResult
            {
                ProductId = workspace.ProductId,
                VariantId = workspace.VariantId,
                ProjectCode = workspace.ProjectCode,
                ProductRoot = productRoot,
                ManifestPath = manifestPath,
                ActiveLocks = workspace.Locks.Count(l => string.Equals(l.Status, "active", StringComparison.OrdinalIgnoreCase))
            };

            // Order matters: closure filter, then newest revision per key, then archived removal.
            // If the newest revision is archived its whole group disappears rather than falling
            // back to an older revision.
            var files = KeepLatestFileRevisions(FilterFilesToRequestedAssembly(workspace, productId, variantId))
                .Where(f => !f.IsArchived).ToList();
            // Runs on the filtered list, before any download, so an incomplete server structure
            // stops the sync without touching the disk.
            EnsureWorkspaceClosureIsUsable(workspace, files, productId, variantId);
            // Precomputes the same decision as the loop below only to get totals for progress; the
            // condition must stay identical to the one in the loop, and in strict mode each local
            // file is hashed twice.
            var filesToDownload = files.Where(file =>
            {
                var localPath = _pathPolicy.GetLocalPath(workspaceRoot, workspace, file);
                return (downloadIds.Count > 0 && downloadIds.Contains(file.FileId)) || !IsLocalFileReady(file, localPath, strict);
            }).ToList();
            // Negative sizes count as zero, here and when adding downloaded bytes.
            var totalBytesToDownload = filesToDownload.Sum(f => Math.Max(0L, f.ByteSize));
            long downloadedBytes = 0;
            int processedDownloadFiles = 0;
            ReportProgress(progress, filesToDownload.Count, processedDownloadFiles, totalBytesToDownload, downloadedBytes, null,
                "Подготовка скачивания");

            // Iterates all closure files, not just filesToDownload, so skipped files still get an
            // index mapping and are considered as assembly candidates.
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();

                var destination = _pathPolicy.GetLocalPath(workspaceRoot, workspace, file);
                if (!(downloadIds.Count > 0 && downloadIds.Contains(file.FileId)) && IsLocalFileReady(file, destination, strict))
                {
                    // Skipped files update the index but not the manifest; manifest entries come
                    // only from downloads.
                    _indexStore.UpsertFileMapping(settings, file, _pathPolicy.ToRelativePath(settings?.WorkspaceRoot, destination), destination);
                    result.Skipped++;
                    TrackAssemblyCandidate(result, workspace, file, destination);
                    continue;
                }

                // Downloading to a sibling temp path means an existing destination is replaced
                // only after the whole file has arrived.
                var tmp = destination + ".download";
                try
                {
                    ReportProgress(progress, filesToDownload.Count, processedDownloadFiles, totalBytesToDownload,
                        downloadedBytes, file, "Скачивание");
                    await _cadClient.DownloadFileAsync(file, tmp, ct).ConfigureAwait(false);
                    var dir = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                    // File.Move without an overwrite flag throws when the destination exists, so
                    // the old copy is deleted first.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(tmp, destination);
                    UpsertManifestFile(manifest, settings, workspace, file, destination);
                    _indexStore.UpsertFileMapping(settings, file, _pathPolicy.ToRelativePath(settings?.WorkspaceRoot, destination), destination);
                    result.Downloaded++;
                    processedDownloadFiles++;
                    downloadedBytes += Math.Max(0L, file.ByteSize);
                    ReportProgress(progress, filesToDownload.Count, processedDownloadFiles, totalBytesToDownload,
                        downloadedBytes, file, "Скачано");
                    TrackAssemblyCandidate(result, workspace, file, destination);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    TryDelete(tmp);
                    throw;
                }
                catch (Exception ex)
                {
                    TryDelete(tmp);
                    result.Failed++;
                    throw new InvalidOperationException(
                        "Не удалось скачать CAD-файл из EVDATRA: fileId=" + file.FileId +
                        ", role=" + (file.Role ?? string.Empty) +
                        ", productId=" + file.ProductId +
                        ", variantId=" + (file.VariantId?.ToString() ?? "-") +
                        ", name=" + (file.OriginalName ?? string.Empty) +
                        ", target=" + destination + ". " + ex.Message,
                        ex);
                }
            }

            // Header fields are written only after every file succeeded, then the manifest is
            // saved as a whole.
            manifest.SchemaVersion = 2;
            manifest.EvdatraApiBaseUrl = settings?.ApiBaseUrl ?? string.Empty;
            manifest.WorkspaceRoot = settings?.WorkspaceRoot ?? string.Empty;
            manifest.ProductId = workspace.ProductId;
            manifest.VariantId = workspace.VariantId;
            manifest.ProjectCode = workspace.ProjectCode;
            manifest.SyncedAt = DateTime.UtcNow;
            _manifestStore.SaveAtomic(manifestPath, manifest);
            ReportProgress(progress, filesToDownload.Count, processedDownloadFiles, totalBytesToDownload, downloadedBytes,
                null, "Готово");
            return result;
        }

        /// <summary>
        /// DownloadedBytes is clamped to TotalBytes when the total is positive: total 100 and
        /// downloaded 120 report 100; with total 0 the downloaded value passes through unchanged.
        /// </summary>
        private static void ReportProgress(IProgress<CadFileSyncProgress> progress, int totalFiles, int downloadedFiles,
            long totalBytes, long downloadedBytes, CadFileInfo currentFile, string phase)
        {
            progress?.Report(new CadFileSyncProgress
            {
                Phase = phase ?? string.Empty,
                TotalFiles = totalFiles,
                DownloadedFiles = downloadedFiles,
                TotalBytes = totalBytes,
                DownloadedBytes = Math.Min(downloadedBytes, totalBytes <= 0 ? downloadedBytes : totalBytes),
                CurrentFileId = currentFile?.FileId ?? 0,
                CurrentFileName = currentFile?.OriginalName ?? string.Empty,
                CurrentRole = currentFile?.Role ?? string.Empty
            });
        }

        /// <summary>
        /// Non-strict mode treats mere existence as ready; strict mode compares the lowercase hex
        /// hash with the server checksum ignoring case, so a null checksum never matches.
        /// </summary>
        private static bool IsLocalFileReady(CadFileInfo file, string localPath, bool strict)
        {
            if (file == null || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                return false;
            if (!strict)
                return true;
            return string.Equals(ComputeSha256(localPath), file.ChecksumSha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries are matched by FileId; an existing entry is overwritten in full, and LocalPath
        /// is stored relative to the workspace root.
        /// </summary>
        private void UpsertManifestFile(WorkspaceManifest manifest, PluginSettings settings,
            CadWorkspace workspace, CadFileInfo file, string destination)
        {
            var entry = manifest.Files.FirstOrDefault(f => f.FileId == file.FileId);
            if (entry == null)
            {
                entry = new WorkspaceManifestFile { FileId = file.FileId };
                manifest.Files.Add(entry);
            }

            entry.ProductId = file.ProductId;
            entry.VariantId = file.VariantId;
            entry.Role = file.Role;
            entry.Revision = file.Revision;
            entry.OriginalName = file.OriginalName;
            entry.ChecksumSha256 = file.ChecksumSha256;
            entry.ByteSize = file.ByteSize;
            entry.StoragePath = file.StoragePath;
            entry.LocalPath = _pathPolicy.ToRelativePath(settings?.WorkspaceRoot, destination);
            entry.DownloadedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Accepts null, a single integer, or an array whose items are integers or objects carrying
        /// an integer "fileId" or, failing that, "id". Example: [5, {"fileId":7}, {"id":9}] yields
        /// 5, 7, 9; other shapes yield nothing.
        /// </summary>
        private static IEnumerable<int> ExtractFileIds(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                yield break;
            if (token.Type == JTokenType.Integer)
            {
                yield return token.Value<int>();
                yield break;
            }
            if (token.Type != JTokenType.Array)
                yield break;
            foreach (var child in token.Children())
            {
                if (child.Type == JTokenType.Integer)
                {
                    yield return child.Value<int>();
                    continue;
                }
                // A non-null "fileId" hides "id" even when it is not an integer, in which case the
                // item is dropped.
                var id = child["fileId"] ?? child["id"];
                if (id != null && id.Type == JTokenType.Integer)
                    yield return id.Value<int>();
            }
        }

        /// <summary>
        /// Keeps only non-null workspace files whose product/variant matches some identity in the
        /// BOM closure of the requested item.
        /// </summary>
        private static List<CadFileInfo> FilterFilesToRequestedAssembly(CadWorkspace workspace, int productId, int? variantId)
        {
            if (workspace == null)
                return new List<CadFileInfo>();

            var closure = BuildAssemblyClosure(workspace, productId, variantId);
            return (workspace.Files ?? new List<CadFileInfo>())
                .Where(file => file != null && BelongsToClosure(file, closure))
                .ToList();
        }

        /// <summary>
        /// Groups by FileRevisionKey, ignoring case, and keeps the highest Revision, ties broken by
        /// the highest FileId; e.g. two files with revision 3 and ids 10 and 12 keep id 12.
        /// </summary>
        private static List<CadFileInfo> KeepLatestFileRevisions(IEnumerable<CadFileInfo> files)
        {
            return (files ?? new List<CadFileInfo>())
                .Where(file => file != null)
                .GroupBy(FileRevisionKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(file => file.Revision).ThenByDescending(file => file.FileId).First())
                .ToList();
        }

        /// <summary>
        /// Example: product 4, no variant, role "model", name "a.sldprt" gives "4||model|a.sldprt".
        /// </summary>
        private static string FileRevisionKey(CadFileInfo file)
        {
            return string.Join("|",
                file.ProductId.ToString(),
                file.VariantId?.ToString() ?? string.Empty,
                file.Role ?? string.Empty,
                file.OriginalName ?? string.Empty);
        }

        /// <summary>
        /// Throws only when all three hold: no .sldasm model file for the requested identity, at
        /// most one distinct model product selected, and more non-archived model products in the
        /// whole workspace. Example: 1 selected model product, 5 in the workspace, no assembly
        /// file, so it throws.
        /// </summary>
        private static void EnsureWorkspaceClosureIsUsable(CadWorkspace workspace, List<CadFileInfo> selectedFiles,
            int productId, int? variantId)
        {
            if (workspace == null)
                return;

            var selectedModelCount = CountDistinctModelProducts(selectedFiles);
            var workspaceModelCount = CountDistinctModelProducts((workspace.Files ?? new List<CadFileInfo>())
                .Where(f => f != null && !f.IsArchived));
            var hasAssemblyFile = (selectedFiles ?? new List<CadFileInfo>()).Any(file =>
                IdentityMatches(file.ProductId, file.VariantId, productId, variantId) &&
                string.Equals(file.Role, "model", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetExtension(file.OriginalName ?? string.Empty), ".sldasm", StringComparison.OrdinalIgnoreCase));

            if (hasAssemblyFile || selectedModelCount > 1 || workspaceModelCount <= selectedModelCount)
                return;

            throw new InvalidOperationException(
                "Сервер вернул неполную структуру для сборки: для выбранной сборки найден только корневой CAD-файл, " +
                "но в серверном workspace есть другие CAD-модели проекта. Открытие остановлено, чтобы не получить битые ссылки. " +
                "Нужно, чтобы /api/cad/workspaces/by-products возвращал BOM-замыкание выбранного productId/variantId: " +
                "nodes/edges и файлы всех потомков. productId=" + productId + ", variantId=" + (variantId?.ToString() ?? "-"));
        }

        /// <summary>
        /// Counts distinct ProductIds among files with role "model", so several variants or
        /// revisions of one product count once.
        /// </summary>
        private static int CountDistinctModelProducts(IEnumerable<CadFileInfo> files)
        {
            return (files ?? new List<CadFileInfo>())
                .Where(file => string.Equals(file.Role, "model", StringComparison.OrdinalIgnoreCase))
                .Select(file => file.ProductId)
                .Distinct()
                .Count();
        }

        /// <summary>
        /// Breadth-first walk from the requested identity: each dequeued identity scans every edge,
        /// and each child edge adds its product/variant. The seen set stops cycles and repeats, so
        /// each identity is expanded once, and the result includes the root.
        /// </summary>
        private static List<CadIdentity> BuildAssemblyClosure(CadWorkspace workspace, int productId, int? variantId)
        {
            var result = new List<CadIdentity>();
            var queue = new Queue<CadIdentity>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps variant id to product id from nodes, so edges that carry only a variant can be
            // resolved; the first node wins for a duplicated variant.
            var productIdByVariantId = (workspace.Nodes ?? new List<CadWorkspaceNode>())
                .Where(node => node.VariantId.HasValue && node.ProductId > 0)
                .GroupBy(node => node.VariantId.Value)
                .ToDictionary(group => group.Key, group => group.First().ProductId);

            AddIdentity(new CadIdentity(productId, variantId), result, queue, seen);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                foreach (var edge in workspace.Edges ?? new List<CadWorkspaceEdge>())
                {
                    if (!EdgeParentMatches(edge, parent))
                        continue;

                    var nextProductId = edge.ProductId;
                    if (nextProductId <= 0 && edge.VariantId.HasValue &&
                        productIdByVariantId.TryGetValue(edge.VariantId.Value, out var mappedProductId))
                    {
                        nextProductId = mappedProductId;
                    }
                    // A child whose product is still zero or less is kept and later matches files
                    // by variant alone.
                    AddIdentity(new CadIdentity(nextProductId, edge.VariantId), result, queue, seen);
                }
            }
            return result;
        }

        /// <summary>
        /// With a parent product the match goes through IdentityMatches, where a null variant on
        /// either side matches any; without one, both parent variants must be present and equal.
        /// </summary>
        private static bool EdgeParentMatches(CadWorkspaceEdge edge, CadIdentity parent)
        {
            if (edge.ParentProductId.HasValue)
                return IdentityMatches(edge.ParentProductId.Value, edge.ParentVariantId, parent.ProductId, parent.VariantId);
            return edge.ParentVariantId.HasValue && parent.VariantId.HasValue &&
                edge.ParentVariantId.Value == parent.VariantId.Value;
        }

        private static void AddIdentity(CadIdentity identity, List<CadIdentity> result, Queue<CadIdentity> queue, HashSet<string> seen)
        {
            // A null variant is keyed as "*", so (4, null) and (4, 7) are distinct keys and both
            // may enter the closure.
            var key = IdentityKey(identity.ProductId, identity.VariantId);
            if (!seen.Add(key))
                return;
            result.Add(identity);
            queue.Enqueue(identity);
        }

        private static bool BelongsToClosure(CadFileInfo file, List<CadIdentity> closure)
        {
            foreach (var item in closure ?? new List<CadIdentity>())
            {
                if (IdentityMatches(file.ProductId, file.VariantId, item.ProductId, item.VariantId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Examples: requested (4, null) matches file (4, 7); requested (4, 7) matches (4, null)
        /// and (4, 7) but not (4, 8); requested (0, 7) matches any product whose file variant is 7.
        /// </summary>
        private static bool IdentityMatches(int productId, int? variantId, int requestedProductId, int? requestedVariantId)
        {
            if (requestedProductId <= 0)
                return variantId.HasValue && requestedVariantId.HasValue && variantId.Value == requestedVariantId.Value;
            if (productId != requestedProductId)
                return false;
            return !variantId.HasValue || !requestedVariantId.HasValue || variantId.Value == requestedVariantId.Value;
        }

        private static string IdentityKey(int productId, int? variantId)
        {
            return productId + "|" + (variantId.HasValue ? variantId.Value.ToString() : "*");
        }

        /// <summary>
        /// Only files with role "model" and a .sldasm extension count; the extension comes from
        /// OriginalName, falling back to the destination path when the name is null. Among
        /// assemblies of the workspace product, the last one processed becomes BestAssemblyPath.
        /// </summary>
        private static void TrackAssemblyCandidate(CadFileSyncResult result, CadWorkspace workspace, CadFileInfo file, string destination)
        {
            if (result == null || file == null || string.IsNullOrWhiteSpace(destination))
                return;

            var extension = Path.GetExtension(file.OriginalName ?? destination);
            if (!string.Equals(file.Role, "model", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(extension, ".sldasm", StringComparison.OrdinalIgnoreCase))
                return;

            result.AssemblyCandidates.Add(destination);
            if (string.IsNullOrWhiteSpace(result.BestAssemblyPath) || file.ProductId == workspace?.ProductId)
                result.BestAssemblyPath = destination;
        }

        /// <summary>
        /// Produces lowercase hex without separators, the form compared in IsLocalFileReady.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Errors are swallowed so that a failed cleanup never replaces the exception already being
        /// handled by the caller.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // ignore cleanup errors
            }
        }
    }
}
