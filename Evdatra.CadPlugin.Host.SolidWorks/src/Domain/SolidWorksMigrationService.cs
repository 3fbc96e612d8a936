/*
 * Imports a saved SolidWorks model tree into the workspace and the server in fixed phases that
 * share one MigrationRun. Scan builds a deduplicated pre-order list of items, and RegisterAsync
 * gives each item a product id. AssignTargetPaths and CopyAsync then place workspace copies with
 * their references redirected, followed by uploads, previews and direct BOMs, and finally the
 * manifest is saved. Order matters: target paths are derived from product ids, and a child reads
 * its parent's ids and code during registration. An item failure sets Failed, and later phases
 * filter on it. Cleanup always closes the documents opened during the scan and deletes the staging
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Infrastructure.Workspace;
using Evdatra.CadPlugin.Core.Integration;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// Imports the active model and the documents it references into the EVDATRA workspace: scan,
    /// identities, copies with references pointed at the copies, uploads under locks, previews,
    /// direct BOM of every assembly and the manifest. What the workspace or the server already
    /// holds unchanged is skipped, so a repeated import only counts skips.
    /// </summary>
    public sealed class SolidWorksMigrationService
    {
        /// <summary>
        /// Width and height in pixels passed to SaveBMP for every preview.
        /// </summary>
        private const int PreviewSize = 256;

        private readonly EvdatraCadClient _cadClient;
        private readonly WorkspacePathPolicy _pathPolicy;
        private readonly WorkspaceManifestStore _manifestStore;
        private readonly WorkspaceIndexStore _indexStore;
        private readonly SolidWorksIdentityService _identityService;
        private readonly SolidWorksCadNodeBuilder _nodeBuilder;

        public SolidWorksMigrationService(
            EvdatraCadClient cadClient,
            WorkspacePathPolicy pathPolicy,
            WorkspaceManifestStore manifestStore,
            WorkspaceIndexStore indexStore,
            SolidWorksIdentityService identityService)
        {
            _cadClient = cadClient ?? throw new ArgumentNullException(nameof(cadClient));
            _pathPolicy = pathPolicy ?? throw new ArgumentNullException(nameof(pathPolicy));
            _manifestStore = manifestStore ?? throw new ArgumentNullException(nameof(manifestStore));
            // A missing index store is replaced with a new default instance, while every other
            // dependency is required.
            _indexStore = indexStore ?? new WorkspaceIndexStore();
            _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
            // The node builder uses the same identity service, so synced nodes and registered
            // nodes read identities the same way.
            _nodeBuilder = new SolidWorksCadNodeBuilder(identityService);
        }

        /// <summary>
        /// Failures of single files are counted and added to Errors; a root that cannot be
        /// registered throws. Cancellation is checked between files and surfaces as
        /// OperationCanceledException once the manifest has recorded what was uploaded.
        /// </summary>
        public async Task<SolidWorksMigrationResult> MigrateActiveDocumentAsync(
            SldWorks app,
            PluginSettings settings,
            ModelDoc2 model,
            IProgress<SolidWorksMigrationProgress> progress,
            CancellationToken ct)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (model == null) throw new ArgumentNullException(nameof(model));

            var rootPath = model.GetPathName();
            // The root must exist on disk because its full path starts the scan and keys the first
            // item.
            if (string.IsNullOrWhiteSpace(rootPath) || !File.Exists(rootPath))
            {
                throw new InvalidOperationException("Активный документ не сохранен на диске.");
            }

            // Every phase works on this run object: the item list, the result counters, the
            // manifest and the opened documents. The migration id also names the staging folder
            // and is sent as metadata with registrations and uploads.
            var run = new MigrationRun
            {
                App = app,
                Settings = settings,
                ProjectCode = EvdatraCadClient.RequireProjectCode(settings.ProjectCode),
                Progress = progress,
                Ct = ct,
                Result = new SolidWorksMigrationResult { MigrationId = Guid.NewGuid().ToString("N"), SourceRootPath = rootPath }
            };
            // The staging folder is unique to this run and is removed in the finally block
            // whatever the outcome.
            run.StageRoot = Path.Combine(Path.GetTempPath(), "evdatra-migration", run.Result.MigrationId);
            AddinLogger.Log("Migration started id=" + run.Result.MigrationId + " path=" + rootPath + " project=" + run.ProjectCode);
            try
            {
                run.Report("Сканирование", 0, 0, rootPath);
                // Scanning and registration run outside the inner try. Cancelling during them
                // therefore writes no manifest, although the outer finally still closes the opened
                // documents.
                var root = Scan(run, model, rootPath, null, 0);
                run.Result.ScannedFiles = run.Items.Count;
                // Items are registered in scan order, so a parent already has its ProductId and
                // Code when its children look at them. A root failure becomes an exception and
                // aborts the import, while any other failure only marks the item Failed.
                await ForEachAsync(run, "Регистрация в EVDATRA", run.Items, item => RegisterAsync(run, item, root), (item, ex) =>
                {
                    if (item == root) throw new InvalidOperationException("Не удалось зарегистрировать корневой документ в EVDATRA: " + ex.Message, ex);
                    Fail(run, item, "регистрация", ex);
                });

                // The product root and the manifest path are derived from the root's product id,
                // so they can only be resolved after registration.
                var rootWorkspace = BuildWorkspace(run, root);
                run.Result.RootProductId = root.ProductId;
                run.Result.RootVariantId = root.VariantId;
                run.Result.ProductRoot = _pathPolicy.GetProductRoot(settings.WorkspaceRoot, rootWorkspace);
                run.Result.ManifestPath = _pathPolicy.GetManifestPath(settings.WorkspaceRoot, rootWorkspace);
                run.Manifest = _manifestStore.Load(run.Result.ManifestPath);
                // The stored BOM hash belongs to the manifest's previous product; it counts only
                // when that product is this root.
                var rootBomHash = run.Manifest.ProductId == root.ProductId ? run.Manifest.DirectBomHash : null;
                try
                {
                    // Every target path is assigned before any copy, so Relink can aim a parent's
                    // references at its children's workspace paths.
                    AssignTargetPaths(run);
                    // The reversed pre-order copies children before their parents. A child whose
                    // copy failed is therefore already Failed when its parent is relinked, and
                    // that reference keeps the original path.
                    await ForEachAsync(run, "Копирование в workspace", run.Items.Where(i => !i.Failed).Reverse().ToList(),
                        item => CopyAsync(run, item), (item, ex) => Fail(run, item, "копирование", ex));
                    // Failed items are included, so each scanned document lands in one of the
                    // upload counters.
                    await ForEachAsync(run, "Загрузка в EVDATRA", run.Items, item => UploadModelAsync(run, item), (item, ex) =>
                    {
                        run.Result.UploadFailed++;
                        Fail(run, item, "загрузка", ex);
                    });
                    // Preview and BOM failures pass a null item to Fail, so the document is not
                    // marked Failed and stays in the later phases.
                    await ForEachAsync(run, "Preview", run.Items.Where(i => i.HasCopy && !i.Failed).ToList(), item => PreviewAsync(run, item), (item, ex) =>
                    {
                        run.Result.PreviewFailed++;
                        Fail(run, null, "preview " + Path.GetFileName(item.SourcePath), ex);
                    });
                    // Only the root receives the manifest's stored hash and writes its result back
                    // into the manifest; other assemblies get no base hash.
                    await ForEachAsync(run, "Direct BOM", run.Items.Where(i => i.IsAssembly && !i.Failed).ToList(),
                        item => SyncDirectBomAsync(run, item, item == root ? rootBomHash : null, item == root), (item, ex) =>
                    {
                        run.Result.DirectBomFailed++;
                        Fail(run, null, "BOM " + Path.GetFileName(item.SourcePath), ex);
                    });
                }
                catch (OperationCanceledException)
                {
                    // The manifest is saved with the files uploaded so far, and then the
                    // cancellation continues to the caller.
                    SaveManifest(run, root);
                    throw;
                }

                run.Report("Сохранение manifest", 1, 1, run.Result.ManifestPath);
                SaveManifest(run, root);
                AddinLogger.Log("Migration completed id=" + run.Result.MigrationId + " productId=" + root.ProductId +
                    " files=" + run.Result.ScannedFiles + " copied=" + run.Result.Copied + " uploaded=" + run.Result.Uploaded +
                    " uploadSkipped=" + run.Result.UploadSkipped + " errors=" + run.Result.Errors.Count);
                return run.Result;
            }
            finally
            {
                // Only documents opened by OpenDocument are in this list, so documents that were
                // already open, the active model included, stay open. A failed close is logged so
                // that the remaining closes and the staging cleanup still run.
                foreach (var doc in run.Opened)
                {
                    try
                    {
                        app.CloseDoc(doc.GetTitle());
                    }
                    catch (Exception ex)
                    {
                        AddinLogger.Log("Migration close document failed: " + ex.Message);
                    }
                }

                try
                {
                    // Deletion errors are swallowed so they cannot replace the method's result or
                    // its exception.
                    if (Directory.Exists(run.StageRoot)) Directory.Delete(run.StageRoot, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pre-order walk over top-level components, so parents precede children; a document used
        /// several times is listed once. MaxDepth 0 means no limit, otherwise components more than
        /// MaxDepth levels below the root are not visited. Hidden and suppressed components are
        /// visited only when the settings include them; a component not loaded is opened silently
        /// and closed when the import ends.
        /// </summary>
        private static MigrationItem Scan(MigrationRun run, ModelDoc2 doc, string path, MigrationItem parent, int depth)
        {
            // Cancellation is checked at every visited document, so even a large tree can be
            // stopped during the scan.
            run.Ct.ThrowIfCancellationRequested();
            var fullPath = Path.GetFullPath(path);
            // Items are deduplicated by full path, ignoring case. A part used in three
            // subassemblies yields one item, whose Parent is the first assembly that reached it,
            // and each of those component entries points at that same item.
            var item = run.Items.FirstOrDefault(i => string.Equals(i.SourcePath, fullPath, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                return item;
            }

            item = new MigrationItem { SourcePath = fullPath, Model = doc, Parent = parent, IsAssembly = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY };
            run.Items.Add(item);
            run.Report("Сканирование", run.Items.Count, 0, Path.GetFileName(fullPath));
            // Depth example: with MaxDepth 2, the root (depth 0) and its children (depth 1) are
            // expanded. Items at depth 2 are listed but not expanded and keep ChildrenScanned
            // false, which later skips their BOM.
            if (!item.IsAssembly || (run.Settings.MaxDepth > 0 && depth >= run.Settings.MaxDepth))
            {
                return item;
            }

            item.ChildrenScanned = true;
            // Passing true returns only the top-level components; deeper levels are reached by
            // recursing into each subassembly's document.
            foreach (var comp in ((doc as AssemblyDoc)?.GetComponents(true) as object[] ?? new object[0]).OfType<Component2>())
            {
                var entry = new MigrationComponent { Component = comp, Path = comp.GetPathName() ?? string.Empty, Suppressed = comp.IsSuppressed() };
                // Every component is recorded, skipped ones included, because the direct BOM is
                // built from this list. The BOM counts hidden components and leaves out suppressed
                // ones.
                item.Components.Add(entry);
                if ((entry.Suppressed && !run.Settings.IncludeSuppressed) || (comp.IsHidden(false) && !run.Settings.IncludeHidden))
                {
                    continue;
                }

                // When the component has no loaded document, the file is opened from the
                // component's path. If both give nothing, the path below is empty and only an
                // error is recorded.
                var childDoc = comp.GetModelDoc2() as ModelDoc2 ?? OpenDocument(run, entry.Path);
                // The document's own path is preferred, and the component's path fills in when it
                // is blank.
                var childPath = childDoc == null ? string.Empty : FirstNonEmpty(childDoc.GetPathName(), entry.Path);
                if (string.IsNullOrWhiteSpace(childPath))
                {
                    run.Result.Errors.Add("Не удалось открыть компонент: " + FirstNonEmpty(entry.Path, comp.Name2));
                    continue;
                }

                // A component whose document was already scanned gets the existing item back, so
                // entry.Item can be shared between assemblies.
                entry.Item = Scan(run, childDoc, childPath, item, depth + 1);
            }

            return item;
        }

        /// <summary>
        /// Keeps an existing identity. Otherwise a document with a designation, or under a parent
        /// with one, is registered as a node so the server numbers it in the parent's group; one
        /// with nothing to number from is synced as a node: the root as a project root, any other
        /// with its parent's ids. The identity and designation are saved into the source file.
        /// </summary>
        private async Task RegisterAsync(MigrationRun run, MigrationItem item, MigrationItem root)
        {
            // Configuration and designation are read before the early return. An already
            // registered item still carries them, as the BOM parent configuration and as
            // ParentCode for its children.
            item.Configuration = _identityService.GetActiveConfigurationName(item.Model) ?? string.Empty;
            item.Code = _identityService.ReadCadDesignation(item.Model) ?? string.Empty;
            var identity = _identityService.Read(item.Model);
            // A positive stored product id is kept as it is, with no server call and no write to
            // the file.
            if (identity.ProductId.HasValue && identity.ProductId.Value > 0)
            {
                item.ProductId = identity.ProductId.Value;
                item.VariantId = identity.VariantId;
                return;
            }

            // A new uid is written to the file level only and not saved yet. The saving call at
            // the end of this method stores it together with the ids.
            var localUid = _identityService.EnsureLocalUid(item.Model, save: false).LocalUid;
            // A parent counts only once it has a product id. A parent whose registration failed is
            // treated as absent, so its children get no parent ids.
            var parent = item.Parent != null && item.Parent.ProductId > 0 ? item.Parent : null;
            string productName = null;
            // Example: a part with a blank designation under an assembly with a blank designation
            // is synced through SyncNodeAsync. The same part under an assembly that has a
            // designation goes to RegisterNodeAsync with that ParentCode.
            if (string.IsNullOrWhiteSpace(item.Code) && string.IsNullOrWhiteSpace(parent?.Code))
            {
                var request = _nodeBuilder.BuildRootSyncRequest(item.Model, run.ProjectCode);
                request.ParentProductId = parent?.ProductId;
                request.ParentVariantId = parent?.VariantId;
                var synced = await _cadClient.SyncNodeAsync(request, run.Ct);
                item.ProductId = synced?.ProductId ?? 0;
                item.VariantId = synced?.VariantId;
                // A uid returned by the server replaces the locally generated one, and that value
                // is the one written below.
                localUid = FirstNonEmpty(synced?.LocalUid, localUid);
            }
            else
            {
                // Title and product name both come from the file name without its extension. The
                // variant title falls back to "Default" when the document has no active
                // configuration.
                var title = Path.GetFileNameWithoutExtension(item.SourcePath);
                var docType = ResolveDocumentType(item.Model);
                var response = await _cadClient.RegisterNodeAsync(new CadNodeRegisterRequest
                {
                    ProjectCode = run.ProjectCode,
                    LocalUid = localUid,
                    DocumentType = docType,
                    Source = "solidworks",
                    Title = title,
                    Code = NullIfBlank(item.Code),
                    ProductName = title,
                    VariantTitle = string.IsNullOrWhiteSpace(item.Configuration) ? "Default" : item.Configuration,
                    Configuration = item.Configuration,
                    SuggestedFileName = Path.GetFileName(item.SourcePath),
                    ParentProductId = parent?.ProductId,
                    ParentVariantId = parent?.VariantId,
                    ParentCode = NullIfBlank(parent?.Code),
                    CreationContext = "migration",
                    Metadata = new JObject
                    {
                        ["migrationId"] = run.Result.MigrationId,
                        ["sourcePath"] = item.SourcePath,
                        ["solidWorksDocumentType"] = docType,
                        ["isProjectRoot"] = item == root
                    }
                }, run.Ct);
                item.ProductId = response?.ProductId ?? 0;
                item.VariantId = response?.VariantId;
                // The code assigned by the server replaces the designation that was read and is
                // written into the file below; a null code keeps the old one.
                item.Code = response?.Code ?? item.Code;
                productName = response?.ProductName;
            }

            // A missing response or a zero id fails the item, and for the root it aborts the
            // import through the error handler.
            if (item.ProductId <= 0)
            {
                throw new InvalidOperationException("Сервер не вернул productId.");
            }

            // The ids go only to the file level. The designation and name also go to the active
            // configuration, and only this second call saves, so one save stores everything
            // written in this method.
            _identityService.WriteCanonicalIdentity(item.Model, item.ProductId, item.VariantId, localUid, save: false);
            _identityService.WriteCadDisplayProperties(item.Model, item.Code, productName, item.Configuration, save: true);
        }

        /// <summary>
        /// The workspace path of each registered document; a second document landing on a path
        /// already taken fails.
        /// </summary>
        private void AssignTargetPaths(MigrationRun run)
        {
            foreach (var item in run.Items.Where(i => !i.Failed))
            {
                // The path depends on the item's product and variant ids, which is why this step
                // runs after registration.
                item.TargetPath = GetLocalPath(run, item, "model", Path.GetFileName(item.SourcePath));
                // Earlier items already hold a TargetPath while later ones are still null. The
                // first document therefore keeps a contested path, and each later document
                // resolving to it is failed.
                if (run.Items.Any(o => o != item && !o.Failed && string.Equals(o.TargetPath, item.TargetPath, StringComparison.OrdinalIgnoreCase)))
                {
                    Fail(run, item, "копирование", new IOException("В workspace уже есть другой файл с таким именем: " + item.TargetPath));
                }
            }
        }

        /// <summary>
        /// Copies a document to its workspace path (children come before parents). An assembly is
        /// staged first and its references are pointed at the copies there. A copy equal to the
        /// workspace file is skipped along with its references; a source already at its workspace
        /// path is not copied.
        /// </summary>
        private Task CopyAsync(MigrationRun run, MigrationItem item)
        {
            // Several instances of one file collapse into a single reference, so each referenced
            // path is replaced only once.
            var references = item.Components.Where(c => !string.IsNullOrWhiteSpace(c.Path))
                .GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // A source that already lives at its workspace path is used in place. Its references
            // are counted as relink-skipped, and nothing is rewritten.
            if (string.Equals(item.SourcePath, item.TargetPath, StringComparison.OrdinalIgnoreCase))
            {
                run.Result.CopySkipped++;
                run.Result.RelinkSkipped += references.Count;
                item.HasCopy = true;
                return Task.CompletedTask;
            }

            var staged = item.SourcePath;
            var relinked = 0;
            // Only a document with references is staged and relinked, so the source file itself is
            // never modified. A document without references is compared and copied straight from
            // its source.
            if (references.Count > 0)
            {
                staged = Path.Combine(run.StageRoot, Path.GetFileName(item.SourcePath));
                Directory.CreateDirectory(run.StageRoot);
                File.Copy(item.SourcePath, staged, true);
                relinked = Relink(run, staged, references);
            }

            // Hashing the relinked staged copy against the existing workspace file lets a repeated
            // import skip an unchanged file. Its relinks then count as skipped rather than
            // relinked.
            if (File.Exists(item.TargetPath) && PluginUpdateService.ComputeSha256(staged) == PluginUpdateService.ComputeSha256(item.TargetPath))
            {
                run.Result.CopySkipped++;
                run.Result.RelinkSkipped += relinked;
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath));
                File.Copy(staged, item.TargetPath, true);
                run.Result.Copied++;
                run.Result.RelinkedReferences += relinked;
            }

            item.HasCopy = true;
            // The staged copy is deleted only when one was made.
            if (staged != item.SourcePath) File.Delete(staged);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Points each reference of the staged copy, as SolidWorks reads it from the copy, at the
        /// child's workspace copy, or at the original file for a component not imported. A
        /// reference matches a component by path, else by file name. Returns how many changed.
        /// </summary>
        private static int Relink(MigrationRun run, string staged, List<MigrationComponent> references)
        {
            var relinked = 0;
            // GetDocumentDependencies2 returns names and full paths in alternating entries, so the
            // loop reads the path at each odd index.
            var dependencies = (run.App.GetDocumentDependencies2(staged, false, false, false) as object[] ?? new object[0]).OfType<string>().ToList();
            for (var index = 1; index < dependencies.Count; index += 2)
            {
                var current = dependencies[index];
                // The file-name fallback matches a reference stored under a different folder than
                // the one the component reports. The first component with that name wins.
                var child = references.FirstOrDefault(r => string.Equals(r.Path, current, StringComparison.OrdinalIgnoreCase))
                            ?? references.FirstOrDefault(r => string.Equals(Path.GetFileName(r.Path), Path.GetFileName(current), StringComparison.OrdinalIgnoreCase));
                if (child == null)
                {
                    continue;
                }

                // A child that was not imported, or that failed, has its reference aimed at the
                // component's original path instead of a workspace copy.
                var target = child.Item != null && !child.Item.Failed ? child.Item.TargetPath : child.Path;
                if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
                {
                    // A reference that already points at its target is counted without calling
                    // SolidWorks. A failed replacement adds an error but does not stop the
                    // remaining references.
                    run.Result.RelinkSkipped++;
                }
                else if (run.App.ReplaceReferencedDocument(staged, current, target))
                {
                    relinked++;
                }
                else
                {
                    run.Result.RelinkFailed++;
                    run.Result.Errors.Add("Не удалось перенаправить ссылку " + Path.GetFileName(staged) + " -> " + target);
                }
            }

            return relinked;
        }

        /// <summary>
        /// Every scanned document is counted once: uploaded, skipped (the server has this checksum)
        /// or failed, a document that failed earlier included.
        /// </summary>
        private async Task UploadModelAsync(MigrationRun run, MigrationItem item)
        {
            // A failed or uncopied item counts as an upload failure here, and the reason was
            // already recorded in an earlier phase.
            if (item.Failed || !item.HasCopy)
            {
                run.Result.UploadFailed++;
                return;
            }

            if ((await UploadFileAsync(run, item, "model", item.TargetPath)).Uploaded) run.Result.Uploaded++;
            else run.Result.UploadSkipped++;
        }

        /// <summary>
        /// Skipped when the index holds a preview for this model checksum that exists on disk and
        /// on the server. Otherwise SolidWorks renders the model, the image is kept as PNG in the
        /// preview folder, uploaded with role "preview" and indexed.
        /// </summary>
        private async Task PreviewAsync(MigrationRun run, MigrationItem item)
        {
            // Processed is counted before anything can throw, so an attempt that fails is counted
            // as both processed and failed.
            run.Result.PreviewProcessed++;
            // The index key is the checksum of the workspace model copy, so a changed model gets a
            // new preview while an unchanged one reuses the stored preview.
            var sourceChecksum = PluginUpdateService.ComputeSha256(item.TargetPath);
            var entry = _indexStore.FindPreview(run.Settings, item.ProductId, item.VariantId, sourceChecksum);
            if (entry != null && entry.ServerFileId > 0 && File.Exists(entry.LocalAbsolutePath))
            {
                run.Result.PreviewSkipped++;
                return;
            }

            // The preview name is the model file name plus ".png", for example Frame.SLDASM.png,
            // and is placed by the path policy under the role "preview".
            var previewPath = GetLocalPath(run, item, "preview", Path.GetFileName(item.TargetPath) + ".png");
            RenderPreview(item.Model, previewPath);
            var upload = await UploadFileAsync(run, item, "preview", previewPath);
            // The index records the preview even when the upload was skipped, using the server's
            // existing file record.
            _indexStore.UpsertPreview(run.Settings, item.ProductId, item.VariantId, sourceChecksum, upload.File.ChecksumSha256,
                _pathPolicy.ToRelativePath(run.Settings.WorkspaceRoot, previewPath), previewPath, upload.File.FileId, upload.File.Revision);
            if (upload.Uploaded) run.Result.PreviewUploaded++;
            else run.Result.PreviewSkipped++;
        }

        /// <summary>
        /// Sends the direct BOM of an assembly whose children were scanned. It is skipped when a
        /// child has no identity, when it equals the root's manifest hash, or when the server
        /// already held the same hash. The root's result goes into the manifest.
        /// </summary>
        private async Task SyncDirectBomAsync(MigrationRun run, MigrationItem item, string baseHash, bool isRoot)
        {
            // A depth-limited assembly has no component list, so a BOM built from it would be
            // empty.
            if (!item.ChildrenScanned)
            {
                run.Result.DirectBomSkipped++;
                return;
            }

            var children = BuildDirectBomChildren(item, out var missing);
            // One component without a product id skips the whole assembly's BOM rather than
            // sending a partial one.
            if (missing != null)
            {
                run.Result.DirectBomSkipped++;
                run.Result.Errors.Add("BOM " + Path.GetFileName(item.SourcePath) + " пропущен: у компонента нет EVDATRA_PRODUCT_ID: " + missing);
                return;
            }

            var hash = SolidWorksSaveFlowService.ComputeBomHash(children);
            // Only the root receives a base hash, so only the root can be skipped locally; every
            // other assembly is always sent.
            if (!string.IsNullOrWhiteSpace(baseHash) && string.Equals(baseHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                run.Result.DirectBomSkipped++;
                return;
            }

            var response = await _cadClient.SyncDirectBomAsync(new CadSyncRequest
            {
                ProjectCode = run.ProjectCode,
                ParentProductId = item.ProductId,
                ParentVariantId = item.VariantId,
                BaseBomHash = baseHash,
                BomHash = hash,
                Children = children
            }, run.Ct);
            // Only the root's server answer is kept, since the manifest describes the root product
            // alone.
            if (isRoot)
            {
                run.Manifest.PreviousBomHash = response.PreviousBomHash;
                // The server's hash is stored when it returns one, and the locally computed hash
                // otherwise.
                run.Manifest.DirectBomHash = string.IsNullOrWhiteSpace(response.BomHash) ? hash : response.BomHash;
                run.Manifest.ParentRevision = response.ParentRevision;
                run.Manifest.DirectChildren = children.Select(c => new WorkspaceManifestBomChild
                {
                    ProductId = c.ProductId,
                    VariantId = c.VariantId,
                    Quantity = c.Quantity,
                    ParentConfiguration = c.ParentConfiguration,
                    ChildConfiguration = c.ChildConfiguration,
                    Suppressed = c.Suppressed,
                    InstanceKey = c.InstanceKey
                }).ToList();
            }

            // A BOM that the server already held counts as skipped even though the request was
            // sent.
            if (string.Equals(response.PreviousBomHash, hash, StringComparison.OrdinalIgnoreCase)) run.Result.DirectBomSkipped++;
            else run.Result.DirectBomSynced++;
        }

        /// <summary>
        /// Unsuppressed components grouped by product, variant and referenced configuration, as
        /// the save flow sends them. A component left out of the scan takes its identity from its
        /// loaded document; missing names the first component without one.
        /// </summary>
        private List<CadDirectBomChild> BuildDirectBomChildren(MigrationItem item, out string missing)
        {
            missing = null;
            var grouped = new Dictionary<string, CadDirectBomChild>(StringComparer.OrdinalIgnoreCase);
            // Suppressed components are left out even when IncludeSuppressed brought them into the
            // scan, while hidden ones are counted.
            foreach (var comp in item.Components.Where(c => !c.Suppressed))
            {
                var productId = comp.Item?.ProductId ?? 0;
                var variantId = comp.Item?.VariantId;
                // A component with no item, because it was skipped or could not be opened, takes
                // its identity from its loaded document if it has one; otherwise productId stays
                // 0. An item whose registration failed also has 0.
                if (comp.Item == null && comp.Component.GetModelDoc2() is ModelDoc2 doc)
                {
                    var identity = _identityService.Read(doc);
                    productId = identity.ProductId ?? 0;
                    variantId = identity.VariantId;
                }

                if (productId <= 0)
                {
                    missing = FirstNonEmpty(comp.Path, comp.Component.Name2);
                    return null;
                }

                var configuration = comp.Component.ReferencedConfiguration ?? string.Empty;
                // Example: three instances of product 42, variant 7 in configuration A and one in
                // B give keys "42|7|A" and "42|7|B" with quantities 3 and 1. A null variant gives
                // "42||A", and configuration names differing only in case are merged.
                var key = productId + "|" + variantId + "|" + configuration;
                if (!grouped.TryGetValue(key, out var child))
                {
                    // InstanceKey keeps only the name of the first instance in each group.
                    grouped[key] = child = new CadDirectBomChild
                    {
                        ProductId = productId,
                        VariantId = variantId,
                        ParentConfiguration = item.Configuration,
                        ChildConfiguration = configuration,
                        InstanceKey = comp.Component.Name2 ?? string.Empty
                    };
                }

                child.Quantity += 1;
            }

            // Sorting by product, variant and configuration gives the list passed to
            // ComputeBomHash a fixed order, whatever order the components were enumerated in.
            return grouped.Values.OrderBy(c => c.ProductId).ThenBy(c => c.VariantId ?? 0).ThenBy(c => c.ChildConfiguration, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Skips the upload when the server's latest file of this role and variant has the same
        /// checksum; otherwise uploads under a product lock that is always released. Either way
        /// the file is recorded in the manifest and the index.
        /// </summary>
        private async Task<(bool Uploaded, CadFileInfo File)> UploadFileAsync(MigrationRun run, MigrationItem item, string role, string path)
        {
            // The checksum of the local file is computed once and used both for the comparison and
            // for the upload request.
            var checksum = PluginUpdateService.ComputeSha256(path);
            var latest = await _cadClient.GetLatestFileAsync(item.ProductId, role, item.VariantId, run.Ct);
            var uploaded = false;
            var file = latest;
            // When the server's latest file has the same checksum, no lock is taken, nothing is
            // uploaded, and the server's record is used for the manifest. Hex case is ignored in
            // the comparison.
            if (latest == null || !string.Equals(latest.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase))
            {
                var clientInfo = new JObject
                {
                    ["machineName"] = Environment.MachineName,
                    ["plugin"] = "evdatra-cad-plugin",
                    ["host"] = "SolidWorks",
                    ["operation"] = "migration-upload"
                };
                // A product-scope lock is taken for each file that needs uploading and held only
                // for this single upload.
                var lockInfo = await _cadClient.AcquireLockAsync(new CadLockRequest
                {
                    ProductId = item.ProductId,
                    VariantId = item.VariantId,
                    Scope = "product",
                    Note = "SolidWorks migration upload",
                    ClientInfo = clientInfo
                }, run.Ct);
                try
                {
                    // BaseRevision is the latest revision seen on the server, or null for the
                    // first file of this role.
                    var upload = await _cadClient.UploadStreamAsync(new CadUploadStreamRequest
                    {
                        ProductId = item.ProductId,
                        VariantId = item.VariantId,
                        Role = role,
                        BaseRevision = latest?.Revision,
                        OriginalName = Path.GetFileName(path),
                        UploadedFromMachine = Environment.MachineName,
                        LockToken = lockInfo.LockToken,
                        ChecksumSha256 = checksum,
                        Metadata = new JObject { ["sourcePath"] = item.SourcePath, ["migrationId"] = run.Result.MigrationId },
                        ClientInfo = clientInfo
                    }, path, run.Ct);
                    uploaded = upload.Uploaded;
                    // The local checksum fills in when the response carries none, so the manifest
                    // and the index always get a checksum.
                    file = new CadFileInfo
                    {
                        FileId = upload.FileId,
                        ProductId = upload.ProductId,
                        VariantId = upload.VariantId,
                        Role = upload.Role,
                        Revision = upload.Revision,
                        ChecksumSha256 = string.IsNullOrWhiteSpace(upload.ChecksumSha256) ? checksum : upload.ChecksumSha256,
                        ByteSize = upload.ByteSize,
                        StoragePath = upload.StoragePath
                    };
                }
                finally
                {
                    try
                    {
                        // Release uses CancellationToken.None, so the lock is still released after
                        // the run was cancelled. A failed release is only added to Errors and does
                        // not replace the upload's result or exception.
                        await _cadClient.ReleaseLockAsync(lockInfo.LockId, "migration upload complete", false, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        run.Result.Errors.Add("Не удалось снять lock " + lockInfo.LockId + ": " + ex.Message);
                    }
                }
            }

            // The manifest entry and the index mapping are written whether the file was uploaded
            // or was already on the server.
            UpsertManifestFile(run, file, path);
            return (uploaded, file);
        }

        private void UpsertManifestFile(MigrationRun run, CadFileInfo file, string localPath)
        {
            var name = Path.GetFileName(localPath);
            // An entry is found by file id first. Otherwise an entry with the same product, role
            // and file name is reused, so one local file keeps a single manifest entry.
            var entry = run.Manifest.Files.FirstOrDefault(f => f.FileId == file.FileId)
                        ?? run.Manifest.Files.FirstOrDefault(f => f.ProductId == file.ProductId
                            && string.Equals(f.Role, file.Role, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(f.OriginalName, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new WorkspaceManifestFile();
                run.Manifest.Files.Add(entry);
            }

            var relative = _pathPolicy.ToRelativePath(run.Settings.WorkspaceRoot, localPath);
            entry.FileId = file.FileId;
            entry.ProductId = file.ProductId;
            entry.VariantId = file.VariantId;
            entry.Role = file.Role;
            entry.Revision = file.Revision;
            entry.OriginalName = name;
            entry.ChecksumSha256 = file.ChecksumSha256;
            entry.ByteSize = file.ByteSize;
            entry.StoragePath = file.StoragePath;
            entry.LocalPath = relative;
            // The base revision and base checksum are set to the current ones and Dirty is
            // cleared, marking the local file as matching the server version just recorded.
            entry.BaseRevision = file.Revision;
            entry.BaseChecksumSha256 = file.ChecksumSha256;
            entry.DownloadedAt = DateTime.UtcNow;
            entry.Dirty = false;
            _indexStore.UpsertFileMapping(run.Settings, file, relative, localPath);
        }

        private void SaveManifest(MigrationRun run, MigrationItem root)
        {
            // The root's identity and the settings are stamped on every save, including the save
            // made on cancellation.
            run.Manifest.SchemaVersion = 2;
            run.Manifest.ProductId = root.ProductId;
            run.Manifest.VariantId = root.VariantId;
            run.Manifest.ProjectCode = run.ProjectCode;
            run.Manifest.WorkspaceRoot = run.Settings.WorkspaceRoot ?? string.Empty;
            run.Manifest.EvdatraApiBaseUrl = run.Settings.ApiBaseUrl ?? string.Empty;
            run.Manifest.SyncedAt = DateTime.UtcNow;
            _manifestStore.SaveAtomic(run.Result.ManifestPath, run.Manifest);
        }

        private string GetLocalPath(MigrationRun run, MigrationItem item, string role, string fileName)
        {
            // Each document's path is computed from a workspace of its own product, not the
            // root's.
            return _pathPolicy.GetLocalPath(run.Settings.WorkspaceRoot, BuildWorkspace(run, item), new CadFileInfo
            {
                ProductId = item.ProductId,
                VariantId = item.VariantId,
                Role = role,
                OriginalName = fileName
            });
        }

        /// <summary>
        /// One-node workspace of the document's product, named after its file.
        /// </summary>
        private static CadWorkspace BuildWorkspace(MigrationRun run, MigrationItem item)
        {
            var name = Path.GetFileNameWithoutExtension(item.SourcePath);
            return new CadWorkspace
            {
                ProductId = item.ProductId,
                VariantId = item.VariantId,
                ProjectCode = run.ProjectCode,
                Root = new CadWorkspaceRoot { ProductId = item.ProductId, VariantId = item.VariantId, ProductName = name, VariantTitle = "Default" },
                Nodes = new List<CadWorkspaceNode> { new CadWorkspaceNode { ProductId = item.ProductId, VariantId = item.VariantId, ProductName = name } }
            };
        }

        /// <summary>
        /// Reports each item, then runs the step; a failure other than cancellation goes to onError.
        /// </summary>
        private static async Task ForEachAsync(MigrationRun run, string phase, List<MigrationItem> items, Func<MigrationItem, Task> step, Action<MigrationItem, Exception> onError)
        {
            for (var index = 0; index < items.Count; index++)
            {
                // Cancellation is checked before each item, so a phase stops between files and not
                // in the middle of one.
                run.Ct.ThrowIfCancellationRequested();
                run.Report(phase, index + 1, items.Count, Path.GetFileName(items[index].SourcePath));
                try
                {
                    // The exception filter lets any exception thrown after cancellation was
                    // requested leave the loop. It is then not recorded as an item error, so the
                    // cancellation reaches the caller.
                    await step(items[index]);
                }
                catch (Exception ex) when (!run.Ct.IsCancellationRequested)
                {
                    onError(items[index], ex);
                }
            }
        }

        /// <summary>
        /// SolidWorks writes a BMP into the temp folder; it is converted to the PNG the catalog
        /// reads.
        /// </summary>
        private static void RenderPreview(ModelDoc2 model, string previewPath)
        {
            var bmpPath = Path.Combine(Path.GetTempPath(), "evdatra-preview-" + Guid.NewGuid().ToString("N") + ".bmp");
            try
            {
                // A false return and a missing file both count as failure.
                if (!model.SaveBMP(bmpPath, PreviewSize, PreviewSize) || !File.Exists(bmpPath))
                {
                    throw new InvalidOperationException("SolidWorks не создал preview.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(previewPath));
                // Image.FromFile keeps the BMP open until the image is disposed, so the using
                // block ends before the finally block deletes the file.
                using (var image = Image.FromFile(bmpPath))
                {
                    image.Save(previewPath, ImageFormat.Png);
                }
            }
            finally
            {
                if (File.Exists(bmpPath)) File.Delete(bmpPath);
            }
        }

        /// <summary>
        /// An already open document is used as it is; one opened here is closed after the import.
        /// </summary>
        private static ModelDoc2 OpenDocument(MigrationRun run, string path)
        {
            // No path or no file gives null, and Scan then records an error for the component.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            // An open document found by name is returned without being tracked, so it is not
            // closed afterwards.
            if (run.App.GetOpenDocumentByName(path) is ModelDoc2 open)
            {
                return open;
            }

            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The type comes from the extension: .sldasm opens as an assembly, .slddrw as a
            // drawing, and anything else as a part.
            var type = extension == ".sldasm" ? swDocumentTypes_e.swDocASSEMBLY : extension == ".slddrw" ? swDocumentTypes_e.swDocDRAWING : swDocumentTypes_e.swDocPART;
            int errors = 0, warnings = 0;
            // The error and warning codes are not inspected; only a null result counts as failure.
            var doc = run.App.OpenDoc6(path, (int)type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref errors, ref warnings) as ModelDoc2;
            if (doc != null) run.Opened.Add(doc);
            return doc;
        }

        private static void Fail(MigrationRun run, MigrationItem item, string step, Exception ex)
        {
            // Preview and BOM failures pass null, so they add an error without removing the
            // document from the later phases.
            if (item != null) item.Failed = true;
            var message = step + ": " + (item != null ? Path.GetFileName(item.SourcePath) + ": " : string.Empty) + ex.Message;
            run.Result.Errors.Add(message);
            AddinLogger.Log("Migration " + message + " " + ex);
        }

        private static string ResolveDocumentType(ModelDoc2 model)
        {
            return (swDocumentTypes_e)model.GetType() switch
            {
                swDocumentTypes_e.swDocASSEMBLY => "assembly",
                swDocumentTypes_e.swDocPART => "part",
                swDocumentTypes_e.swDocDRAWING => "drawing",
                _ => "other"
            };
        }

        private static string NullIfBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static string FirstNonEmpty(string first, string second)
        {
            // Whitespace counts as empty, and a null second value becomes an empty string.
            return string.IsNullOrWhiteSpace(first) ? second ?? string.Empty : first;
        }

        /// <summary>
        /// State of a single import, created per call and passed to every phase.
        /// </summary>
        private sealed class MigrationRun
        {
            public SldWorks App { get; set; }
            public PluginSettings Settings { get; set; }
            public string ProjectCode { get; set; }
            public IProgress<SolidWorksMigrationProgress> Progress { get; set; }
            public CancellationToken Ct { get; set; }
            public SolidWorksMigrationResult Result { get; set; }
            public WorkspaceManifest Manifest { get; set; }
            public string StageRoot { get; set; }
            public List<MigrationItem> Items { get; } = new List<MigrationItem>();
            public List<ModelDoc2> Opened { get; } = new List<ModelDoc2>();

            public void Report(string phase, int current, int total, string message)
            {
                // Progress is optional; a null reporter means nothing is reported.
                Progress?.Report(SolidWorksMigrationProgress.Create(phase, current, total, message));
            }
        }

        /// <summary>
        /// One scanned document. A ProductId of 0 means not registered, and Failed removes the item
        /// from copying, previews and BOMs.
        /// </summary>
        private sealed class MigrationItem
        {
            public string SourcePath { get; set; }
            public ModelDoc2 Model { get; set; }
            public MigrationItem Parent { get; set; }
            public bool IsAssembly { get; set; }
            public bool ChildrenScanned { get; set; }
            public List<MigrationComponent> Components { get; } = new List<MigrationComponent>();
            public int ProductId { get; set; }
            public int? VariantId { get; set; }
            public string Code { get; set; } = string.Empty;
            public string Configuration { get; set; } = string.Empty;
            public string TargetPath { get; set; }
            /// <summary>
            /// Set once the workspace file matches this document, whether it was copied, skipped as
            /// equal or already in place.
            /// </summary>
            public bool HasCopy { get; set; }
            public bool Failed { get; set; }
        }

        /// <summary>
        /// One component occurrence in an assembly. Item is null when the component was skipped or
        /// could not be opened, and several entries may share the same Item.
        /// </summary>
        private sealed class MigrationComponent
        {
            public Component2 Component { get; set; }
            public string Path { get; set; }
            public bool Suppressed { get; set; }
            public MigrationItem Item { get; set; }
        }
    }
}
