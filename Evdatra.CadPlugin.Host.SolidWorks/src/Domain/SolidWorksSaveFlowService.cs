/*
 * Registers a SolidWorks document with the server on its first save, then uploads each later save
 * and, for assemblies, syncs its direct child list. PrepareFirstSaveAsync sends a registration
 * request, writes the returned product and variant ids into the model, and returns the workspace
 * path to save to. AfterSaveAsync reads those ids back, hashes the saved file, and uploads it
 * under a server lock only when the bytes differ from both the manifest entry and the server's
 * latest revision. The workspace manifest is shared state: AfterSaveAsync loads it once, the
 * upload and BOM steps change the same object, and it is saved atomically at the end. Without a
 * project code, no manifest is used and the BOM step is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// Holds no per-document state of its own; everything that persists between saves lives in the
    /// model's custom data and in the workspace manifest.
    /// </summary>
    public sealed class SolidWorksSaveFlowService
    {
        private readonly EvdatraCadClient _cadClient;
        private readonly WorkspacePathPolicy _pathPolicy;
        private readonly WorkspaceManifestStore _manifestStore;
        /// <summary>
        /// Receives file-to-path mappings after each manifest file update; failures there never
        /// fail the save.
        /// </summary>
        private readonly WorkspaceIndexStore _indexStore;
        private readonly SolidWorksIdentityService _identityService;

        public SolidWorksSaveFlowService(
            EvdatraCadClient cadClient,
            WorkspacePathPolicy pathPolicy,
            WorkspaceManifestStore manifestStore,
            WorkspaceIndexStore indexStore,
            SolidWorksIdentityService identityService)
        {
            _cadClient = cadClient ?? throw new ArgumentNullException(nameof(cadClient));
            _pathPolicy = pathPolicy ?? throw new ArgumentNullException(nameof(pathPolicy));
            _manifestStore = manifestStore ?? throw new ArgumentNullException(nameof(manifestStore));
            // The index store is the only dependency that may be null; a new store is created in
            // that case instead of throwing.
            _indexStore = indexStore ?? new WorkspaceIndexStore();
            _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        }

        /// <summary>
        /// Returns AlreadyRegistered with every other field unset when the model already carries a
        /// positive product id, so calling it twice does not create a second product. Otherwise it
        /// registers the node, writes identity and display properties into the model and returns
        /// the target path. Throws InvalidOperationException when the server gives back no positive
        /// productId.
        /// </summary>
        public async Task<PrepareFirstSaveResult> PrepareFirstSaveAsync(
            PluginSettings settings,
            ModelDoc2 model,
            string requestedFileName,
            string productName = null,
            FirstSaveRegistrationContext registrationContext = null,
            CancellationToken ct = default(CancellationToken))
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (model == null) throw new ArgumentNullException(nameof(model));

            var identity = _identityService.Read(model);
            // A product id of zero or below counts as not registered and goes on to registration.
            if (identity.ProductId.HasValue && identity.ProductId.Value > 0)
            {
                return new PrepareFirstSaveResult
                {
                    AlreadyRegistered = true
                };
            }

            // The local uid is sent with the registration and written back together with the
            // canonical ids, tying the server node to this document.
            var localIdentity = _identityService.EnsureLocalUid(model, save: false);
            var docType = ResolveDocumentType(model);
            var extension = ResolveExtension(docType, requestedFileName);
            var localTitle = ResolveTitle(model, requestedFileName, extension);
            // An explicit product name wins over the document title. For example, productName "
            // Frame " on an assembly with no requested extension gives "Frame" and a suggested
            // file "Frame.SLDASM"; with a blank productName and requestedFileName
            // "C:\x\Bracket.SLDPRT" the suggestion is "Bracket.SLDPRT".
            var canonicalProductName = string.IsNullOrWhiteSpace(productName)
                ? localTitle
                : productName.Trim();
            var suggestedFileName = EnsureExtension(
                string.IsNullOrWhiteSpace(productName)
                    ? (string.IsNullOrWhiteSpace(requestedFileName) ? canonicalProductName : Path.GetFileName(requestedFileName))
                    : canonicalProductName,
                extension);
            var configuration = _identityService.GetActiveConfigurationName(model);
            var context = registrationContext ?? new FirstSaveRegistrationContext();

            // The project code is resolved through the client's RequireProjectCode, so the server
            // always receives the code in the form that call returns.
            var request = new CadNodeRegisterRequest
            {
                ProjectCode = ResolveProjectCode(settings),
                LocalUid = localIdentity.LocalUid,
                DocumentType = docType,
                Source = "solidworks",
                Title = canonicalProductName,
                ProductName = canonicalProductName,
                VariantTitle = string.IsNullOrWhiteSpace(configuration) ? "Default" : configuration,
                Configuration = configuration,
                SuggestedFileName = suggestedFileName,
                ParentProductId = context.ParentProductId,
                ParentVariantId = context.ParentVariantId,
                ParentCode = NullIfBlank(context.ParentCode),
                DesignationGroupSegment = NullIfBlank(context.DesignationGroupSegment),
                CreationContext = "first_save",
                Metadata = new JObject
                {
                    ["solidWorksDocumentType"] = docType,
                    ["requestedFileName"] = requestedFileName ?? string.Empty,
                    ["userProductName"] = canonicalProductName,
                    ["parentProductId"] = context.ParentProductId,
                    ["parentVariantId"] = context.ParentVariantId,
                    ["parentCode"] = context.ParentCode ?? string.Empty,
                    ["designationGroupSegment"] = context.DesignationGroupSegment ?? string.Empty
                }
            };

            // Nothing is written into the model before this call returns a valid product id, so a
            // failed registration leaves the document unregistered and the next attempt starts
            // over.
            var response = await _cadClient.RegisterNodeAsync(request, ct).ConfigureAwait(false);
            if (response == null || response.ProductId <= 0)
            {
                throw new InvalidOperationException("Сервер не вернул productId для нового CAD-документа.");
            }

            // A server-supplied name is passed through EnsureExtension too, so it gets the local
            // extension and loses invalid file-name characters.
            var canonicalFileName = EnsureExtension(
                string.IsNullOrWhiteSpace(response.CanonicalFileName) ? suggestedFileName : response.CanonicalFileName,
                extension);
            var targetPath = BuildWorkspaceFilePath(settings, response, canonicalFileName, docType);
            // GetDirectoryName returns null for a root path; the workspace root is created in that
            // case.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? settings.WorkspaceRoot);

            // Identity and display properties are written after the target folder exists, so a
            // failure creating it leaves the model untouched.
            _identityService.WriteCanonicalIdentity(model, response.ProductId, response.VariantId, localIdentity.LocalUid, save: false);
            _identityService.WriteCadDisplayProperties(model, response.Code, response.ProductName, configuration, save: false);

            return new PrepareFirstSaveResult
            {
                ProductId = response.ProductId,
                VariantId = response.VariantId,
                LocalUid = localIdentity.LocalUid,
                TargetPath = targetPath,
                ProjectCode = ResolveProjectCode(settings),
                CanonicalFileName = canonicalFileName,
                Code = response.Code ?? string.Empty,
                ProductName = response.ProductName ?? canonicalProductName
            };
        }

        /// <summary>
        /// Returns a Skipped result instead of throwing when settings or the model are missing, the
        /// saved file is absent, or the document has no positive product id. Errors from the lock,
        /// upload or BOM calls do propagate.
        /// </summary>
        public async Task<SolidWorksSaveFlowResult> AfterSaveAsync(
            PluginSettings settings,
            ModelDoc2 model,
            string savedFileName,
            CancellationToken ct = default(CancellationToken))
        {
            if (settings == null || model == null)
            {
                return SolidWorksSaveFlowResult.Skipped("Нет настроек или активного документа.");
            }

            // An explicit saved file name wins over the model's own path, which may still point
            // elsewhere during a Save As.
            var path = string.IsNullOrWhiteSpace(savedFileName) ? model.GetPathName() : savedFileName;
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path) == false)
            {
                return SolidWorksSaveFlowResult.Skipped("Файл после сохранения не найден.");
            }

            var identity = _identityService.Read(model);
            if (!identity.ProductId.HasValue || identity.ProductId.Value <= 0)
            {
                return SolidWorksSaveFlowResult.Skipped("Документ не содержит EVDATRA_PRODUCT_ID.");
            }

            // Without a project code no manifest is read or written and the BOM is never sent;
            // only the server's latest revision decides whether to upload.
            if (string.IsNullOrWhiteSpace(settings.ProjectCode))
            {
                var uploadResult = await UploadExistingFileWithoutProjectAsync(path, identity, ct).ConfigureAwait(false);
                return new SolidWorksSaveFlowResult
                {
                    ProductId = identity.ProductId.Value,
                    VariantId = identity.VariantId,
                    ManifestPath = string.Empty,
                    Uploaded = uploadResult.Uploaded,
                    UploadSkipped = uploadResult.Skipped,
                    Revision = uploadResult.Revision,
                    FileId = uploadResult.FileId,
                    BomSynced = false,
                    BomSkipped = true,
                    Message = "upload=" + (uploadResult.Uploaded ? "uploaded" : uploadResult.Skipped ? "skipped" : "none") + ", bom=skipped-no-project"
                };
            }


            // The file name without extension stands in as product name; this workspace only feeds
            // the manifest path fallback and the manifest header.
            var workspace = BuildWorkspace(
                settings,
                identity.ProductId.Value,
                identity.VariantId,
                Path.GetFileNameWithoutExtension(path));

            var manifestPath = ResolveManifestPath(settings, workspace, path);
            var manifest = _manifestStore.Load(manifestPath);
            // A project folder's manifest is shared by its products, so a BOM hash recorded for
            // another product is no base for this one.
            if (manifest.ProductId != identity.ProductId.Value)
            {
                manifest.DirectBomHash = null;
            }

            // The header overwrites ProductId, so the mismatch check above must run before this
            // call.
            EnsureManifestHeader(manifest, settings, workspace);

            // Upload runs before the BOM sync and both change the same manifest object. The
            // manifest entry for a fresh upload is written to disk only by the BOM step's save or
            // the save below.
            var uploadOutcome = await UploadIfChangedAsync(settings, manifest, manifestPath, path, identity, ct).ConfigureAwait(false);
            var bomResult = await SyncDirectBomIfNeededAsync(settings, manifest, manifestPath, model, identity, ct).ConfigureAwait(false);
            // SyncedAt is stamped even when both steps were skipped.
            manifest.SyncedAt = DateTime.UtcNow;
            _manifestStore.SaveAtomic(manifestPath, manifest);

            return new SolidWorksSaveFlowResult
            {
                ProductId = identity.ProductId.Value,
                VariantId = identity.VariantId,
                ManifestPath = manifestPath,
                Uploaded = uploadOutcome.Uploaded,
                UploadSkipped = uploadOutcome.Skipped,
                Revision = uploadOutcome.Revision,
                FileId = uploadOutcome.FileId,
                BomSynced = bomResult.Synced,
                BomSkipped = bomResult.Skipped,
                BomHash = bomResult.BomHash,
                Message = BuildResultMessage(uploadOutcome, bomResult)
            };
        }


        /// <summary>
        /// Decides in three stages: the manifest entry's checksum, then the server's latest file,
        /// then a locked upload. The first stage needs no server call at all.
        /// </summary>
        private async Task<FileUploadOutcome> UploadIfChangedAsync(
            PluginSettings settings,
            WorkspaceManifest manifest,
            string manifestPath,
            string path,
            SolidWorksIdentity identity,
            CancellationToken ct)
        {
            // Hashes the whole saved file; the result is a lowercase hex string compared
            // case-insensitively against stored checksums.
            var checksum = ComputeSha256(path);
            var role = ResolveRole(path);
            var manifestFile = FindManifestFile(manifest, path, role);
            // Same bytes as the recorded entry: skip, reporting the entry's revision and file id.
            if (manifestFile != null && string.Equals(manifestFile.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase))
            {
                return FileUploadOutcome.Skip("Файл не изменился.", manifestFile.Revision, manifestFile.FileId);
            }

            CadFileInfo latest = null;
            try
            {
                latest = await _cadClient.GetLatestFileAsync(identity.ProductId.Value, role, ct).ConfigureAwait(false);
            }
            catch
            {
                // Server may not have a file yet. Continue with create.
            }

            // The latest-file query here does not pass the variant id, so the variant is compared
            // separately before trusting the checksum match.
            if (latest != null && SameVariant(latest.VariantId, identity.VariantId) && string.Equals(latest.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase))
            {
                // The server already holds these bytes, so only the manifest is updated and saved
                // at once, letting the next save skip at the first stage.
                UpsertManifestFile(manifest, settings, latest, path, checksum);
                _manifestStore.SaveAtomic(manifestPath, manifest);
                return FileUploadOutcome.Skip("Такая ревизия уже есть на сервере.", latest.Revision, latest.FileId);
            }

            // This path always locks the whole product, unlike the no-project path, which locks
            // the variant when there is one.
            var lockInfo = await _cadClient.AcquireLockAsync(new CadLockRequest
            {
                ProductId = identity.ProductId.Value,
                VariantId = identity.VariantId,
                Scope = "product",
                Note = manifestFile == null ? "SolidWorks initial upload" : "SolidWorks save upload",
                ClientInfo = BuildClientInfo("save-upload")
            }, ct).ConfigureAwait(false);

            try
            {
                var upload = await _cadClient.UploadStreamAsync(new CadUploadStreamRequest
                {
                    ProductId = identity.ProductId.Value,
                    VariantId = identity.VariantId,
                    Role = role,
                    BaseRevision = manifestFile?.BaseRevision ?? manifestFile?.Revision ?? latest?.Revision,
                    OriginalName = Path.GetFileName(path),
                    UploadedFromMachine = Environment.MachineName,
                    LockToken = lockInfo.LockToken,
                    ChecksumSha256 = checksum,
                    Metadata = BuildFileMetadata(path),
                    ClientInfo = BuildClientInfo("save-upload")
                }, path, ct).ConfigureAwait(false);

                // The manifest is changed in memory only; AfterSaveAsync persists it.
                UpsertManifestFile(manifest, settings, ToFileInfo(upload, path), path, checksum);
                await _cadClient.ReleaseLockAsync(lockInfo.LockId, "save upload complete", false, ct).ConfigureAwait(false);
                // When the server reports the file as not uploaded, the outcome counts as skipped
                // rather than uploaded.
                return FileUploadOutcome.Upload(upload.Revision, upload.FileId, upload.Uploaded);
            }
            catch
            {
                // The release uses CancellationToken.None so a cancelled save still frees the
                // lock, and any release error is swallowed so the original exception is the one
                // rethrown.
                try
                {
                    await _cadClient.ReleaseLockAsync(lockInfo.LockId, "save upload failed", false, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Same lock-and-upload sequence as UploadIfChangedAsync but with no manifest, so the
        /// server's latest file is the only basis for skipping.
        /// </summary>
        private async Task<FileUploadOutcome> UploadExistingFileWithoutProjectAsync(
            string path,
            SolidWorksIdentity identity,
            CancellationToken ct)
        {
            var checksum = ComputeSha256(path);
            var role = ResolveRole(path);

            CadFileInfo latest = null;
            try
            {
                // This overload passes the variant id, so the checksum match below needs no
                // separate variant check.
                latest = await _cadClient.GetLatestFileAsync(identity.ProductId.Value, role, identity.VariantId, ct).ConfigureAwait(false);
            }
            catch
            {
                // No remote file yet.
            }

            if (latest != null && string.Equals(latest.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase))
            {
                return FileUploadOutcome.Skip("Revision already exists on server.", latest.Revision, latest.FileId);
            }

            var lockInfo = await _cadClient.AcquireLockAsync(new CadLockRequest
            {
                ProductId = identity.ProductId.Value,
                VariantId = identity.VariantId,
                Scope = identity.VariantId.HasValue && identity.VariantId.Value > 0 ? "variant" : "product",
                Note = "SolidWorks save upload",
                ClientInfo = BuildClientInfo("save-upload")
            }, ct).ConfigureAwait(false);

            try
            {
                var upload = await _cadClient.UploadStreamAsync(new CadUploadStreamRequest
                {
                    ProductId = identity.ProductId.Value,
                    VariantId = identity.VariantId,
                    Role = role,
                    BaseRevision = latest?.Revision,
                    OriginalName = Path.GetFileName(path),
                    UploadedFromMachine = Environment.MachineName,
                    LockToken = lockInfo.LockToken,
                    ChecksumSha256 = checksum,
                    Metadata = BuildFileMetadata(path),
                    ClientInfo = BuildClientInfo("save-upload")
                }, path, ct).ConfigureAwait(false);

                await _cadClient.ReleaseLockAsync(lockInfo.LockId, "save upload complete", false, ct).ConfigureAwait(false);
                return FileUploadOutcome.Upload(upload.Revision, upload.FileId, upload.Uploaded);
            }
            catch
            {
                try
                {
                    await _cadClient.ReleaseLockAsync(lockInfo.LockId, "save upload failed", false, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Returns a skip for non-assemblies, for incomplete child lists and for an unchanged hash.
        /// Only a real sync saves the manifest here, and that save also persists any file entry the
        /// upload step added.
        /// </summary>
        private async Task<BomSyncOutcome> SyncDirectBomIfNeededAsync(
            PluginSettings settings,
            WorkspaceManifest manifest,
            string manifestPath,
            ModelDoc2 model,
            SolidWorksIdentity parentIdentity,
            CancellationToken ct)
        {
            // ModelDoc2.GetType is the SolidWorks call returning the document type as an int, not
            // Object.GetType.
            if (model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                return BomSyncOutcome.Skip("Документ не является сборкой.");
            }

            List<string> warnings;
            var children = BuildDirectBomChildren(model, out warnings);
            // A single unloaded or unregistered child cancels the whole sync, so a partial child
            // list is never sent and the stored hash stays as it was.
            if (warnings.Count > 0)
            {
                foreach (var warning in warnings)
                {
                    AddinLogger.Log("Direct BOM sync skipped: " + warning);
                }

                return BomSyncOutcome.Skip("direct-bom-incomplete");
            }

            var hash = ComputeBomHash(children);
            // An empty stored hash never matches, so the first save of an assembly, or one after
            // the product-mismatch reset, always syncs.
            if (!string.IsNullOrWhiteSpace(manifest.DirectBomHash)
                && string.Equals(manifest.DirectBomHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                return BomSyncOutcome.Skip(hash);
            }

            // BaseBomHash carries the last hash this workspace accepted, letting the server tell
            // which list this one replaces.
            var response = await _cadClient.SyncDirectBomAsync(new CadSyncRequest
            {
                ProjectCode = ResolveProjectCode(settings),
                ParentProductId = parentIdentity.ProductId,
                ParentVariantId = parentIdentity.VariantId,
                BaseBomHash = manifest.DirectBomHash,
                BomHash = hash,
                Children = children
            }, ct).ConfigureAwait(false);

            manifest.PreviousBomHash = response.PreviousBomHash;
            // The server's hash is kept when it returns one; otherwise the locally computed hash
            // is stored.
            manifest.DirectBomHash = string.IsNullOrWhiteSpace(response.BomHash) ? hash : response.BomHash;
            manifest.ParentRevision = response.ParentRevision;
            manifest.DirectChildren = children.Select(ToManifestChild).ToList();
            _manifestStore.SaveAtomic(manifestPath, manifest);
            return BomSyncOutcome.Sync(manifest.DirectBomHash);
        }

        /// <summary>
        /// Collects unsuppressed top-level components, since GetComponents(true) asks SolidWorks
        /// for the top level only, and groups them into one entry per product, variant and
        /// referenced configuration with a quantity count. Each problem child adds a warning
        /// instead of throwing.
        /// </summary>
        private List<CadDirectBomChild> BuildDirectBomChildren(ModelDoc2 model, out List<string> warnings)
        {
            warnings = new List<string>();
            var assemblyDoc = model as AssemblyDoc;
            // A non-assembly model or a null component array yields an empty list.
            var componentsObject = assemblyDoc?.GetComponents(true) as object[];
            if (componentsObject == null)
            {
                componentsObject = new object[0];
            }

            var parentConfiguration = _identityService.GetActiveConfigurationName(model);
            var grouped = new Dictionary<string, CadDirectBomChild>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in componentsObject)
            {
                var comp = raw as Component2;
                // A component whose suppression state cannot be read is treated as unsuppressed.
                if (comp == null || IsComponentSuppressed(comp))
                {
                    continue;
                }

                // A component with no loaded model document cannot have its identity read, so it
                // is reported as a warning.
                var childDoc = comp.GetModelDoc2() as ModelDoc2;
                if (childDoc == null)
                {
                    warnings.Add("Дочерний компонент не загружен в SolidWorks: " + (comp.GetPathName() ?? comp.Name2 ?? string.Empty));
                    continue;
                }

                var childIdentity = _identityService.Read(childDoc);
                if (!childIdentity.ProductId.HasValue || childIdentity.ProductId.Value <= 0)
                {
                    warnings.Add("У дочернего компонента нет EVDATRA_PRODUCT_ID: " + (comp.GetPathName() ?? comp.Name2 ?? string.Empty));
                    continue;
                }

                var childConfiguration = comp.ReferencedConfiguration ?? string.Empty;
                // For example, two instances of product 42 with no variant in configuration
                // "Default" both give key "42||Default" and one entry with Quantity 2. The
                // dictionary ignores case, so configuration names differing only in case merge.
                var key = childIdentity.ProductId.Value + "|" + (childIdentity.VariantId?.ToString() ?? string.Empty) + "|" + childConfiguration;
                CadDirectBomChild child;
                if (!grouped.TryGetValue(key, out child))
                {
                    child = new CadDirectBomChild
                    {
                        ProductId = childIdentity.ProductId.Value,
                        VariantId = childIdentity.VariantId,
                        Quantity = 0,
                        ParentConfiguration = parentConfiguration,
                        ChildConfiguration = childConfiguration,
                        Suppressed = false,
                        InstanceKey = comp.Name2 ?? string.Empty
                    };
                    grouped[key] = child;
                }

                child.Quantity += 1;
            }

            // Sorting by product, variant and configuration makes ComputeBomHash independent of
            // component order in the assembly; a missing variant sorts as 0.
            return grouped.Values.OrderBy(c => c.ProductId).ThenBy(c => c.VariantId ?? 0).ThenBy(c => c.ChildConfiguration, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds a one-node workspace from the registration response and asks the path policy
        /// where a model-role file with the given name lives.
        /// </summary>
        private string BuildWorkspaceFilePath(PluginSettings settings, CadNodeRegisterResponse response, string fileName, string documentType)
        {
            var workspace = BuildWorkspace(settings, response.ProductId, response.VariantId, response.ProductName, response.Kind, response.Origin);
            var file = new CadFileInfo
            {
                ProductId = response.ProductId,
                VariantId = response.VariantId,
                Role = "model",
                OriginalName = fileName
            };
            return _pathPolicy.GetLocalPath(settings?.WorkspaceRoot, workspace, file);
        }

        /// <summary>
        /// Builds a single-node workspace whose root and node describe the same product; a blank
        /// name becomes "product" and the variant title is always "Default".
        /// </summary>
        private CadWorkspace BuildWorkspace(PluginSettings settings, int productId, int? variantId, string productName, string kind = "", string origin = "")
        {
            var title = string.IsNullOrWhiteSpace(productName) ? "product" : productName;
            return new CadWorkspace
            {
                ProductId = productId,
                VariantId = variantId,
                ProjectCode = ResolveProjectCode(settings),
                Root = new CadWorkspaceRoot
                {
                    ProductId = productId,
                    VariantId = variantId,
                    ProductName = title,
                    VariantTitle = "Default",
                    Kind = kind ?? string.Empty,
                    Origin = origin ?? string.Empty
                },
                Nodes = new List<CadWorkspaceNode>
                {
                    new CadWorkspaceNode
                    {
                        ProductId = productId,
                        VariantId = variantId,
                        ProductName = title,
                        Kind = kind ?? string.Empty,
                        Origin = origin ?? string.Empty
                    }
                }
            };
        }

        private string ResolveManifestPath(PluginSettings settings, CadWorkspace workspace, string localPath)
        {
            // The "__" keeps product 42 from matching a folder like "421__Frame". For example, a
            // file at C:\ws\42__Frame\models\a.SLDASM gives
            // C:\ws\42__Frame\.evdatra\manifest.json.
            var prefix = workspace.ProductId.ToString() + "__";
            var directory = Path.GetDirectoryName(localPath);
            // Walks up one folder at a time; the loop ends when GetDirectoryName returns null at
            // the drive root, and the path policy then decides.
            while (!string.IsNullOrWhiteSpace(directory))
            {
                var name = Path.GetFileName(directory);
                if (!string.IsNullOrWhiteSpace(name) && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.Combine(directory, ".evdatra", "manifest.json");
                }

                directory = Path.GetDirectoryName(directory);
            }

            return _pathPolicy.GetManifestPath(settings?.WorkspaceRoot, workspace);
        }

        /// <summary>
        /// Rewrites the header fields on every save, so the manifest always names the product,
        /// project and server of the latest save.
        /// </summary>
        private void EnsureManifestHeader(WorkspaceManifest manifest, PluginSettings settings, CadWorkspace workspace)
        {
            manifest.SchemaVersion = 2;
            manifest.ProductId = workspace.ProductId;
            manifest.VariantId = workspace.VariantId;
            manifest.ProjectCode = workspace.ProjectCode;
            manifest.WorkspaceRoot = settings?.WorkspaceRoot ?? string.Empty;
            manifest.EvdatraApiBaseUrl = settings?.ApiBaseUrl ?? string.Empty;
        }

        /// <summary>
        /// Finds an entry by file id, or by role plus original name, and overwrites it or adds a
        /// new one. Base revision and base checksum are set equal to the current values and Dirty
        /// is cleared, marking the local file as matching the server.
        /// </summary>
        private void UpsertManifestFile(WorkspaceManifest manifest, PluginSettings settings, CadFileInfo file, string localPath, string checksum)
        {
            var existing = manifest.Files.FirstOrDefault(f =>
                f.FileId == file.FileId
                || (string.Equals(f.Role, file.Role, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.OriginalName, file.OriginalName, StringComparison.OrdinalIgnoreCase)));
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
            // The stored name comes from the local file, not from the server's record.
            existing.OriginalName = Path.GetFileName(localPath);
            // Falls back to the locally computed checksum when the server returned none.
            existing.ChecksumSha256 = string.IsNullOrWhiteSpace(file.ChecksumSha256) ? checksum : file.ChecksumSha256;
            existing.ByteSize = file.ByteSize;
            existing.StoragePath = file.StoragePath;
            existing.LocalPath = localPath;
            existing.BaseRevision = file.Revision;
            existing.BaseChecksumSha256 = existing.ChecksumSha256;
            existing.DownloadedAt = DateTime.UtcNow;
            existing.Dirty = false;

            // Index update errors are swallowed so the manifest entry and the save outcome do not
            // depend on the index.
            try
            {
                var relative = _pathPolicy.ToRelativePath(settings?.WorkspaceRoot, localPath);
                _indexStore.UpsertFileMapping(settings, file, relative, localPath);
            }
            catch
            {
            }
        }

        private static WorkspaceManifestBomChild ToManifestChild(CadDirectBomChild child)
        {
            return new WorkspaceManifestBomChild
            {
                ProductId = child.ProductId,
                VariantId = child.VariantId,
                Quantity = child.Quantity,
                ParentConfiguration = child.ParentConfiguration ?? string.Empty,
                ChildConfiguration = child.ChildConfiguration ?? string.Empty,
                Suppressed = child.Suppressed,
                InstanceKey = child.InstanceKey ?? string.Empty
            };
        }

        /// <summary>
        /// Matches entries of the given role whose original name or local file name equals the
        /// file's name, ignoring case; when several match, the highest revision wins. Returns null
        /// when none match.
        /// </summary>
        private static WorkspaceManifestFile FindManifestFile(WorkspaceManifest manifest, string localPath, string role)
        {
            var name = Path.GetFileName(localPath ?? string.Empty);
            return manifest.Files
                .Where(f => string.Equals(f.Role, role, StringComparison.OrdinalIgnoreCase))
                .Where(f => string.Equals(f.OriginalName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(f.LocalPath ?? string.Empty), name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Revision)
                .FirstOrDefault();
        }

        private static string ResolveProjectCode(PluginSettings settings)
        {
            // Every registration, workspace and BOM request takes its project code through this
            // one call.
            return EvdatraCadClient.RequireProjectCode(settings?.ProjectCode);
        }

        private static string ResolveDocumentType(ModelDoc2 model)
        {
            var type = model.GetType();
            if (type == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                return "assembly";
            }

            if (type == (int)swDocumentTypes_e.swDocPART)
            {
                return "part";
            }

            if (type == (int)swDocumentTypes_e.swDocDRAWING)
            {
                return "drawing";
            }

            return "other";
        }

        /// <summary>
        /// An extension in the requested name wins even if it disagrees with the document type;
        /// unknown types default to ".SLDPRT".
        /// </summary>
        private static string ResolveExtension(string documentType, string requestedFileName)
        {
            var ext = Path.GetExtension(requestedFileName ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(ext))
            {
                return ext;
            }

            if (documentType == "assembly")
            {
                return ".SLDASM";
            }

            if (documentType == "part")
            {
                return ".SLDPRT";
            }

            if (documentType == "drawing")
            {
                return ".SLDDRW";
            }

            return ".SLDPRT";
        }

        private static string ResolveRole(string path)
        {
            // Matching ignores case, so "A.SLDASM" and "a.sldprt" both give "model".
            var ext = Path.GetExtension(path ?? string.Empty).TrimStart('.').ToLowerInvariant();
            if (ext == "sldasm" || ext == "sldprt")
            {
                return "model";
            }

            if (ext == "slddrw")
            {
                return "drawing";
            }

            if (ext == "pdf")
            {
                return "pdf";
            }

            if (ext == "step" || ext == "stp")
            {
                return "step";
            }

            return "other";
        }

        /// <summary>
        /// GetTitle may include an extension. Adding and then stripping one normalises both cases:
        /// "Bracket.SLDPRT" and "Bracket" both give "Bracket". A title like "v1.2" keeps its dot.
        /// </summary>
        private static string ResolveTitle(ModelDoc2 model, string requestedFileName, string extension)
        {
            var title = model.GetTitle();
            // Falls back from the model title to the requested file name, then to a fixed default.
            if (string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(requestedFileName))
            {
                title = Path.GetFileNameWithoutExtension(requestedFileName);
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                title = "CAD document";
            }

            return Path.GetFileNameWithoutExtension(EnsureExtension(title, extension));
        }

        /// <summary>
        /// Replaces invalid file-name characters, path separators included, so the whole name stays
        /// one segment, then appends the extension unless the name already ends with it. For
        /// example, "A*B" becomes "A_B.SLDPRT" and "Vtulka v1.2" becomes "Vtulka v1.2.SLDPRT".
        /// </summary>
        private static string EnsureExtension(string fileName, string extension)
        {
            var fixedName = string.IsNullOrWhiteSpace(fileName) ? "CAD document" : fileName.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                fixedName = fixedName.Replace(ch, '_');
            }

            // The comparison ignores case, so "a.sldprt" with ".SLDPRT" is not extended twice.
            if (!string.Equals(Path.GetExtension(fixedName), extension, StringComparison.OrdinalIgnoreCase))
            {
                fixedName += extension;
            }

            return fixedName;
        }

        private static string NullIfBlank(string value)
        {
            // Blank values become null; others are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static bool IsComponentSuppressed(Component2 comp)
        {
            try
            {
                return comp.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed;
            }
            catch
            {
                return false;
            }
        }

        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(stream);
                // Produces 64 lowercase hex characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Hashes only product, variant, quantity and both configurations, so InstanceKey and
        /// Suppressed never change the hash. Order matters, which is why BuildDirectBomChildren
        /// sorts its result; a missing variant serializes as JSON null.
        /// </summary>
        internal static string ComputeBomHash(List<CadDirectBomChild> children)
        {
            var normalized = JsonConvert.SerializeObject(children.Select(c => new
            {
                productId = c.ProductId,
                variantId = c.VariantId,
                quantity = c.Quantity,
                parentConfiguration = c.ParentConfiguration ?? string.Empty,
                childConfiguration = c.ChildConfiguration ?? string.Empty
            }));

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Tags each lock and upload request with the machine, the plugin, the host and the
        /// operation name.
        /// </summary>
        private static JObject BuildClientInfo(string operation)
        {
            return new JObject
            {
                ["machineName"] = Environment.MachineName,
                ["plugin"] = "evdatra-cad-plugin",
                ["host"] = "SolidWorks",
                ["operation"] = operation
            };
        }

        private static JObject BuildFileMetadata(string path)
        {
            // File size and last write time are read at call time, right after the checksum was
            // computed.
            var info = new FileInfo(path);
            return new JObject
            {
                ["sourcePath"] = path,
                ["lastWriteTimeUtc"] = info.LastWriteTimeUtc,
                ["length"] = info.Length
            };
        }

        private static CadFileInfo ToFileInfo(CadUploadResponse upload, string localPath)
        {
            // Carries the server's upload record into the shape UpsertManifestFile expects, taking
            // the name from the local path.
            return new CadFileInfo
            {
                FileId = upload.FileId,
                ProductId = upload.ProductId,
                VariantId = upload.VariantId,
                Role = upload.Role,
                Revision = upload.Revision,
                OriginalName = Path.GetFileName(localPath),
                ChecksumSha256 = upload.ChecksumSha256,
                ByteSize = upload.ByteSize,
                StoragePath = upload.StoragePath
            };
        }

        /// <summary>
        /// Equal only when both are null or both hold the same value; for example null and 0 do not
        /// match, and 5 and 5 do.
        /// </summary>
        private static bool SameVariant(int? left, int? right)
        {
            return (left ?? 0) == (right ?? 0) && left.HasValue == right.HasValue;
        }

        /// <summary>
        /// Upload sets Uploaded or Skipped from the server's flag; Skip always sets Skipped.
        /// </summary>
        private sealed class FileUploadOutcome
        {
            public bool Uploaded { get; private set; }
            public bool Skipped { get; private set; }
            public int Revision { get; private set; }
            public int FileId { get; private set; }
            public string Message { get; private set; } = string.Empty;

            public static FileUploadOutcome Upload(int revision, int fileId, bool uploaded)
            {
                return new FileUploadOutcome
                {
                    Uploaded = uploaded,
                    Skipped = !uploaded,
                    Revision = revision,
                    FileId = fileId
                };
            }

            public static FileUploadOutcome Skip(string message, int revision, int fileId)
            {
                return new FileUploadOutcome
                {
                    Skipped = true,
                    Revision = revision,
                    FileId = fileId,
                    Message = message
                };
            }
        }

        /// <summary>
        /// Skip is also called with reason text, which then appears as BomHash in the result.
        /// </summary>
        private sealed class BomSyncOutcome
        {
            public bool Synced { get; private set; }
            public bool Skipped { get; private set; }
            public string BomHash { get; private set; } = string.Empty;

            public static BomSyncOutcome Sync(string hash)
            {
                return new BomSyncOutcome { Synced = true, BomHash = hash };
            }

            public static BomSyncOutcome Skip(string hash)
            {
                return new BomSyncOutcome { Skipped = true, BomHash = hash };
            }
        }

        /// <summary>
        /// For example, an upload followed by an unchanged BOM gives "upload=uploaded,
        /// bom=skipped".
        /// </summary>
        private static string BuildResultMessage(FileUploadOutcome upload, BomSyncOutcome bom)
        {
            return "upload=" + (upload.Uploaded ? "uploaded" : upload.Skipped ? "skipped" : "none") +
                   ", bom=" + (bom.Synced ? "synced" : bom.Skipped ? "skipped" : "none");
        }
    }
}
