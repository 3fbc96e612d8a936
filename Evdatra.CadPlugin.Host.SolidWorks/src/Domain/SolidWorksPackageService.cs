/*
 * Builds a Pack and Go copy of a SolidWorks assembly into its own folder. CreatePackage first
 * picks the source: the first selected component whose file is a .sldasm, or otherwise the active
 * document if it is an assembly. It then requires that source to be saved on disk and resolves the
 * output folder. Next it configures Pack and Go from the options and saves, turning the
 * per-document status codes into readable error strings. Finally it writes a 00_README.txt summary
 * into the folder. The open service is used only to load a selected subassembly whose model is not
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    public sealed class SolidWorksPackageService
    {
        private readonly SolidWorksOpenService _openService;

        public SolidWorksPackageService(SolidWorksOpenService openService)
        {
            _openService = openService ?? throw new ArgumentNullException(nameof(openService));
        }

        public SolidWorksPackageResult CreatePackage(
            SldWorks app,
            PluginSettings settings,
            ModelDoc2 activeModel,
            SolidWorksPackageOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (activeModel == null) throw new InvalidOperationException("Нет активного документа SolidWorks.");
            // With null options, the defaults apply: drawings and Toolbox parts are included,
            // suppressed components are excluded, and the folder structure is kept.
            options = options ?? new SolidWorksPackageOptions();

            var source = ResolveSourceAssembly(app, activeModel);
            // An unsaved document has an empty path, so this check stops Pack and Go from running
            // without a real source file.
            var sourcePath = source.Model.GetPathName() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new InvalidOperationException("Сначала сохраните выбранную сборку в файл.");

            // The folder is created before SetSaveToName2 is given it.
            var outputRoot = PrepareOutputRoot(settings, options.OutputRoot, sourcePath);
            Directory.CreateDirectory(outputRoot);

            var packAndGo = source.Model.Extension.GetPackAndGo();
            packAndGo.IncludeDrawings = options.IncludeDrawings;
            packAndGo.IncludeToolboxComponents = options.IncludeToolboxComponents;
            packAndGo.IncludeSuppressed = options.IncludeSuppressed;
            // Simulation results are always left out, whatever the options say.
            packAndGo.IncludeSimulationResults = false;
            packAndGo.FlattenToSingleFolder = options.FlattenToSingleFolder;
            // This is set from the same flag as FlattenToSingleFolder, so the two settings always
            // agree.
            packAndGo.FolderStructureOption = options.FlattenToSingleFolder ? 0 : 1;
            // If SolidWorks rejects the folder, nothing is saved. The folder created above is left
            // in place, empty.
            if (!packAndGo.SetSaveToName2(true, outputRoot))
                throw new InvalidOperationException("SolidWorks не принял папку назначения Pack and Go: " + outputRoot);

            // The count is read before saving. It is reported in the result and the README even
            // when some documents fail to save.
            var count = packAndGo.GetDocumentNamesCount();
            // If SavePackAndGo returns something other than an array, this yields an empty list,
            // and BuildSaveErrors then reports no errors.
            var statuses = ToIntList(source.Model.Extension.SavePackAndGo(packAndGo));
            var errors = BuildSaveErrors(statuses);

            // The README is written after the save so it can list the failures.
            WriteReadme(outputRoot, sourcePath, options, count, errors);

            return new SolidWorksPackageResult
            {
                SourceAssemblyPath = sourcePath,
                OutputRoot = outputRoot,
                DocumentCount = count,
                SaveStatuses = statuses,
                Errors = errors,
                SourceDescription = source.Description
            };
        }

        public string GetDefaultOutputRoot(PluginSettings settings, ModelDoc2 activeModel)
        {
            // A null or unsaved active model gives an empty path, which PrepareOutputRoot turns
            // into the folder suffix "assembly".
            var activePath = activeModel?.GetPathName() ?? string.Empty;
            return PrepareOutputRoot(settings, string.Empty, activePath);
        }

        private SolidWorksPackageSource ResolveSourceAssembly(SldWorks app, ModelDoc2 activeModel)
        {
            // A selection takes precedence over the active document. So a subassembly selected
            // inside a top-level assembly is the one that gets packaged.
            var selected = TryGetSelectedAssembly(app, activeModel);
            if (selected != null) return selected;

            // GetType here is the SolidWorks document member returning a type code, which is
            // compared with the document-type enum.
            if (activeModel.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                return new SolidWorksPackageSource { Model = activeModel, Description = "активная сборка" };

            throw new InvalidOperationException("Откройте сборку или выделите подсборку в дереве/графике SolidWorks.");
        }

        private SolidWorksPackageSource TryGetSelectedAssembly(SldWorks app, ModelDoc2 activeModel)
        {
            try
            {
                var selection = activeModel.SelectionManager as SelectionMgr;
                // A mark of -1 counts selections regardless of mark. A missing selection manager
                // gives 0, and the loop is skipped.
                var count = selection?.GetSelectedObjectCount2(-1) ?? 0;
                // SolidWorks selection indexes start at 1.
                for (var index = 1; index <= count; index++)
                {
                    // Selections that are not components yield no Component2 and are skipped.
                    if (!(selection.GetSelectedObjectsComponent3(index, -1) is Component2 component))
                        continue;

                    var path = component.GetPathName() ?? string.Empty;
                    // Selected parts and drawings are skipped; the first selected assembly wins.
                    if (!path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // When the component has no model in memory, the file is opened from disk.
                    // OpenDocument also activates it, which changes the active SolidWorks
                    // document.
                    var model = component.GetModelDoc2() as ModelDoc2
                        ?? _openService.OpenDocument(app, path);
                    if (model == null)
                        throw new InvalidOperationException("Не удалось открыть выделенную подсборку: " + path);

                    return new SolidWorksPackageSource { Model = model, Description = "выделенная подсборка" };
                }
            }
            catch (Exception ex)
            {
                AddinLogger.Log("Resolve selected assembly failed: " + ex);
                // The exception is logged and rethrown, so CreatePackage still fails with the
                // original error.
                throw;
            }

            // Null tells ResolveSourceAssembly to fall back to the active document.
            return null;
        }

        /// <summary>
        /// An explicit root wins and is made absolute. Otherwise the result is
        /// &lt;workspace&gt;\packages\yyyyMMdd_HHmmss__&lt;name&gt;, e.g. Frame.SLDASM gives
        /// ...\packages\yyyyMMdd_HHmmss__Frame. With no workspace set, it falls back to &lt;user
        /// profile&gt;\EVDATRA. Local time at one-second resolution means two packages of the same
        /// assembly within a second share a folder.
        /// </summary>
        private static string PrepareOutputRoot(PluginSettings settings, string requestedRoot, string sourcePath)
        {
            // The explicit root is resolved against the process's current directory. It gets no
            // timestamp or name suffix.
            if (!string.IsNullOrWhiteSpace(requestedRoot))
                return Path.GetFullPath(requestedRoot.Trim());

            var workspace = string.IsNullOrWhiteSpace(settings?.WorkspaceRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "EVDATRA")
                : settings.WorkspaceRoot.Trim();
            var packageRoot = Path.Combine(workspace, "packages");
            var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
            // An empty source path gives an empty name, so the suffix becomes "assembly".
            if (string.IsNullOrWhiteSpace(sourceName))
                sourceName = "assembly";

            return Path.Combine(packageRoot,
                DateTime.Now.ToString("yyyyMMdd_HHmmss") + "__" + SafeSegment(sourceName, "assembly"));
        }

        private static List<int> ToIntList(object statuses)
        {
            if (statuses is Array array)
                return array.Cast<object>().Select(Convert.ToInt32).ToList();
            return new List<int>();
        }

        private static List<string> BuildSaveErrors(IReadOnlyList<int> statuses)
        {
            var errors = new List<string>();
            for (var index = 0; index < statuses.Count; index++)
            {
                // Numbering is 1-based in the order of the status array. For example, statuses
                // [success, failure, success] produce one entry, "Файл #2: …".
                if (statuses[index] == (int)swPackAndGoSaveStatus_e.swPackAndGo_SaveSuccess)
                    continue;
                errors.Add("Файл #" + (index + 1) + ": " + FormatSaveStatus(statuses[index]));
            }
            return errors;
        }

        private static string FormatSaveStatus(int status)
        {
            // Codes missing from the enum are still reported with their number.
            return Enum.IsDefined(typeof(swPackAndGoSaveStatus_e), status)
                ? ((swPackAndGoSaveStatus_e)status).ToString()
                : "unknown status " + status;
        }

        private static void WriteReadme(
            string outputRoot,
            string sourcePath,
            SolidWorksPackageOptions options,
            int documentCount,
            IReadOnlyCollection<string> errors)
        {
            var sb = new StringBuilder();
            sb.AppendLine("EVDATRA CAD package");
            sb.AppendLine("================");
            sb.AppendLine();
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Source assembly: " + sourcePath);
            sb.AppendLine("Documents found by Pack and Go: " + documentCount);
            sb.AppendLine();
            sb.AppendLine("Options:");
            sb.AppendLine("- Include drawings: " + options.IncludeDrawings);
            sb.AppendLine("- Include Toolbox/library components: " + options.IncludeToolboxComponents);
            sb.AppendLine("- Include suppressed components: " + options.IncludeSuppressed);
            sb.AppendLine("- Flatten to single folder: " + options.FlattenToSingleFolder);
            sb.AppendLine();
            sb.AppendLine("Open the copied SLDASM file from this package folder. Do not open files from the original workspace when checking the package.");
            if (errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Pack and Go warnings/errors:");
                foreach (var error in errors)
                    sb.AppendLine("- " + error);
            }

            // The file name is fixed, so a second package written into the same folder overwrites
            // the README. Encoding.UTF8 keeps the Cyrillic error text readable.
            File.WriteAllText(Path.Combine(outputRoot, "00_README.txt"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Each invalid file-name character becomes "_" after trimming. For example, "Frame:1"
        /// becomes "Frame_1", and a blank value becomes the fallback.
        /// </summary>
        private static string SafeSegment(string value, string fallback)
        {
            var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            foreach (var ch in Path.GetInvalidFileNameChars())
                text = text.Replace(ch, '_');
            return text;
        }

        /// <summary>
        /// Pairs the chosen model with a Russian label that ends up in
        /// SolidWorksPackageResult.SourceDescription.
        /// </summary>
        private sealed class SolidWorksPackageSource
        {
            public ModelDoc2 Model { get; set; }
            public string Description { get; set; } = string.Empty;
        }
    }

    public sealed class SolidWorksPackageOptions
    {
        public bool IncludeDrawings { get; set; } = true;
        public bool IncludeToolboxComponents { get; set; } = true;
        public bool IncludeSuppressed { get; set; }
        public bool FlattenToSingleFolder { get; set; }
        public bool OpenFolderAfterCreate { get; set; } = true;
        public string OutputRoot { get; set; } = string.Empty;
    }

    public sealed class SolidWorksPackageResult
    {
        public string SourceAssemblyPath { get; set; } = string.Empty;
        public string OutputRoot { get; set; } = string.Empty;
        public int DocumentCount { get; set; }
        /// <summary>
        /// Entries line up by index with Pack and Go's document order, which is also what the "#n"
        /// numbers in Errors count.
        /// </summary>
        public List<int> SaveStatuses { get; set; } = new List<int>();
        public List<string> Errors { get; set; } = new List<string>();
        public string SourceDescription { get; set; } = string.Empty;
    }
}
