/*
 * Runs check-out, check-in and release for one local CAD file against a remote workspace, and
 * keeps a local manifest in step with the server. Each public method fetches the workspace for the
 * product and variant, resolves the manifest path from it and loads the manifest. It then calls
 * the client's lock or upload APIs and writes the manifest back with SaveAtomic. Checkout must
 * come first, because check-in throws unless the manifest already holds a lock token for the same
 * product and variant. The index store gets a file-to-path mapping whenever the local path can be
 * made relative to the workspace root.
 */
using System;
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
    public sealed class CadCheckinService
    {
        private readonly EvdatraCadClient _cadClient;
        private readonly WorkspacePathPolicy _pathPolicy;
        private readonly WorkspaceManifestStore _manifestStore;
        /// <summary>
        /// Optional dependency; the constructor supplies a default instance when none is passed.
        /// </summary>
        private readonly WorkspaceIndexStore _indexStore;

        public CadCheckinService(
            EvdatraCadClient cadClient,
            WorkspacePathPolicy pathPolicy,
            WorkspaceManifestStore manifestStore,
            WorkspaceIndexStore indexStore = null)
        {
            _cadClient = cadClient ?? throw new ArgumentNullException(nameof(cadClient));
            _pathPolicy = pathPolicy ?? throw new ArgumentNullException(nameof(pathPolicy));
            _manifestStore = manifestStore ?? throw new ArgumentNullException(nameof(manifestStore));
            // Because of this fallback, the index updates in CheckoutAsync and CheckinAsync always
            // have a store to write to.
            _indexStore = indexStore ?? new WorkspaceIndexStore();
        }

        /// <summary>
        /// The lock is acquired even when the server has no file matching the name and role. In
        /// that case no base file is recorded, and BaseRevision and BaseChecksumSha256 in the
        /// result are null.
        /// </summary>
        public async Task<CadCheckoutResult> CheckoutAsync(
            PluginSettings settings,
            int productId,
            int? variantId,
            string localFilePath,
            string role,
            CancellationToken ct = default(CancellationToken))
        {
            var workspace = await LoadWorkspaceAsync(settings, productId, variantId, ct).ConfigureAwait(false);
            var manifestPath = _pathPolicy.GetManifestPath(settings?.WorkspaceRoot, workspace);
            var manifest = _manifestStore.Load(manifestPath);
            // Matches by role and by file name only, ignoring the directory, so two local files
            // with the same name map to the same server file.
            var latest = FindBestFile(workspace, localFilePath, role);
            // Only a positive variant id selects variant scope. For example, a variant id of 0
            // gives "product", yet VariantId 0 is still sent in the request and stored in the
            // manifest.
            var scope = variantId.HasValue && variantId.Value > 0 ? "variant" : "product";

            var lockInfo = await _cadClient.AcquireLockAsync(new CadLockRequest
            {
                ProductId = productId,
                VariantId = variantId,
                Scope = scope,
                Note = "SolidWorks checkout",
                ClientInfo = BuildClientInfo()
            }, ct).ConfigureAwait(false);

            // The lock is added to the manifest in memory here; nothing reaches disk until the
            // single SaveAtomic at the end.
            UpsertLock(manifest, lockInfo);

            if (latest != null)
            {
                UpsertManifestBaseFile(manifest, localFilePath, latest);
                string relativePath;
                // A path that cannot be made relative to the workspace root skips the index update
                // without an error.
                if (TryToRelativePath(settings, localFilePath, out relativePath))
                {
                    _indexStore.UpsertFileMapping(settings, latest, relativePath, localFilePath);
                }
            }

            // These header fields are rewritten on every checkout, so they reflect the latest
            // settings and workspace.
            manifest.SchemaVersion = 2;
            manifest.ProductId = productId;
            manifest.VariantId = variantId;
            manifest.ProjectCode = workspace.ProjectCode;
            manifest.WorkspaceRoot = settings?.WorkspaceRoot ?? string.Empty;
            manifest.EvdatraApiBaseUrl = settings?.ApiBaseUrl ?? string.Empty;
            manifest.SyncedAt = DateTime.UtcNow;
            _manifestStore.SaveAtomic(manifestPath, manifest);

            return new CadCheckoutResult
            {
                LockId = lockInfo.LockId,
                Scope = lockInfo.Scope,
                ProductId = productId,
                VariantId = variantId,
                ManifestPath = manifestPath,
                BaseRevision = latest?.Revision,
                BaseChecksumSha256 = latest?.ChecksumSha256
            };
        }

        /// <summary>
        /// Requires a lock recorded by CheckoutAsync. It uploads the file only when its SHA-256
        /// differs from the base checksum, then tries to release the lock in both cases.
        /// </summary>
        public async Task<CadCheckinResult> CheckinAsync(
            PluginSettings settings,
            int productId,
            int? variantId,
            string localFilePath,
            string role,
            CancellationToken ct = default(CancellationToken))
        {
            // Checked before any network call, so a missing file fails fast without touching the
            // server or the manifest.
            if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            {
                throw new FileNotFoundException("Local CAD file was not found.", localFilePath);
            }

            var workspace = await LoadWorkspaceAsync(settings, productId, variantId, ct).ConfigureAwait(false);
            var manifestPath = _pathPolicy.GetManifestPath(settings?.WorkspaceRoot, workspace);
            var manifest = _manifestStore.Load(manifestPath);
            var manifestFile = FindManifestFile(manifest, localFilePath);
            var remoteFile = FindBestFile(workspace, localFilePath, role);
            // Takes the most recently added lock for this product and variant. Nullable.Equals
            // treats two nulls as equal, so a null variant matches only locks stored with a null
            // variant. Locks saved with an empty token by UpsertLock are skipped here.
            var activeLock = manifest.Locks.LastOrDefault(l =>
                l.ProductId == productId &&
                Nullable.Equals(l.VariantId, variantId) &&
                !string.IsNullOrWhiteSpace(l.LockToken));

            if (activeLock == null)
            {
                throw new InvalidOperationException("Нет активного lock token. Сначала выполните 'Взять в работу'.");
            }

            // Lowercase hex; the comparison below ignores case, so an uppercase base checksum
            // still matches.
            var localChecksum = ComputeSha256(localFilePath);
            // Precedence: the manifest's base checksum, then its current checksum, then the
            // server's latest file. ?? stops at the first non-null value, so an empty string ends
            // the chain; the whitespace test then fails and the file is uploaded.
            var baseChecksum = manifestFile?.BaseChecksumSha256 ?? manifestFile?.ChecksumSha256 ?? remoteFile?.ChecksumSha256;
            if (!string.IsNullOrWhiteSpace(baseChecksum) &&
                string.Equals(localChecksum, baseChecksum, StringComparison.OrdinalIgnoreCase))
            {
                // Nothing is uploaded, but the lock is still released. Released reports whether
                // that succeeded, and Revision and FileId stay 0.
                var releasedUnchanged = await TryReleaseAndRemoveAsync(manifest, manifestPath, activeLock, "check-in unchanged", ct).ConfigureAwait(false);
                return new CadCheckinResult
                {
                    Uploaded = false,
                    SkippedUnchanged = true,
                    Released = releasedUnchanged,
                    ProductId = productId,
                    VariantId = variantId,
                    ManifestPath = manifestPath,
                    Message = "Локальный файл не изменился относительно базовой ревизии."
                };
            }

            // The lock token authorises the upload. The base revision comes from the manifest when
            // it has one, otherwise from the server's latest matching file.
            var upload = await _cadClient.UploadStreamAsync(new CadUploadStreamRequest
            {
                ProductId = productId,
                VariantId = variantId,
                Role = role,
                BaseRevision = manifestFile?.BaseRevision ?? remoteFile?.Revision,
                OriginalName = Path.GetFileName(localFilePath),
                UploadedFromMachine = Environment.MachineName,
                LockToken = activeLock.LockToken,
                ChecksumSha256 = localChecksum,
                Metadata = BuildFileMetadata(localFilePath),
                ClientInfo = BuildClientInfo()
            }, localFilePath, ct).ConfigureAwait(false);

            // The uploaded revision becomes the new base, so the next check-in compares against
            // the content just uploaded.
            UpsertUploadedFile(manifest, localFilePath, upload);
            string relativePath;
            if (TryToRelativePath(settings, localFilePath, out relativePath))
            {
                _indexStore.UpsertFileMapping(settings, ToFileInfo(upload, localFilePath), relativePath, localFilePath);
            }

            // Saved before the release attempt, so the new revision is persisted even if the
            // release then fails.
            _manifestStore.SaveAtomic(manifestPath, manifest);

            // A failed release does not fail the check-in; the lock stays in the manifest and
            // Released is false.
            var released = await TryReleaseAndRemoveAsync(manifest, manifestPath, activeLock, "check-in complete", ct).ConfigureAwait(false);
            return new CadCheckinResult
            {
                Uploaded = upload.Uploaded,
                ProductId = upload.ProductId,
                VariantId = upload.VariantId,
                Revision = upload.Revision,
                FileId = upload.FileId,
                ChecksumSha256 = upload.ChecksumSha256,
                ManifestPath = manifestPath,
                Released = released,
                Message = upload.Message
            };
        }

        /// <summary>
        /// Picks the most recent lock for this product and variant whether or not it has a token.
        /// Errors from the server release propagate before the lock is removed, leaving the
        /// manifest unchanged.
        /// </summary>
        public async Task<CadReleaseResult> ReleaseAsync(
            PluginSettings settings,
            int productId,
            int? variantId,
            CancellationToken ct = default(CancellationToken))
        {
            var workspace = await LoadWorkspaceAsync(settings, productId, variantId, ct).ConfigureAwait(false);
            var manifestPath = _pathPolicy.GetManifestPath(settings?.WorkspaceRoot, workspace);
            var manifest = _manifestStore.Load(manifestPath);
            var lockInfo = manifest.Locks.LastOrDefault(l =>
                l.ProductId == productId && Nullable.Equals(l.VariantId, variantId));

            if (lockInfo == null)
            {
                throw new InvalidOperationException("Локальный lock не найден.");
            }

            await _cadClient.ReleaseLockAsync(lockInfo.LockId, "manual release", false, ct).ConfigureAwait(false);
            manifest.Locks.Remove(lockInfo);
            _manifestStore.SaveAtomic(manifestPath, manifest);
            return new CadReleaseResult { LockId = lockInfo.LockId, ManifestPath = manifestPath };
        }

        /// <summary>
        /// Passes the project code from settings through RequireProjectCode before fetching the
        /// workspace, so every public method depends on that setting.
        /// </summary>
        private async Task<CadWorkspace> LoadWorkspaceAsync(PluginSettings settings, int productId, int? variantId, CancellationToken ct)
        {
            var projectCode = EvdatraCadClient.RequireProjectCode(settings?.ProjectCode);
            return await _cadClient.GetWorkspaceAsync(productId, variantId, projectCode, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Any exception, including cancellation or a failed save, is caught and reported as false.
        /// If the server release succeeds but the save fails, the lock is already removed from the
        /// in-memory manifest.
        /// </summary>
        private async Task<bool> TryReleaseAndRemoveAsync(
            WorkspaceManifest manifest,
            string manifestPath,
            WorkspaceManifestLock activeLock,
            string reason,
            CancellationToken ct)
        {
            try
            {
                await _cadClient.ReleaseLockAsync(activeLock.LockId, reason, false, ct).ConfigureAwait(false);
                manifest.Locks.Remove(activeLock);
                _manifestStore.SaveAtomic(manifestPath, manifest);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the highest revision among server files with the same role and file name,
        /// ignoring case. For example, with revisions 3 and 5 of "a.prt" in that role, revision 5
        /// is chosen. A null workspace or file list gives null.
        /// </summary>
        private static CadFileInfo FindBestFile(CadWorkspace workspace, string localFilePath, string role)
        {
            var fileName = Path.GetFileName(localFilePath ?? string.Empty);
            var files = workspace?.Files;
            if (files == null)
            {
                return null;
            }

            return files
                .Where(f => string.Equals(f.Role, role, StringComparison.OrdinalIgnoreCase))
                .Where(f => string.Equals(f.OriginalName, fileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Revision)
                .FirstOrDefault();
        }

        /// <summary>
        /// Matches on file name alone, not role, so entries for different roles with the same name
        /// compete and the highest Revision wins.
        /// </summary>
        private static WorkspaceManifestFile FindManifestFile(WorkspaceManifest manifest, string localFilePath)
        {
            var fileName = Path.GetFileName(localFilePath ?? string.Empty);
            var files = manifest?.Files;
            if (files == null)
            {
                return null;
            }

            return files
                .Where(f => string.Equals(f.OriginalName, fileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Revision)
                .FirstOrDefault();
        }

        /// <summary>
        /// Removing any entry with the same LockId first keeps re-acquired locks from appearing
        /// twice. A null token is stored as empty, which CheckinAsync then treats as no usable
        /// lock.
        /// </summary>
        private static void UpsertLock(WorkspaceManifest manifest, CadLockInfo lockInfo)
        {
            manifest.Locks.RemoveAll(l => l.LockId == lockInfo.LockId);
            manifest.Locks.Add(new WorkspaceManifestLock
            {
                LockId = lockInfo.LockId,
                LockToken = lockInfo.LockToken ?? string.Empty,
                ProductId = lockInfo.ProductId,
                VariantId = lockInfo.VariantId,
                Scope = lockInfo.Scope,
                CreatedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Records the server file as the checkout base: base and current revision and checksum are
        /// equal, and Dirty is cleared. An existing entry with the same file name is overwritten.
        /// </summary>
        private static void UpsertManifestBaseFile(WorkspaceManifest manifest, string localFilePath, CadFileInfo file)
        {
            var existing = FindManifestFile(manifest, localFilePath);

            if (existing == null)
            {
                existing = new WorkspaceManifestFile();
                manifest.Files.Add(existing);
            }

            existing.FileId = file.FileId;
            existing.ProductId = file.ProductId;
            existing.VariantId = file.VariantId;
            existing.Role = file.Role;
            existing.Revision = file.Revision;
            existing.OriginalName = file.OriginalName;
            existing.ChecksumSha256 = file.ChecksumSha256;
            existing.ByteSize = file.ByteSize;
            existing.StoragePath = file.StoragePath;
            existing.LocalPath = localFilePath;
            existing.BaseRevision = file.Revision;
            existing.BaseChecksumSha256 = file.ChecksumSha256;
            existing.Dirty = false;
        }

        /// <summary>
        /// Like UpsertManifestBaseFile, but takes its values from the upload response. OriginalName
        /// comes from the local path, and DownloadedAt is stamped with the current time.
        /// </summary>
        private static void UpsertUploadedFile(WorkspaceManifest manifest, string localFilePath, CadUploadResponse upload)
        {
            var existing = FindManifestFile(manifest, localFilePath);

            if (existing == null)
            {
                existing = new WorkspaceManifestFile();
                manifest.Files.Add(existing);
            }

            existing.FileId = upload.FileId;
            existing.ProductId = upload.ProductId;
            existing.VariantId = upload.VariantId;
            existing.Role = upload.Role;
            existing.Revision = upload.Revision;
            existing.OriginalName = Path.GetFileName(localFilePath);
            existing.ChecksumSha256 = upload.ChecksumSha256;
            existing.ByteSize = upload.ByteSize;
            existing.StoragePath = upload.StoragePath;
            existing.LocalPath = localFilePath;
            existing.BaseRevision = upload.Revision;
            existing.BaseChecksumSha256 = upload.ChecksumSha256;
            existing.DownloadedAt = DateTime.UtcNow;
            existing.Dirty = false;
        }

        /// <summary>
        /// Builds the file record handed to the index store; StoragePath is not copied.
        /// </summary>
        private static CadFileInfo ToFileInfo(CadUploadResponse upload, string localFilePath)
        {
            return new CadFileInfo
            {
                FileId = upload.FileId,
                ProductId = upload.ProductId,
                VariantId = upload.VariantId,
                Role = upload.Role,
                Revision = upload.Revision,
                OriginalName = Path.GetFileName(localFilePath),
                ChecksumSha256 = upload.ChecksumSha256,
                ByteSize = upload.ByteSize
            };
        }

        /// <summary>
        /// Any exception from the path policy yields false, with relativePath left empty.
        /// </summary>
        private bool TryToRelativePath(PluginSettings settings, string localFilePath, out string relativePath)
        {
            relativePath = string.Empty;
            try
            {
                relativePath = _pathPolicy.ToRelativePath(settings?.WorkspaceRoot, localFilePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sent with both lock and upload requests so the server can record which machine acted.
        /// </summary>
        private static JObject BuildClientInfo()
        {
            return new JObject
            {
                ["machineName"] = Environment.MachineName,
                ["plugin"] = "evdatra-cad-plugin",
                ["host"] = "SolidWorks"
            };
        }

        /// <summary>
        /// Read from the file system at call time, after the checksum was computed.
        /// </summary>
        private static JObject BuildFileMetadata(string path)
        {
            var info = new FileInfo(path);
            return new JObject
            {
                ["sourcePath"] = path,
                ["lastWriteTimeUtc"] = info.LastWriteTimeUtc,
                ["length"] = info.Length
            };
        }

        /// <summary>
        /// Streams the file rather than loading it whole. BitConverter gives dash-separated
        /// uppercase pairs such as "AB-CD", which become "abcd", so the result is 64 lowercase hex
        /// characters.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Returned by CheckoutAsync; the base fields are null when no matching server file existed.
    /// </summary>
    public sealed class CadCheckoutResult
    {
        public int LockId { get; set; }
        public string Scope { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        public int? BaseRevision { get; set; }
        public string BaseChecksumSha256 { get; set; }
        public string ManifestPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// When SkippedUnchanged is true, Uploaded is false and Revision and FileId stay 0.
    /// </summary>
    public sealed class CadCheckinResult
    {
        public bool Uploaded { get; set; }
        public bool SkippedUnchanged { get; set; }
        public bool Released { get; set; }
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        public int Revision { get; set; }
        public int FileId { get; set; }
        public string Message { get; set; }
        public string ChecksumSha256 { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
    }

    public sealed class CadReleaseResult
    {
        public int LockId { get; set; }
        public string ManifestPath { get; set; } = string.Empty;
    }
}
