// Stand-in for SolidWorks: assembly components (Component2) and Pack and Go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn;

// One entry of an assembly file seen at some level of the tree. Name2 is "Leg-1" at the top and
// "Frame-1/Leg-1" below; the number counts same-named files in the owning assembly unless the file names it.
public sealed class StandInComponent : Component2
{
    private readonly SolidWorksApplication _app;
    private readonly StandInComponent _parent;
    private readonly string _name;
    private List<StandInComponent> _children;

    private StandInComponent(SolidWorksApplication app, ComponentEntry entry, StandInComponent parent, string name)
    {
        _app = app;
        Entry = entry;
        _parent = parent;
        _name = name;
    }

    public ComponentEntry Entry { get; }
    public string Name2 => _parent == null ? _name : _parent.Name2 + "/" + _name;
    public string ReferencedConfiguration => string.IsNullOrEmpty(Entry.Configuration) ? "Default" : Entry.Configuration;

    public string GetPathName() => Entry.CurrentPath;

    /// <summary>
    /// This stub reports only two suppression states, suppressed or fully resolved. SolidWorks can
    /// also report lightweight and resolved states.
    /// </summary>
    public int GetSuppression() => (int)(IsSuppressed() ? swComponentSuppressionState_e.swComponentSuppressed : swComponentSuppressionState_e.swComponentFullyResolved);

    public bool IsSuppressed() => Entry.Suppressed || (_parent?.IsSuppressed() ?? false);

    public bool IsHidden(bool ConsiderSuppressed) => Entry.Hidden || (_parent?.IsHidden(false) ?? false) || (ConsiderSuppressed && IsSuppressed());

    // The referenced document, loaded invisibly when needed; null when suppressed or missing.
    public object GetModelDoc2() => IsSuppressed() ? null : Entry.Document ?? _app.LoadDocument(Entry.Path);

    public object GetChildren() => Children().ToArray<object>();

    internal IEnumerable<StandInComponent> Descendants() => Children().SelectMany(c => new[] { c }.Concat(c.Descendants()));

    private List<StandInComponent> Children()
    {
        return _children = _children ?? (GetModelDoc2() is StandInAssembly model ? Wrap(_app, model.Data.Components, this) : new List<StandInComponent>());
    }

    internal static List<StandInComponent> Wrap(SolidWorksApplication app, List<ComponentEntry> entries, StandInComponent parent)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<StandInComponent>();
        foreach (ComponentEntry entry in entries.ToArray())
        {
            string stem = string.IsNullOrEmpty(entry.CurrentPath) ? entry.Document?.Title ?? "?" : Path.GetFileNameWithoutExtension(entry.CurrentPath);
            counts[stem] = counts.TryGetValue(stem, out int n) ? n + 1 : 1;
            result.Add(new StandInComponent(app, entry, parent, string.IsNullOrEmpty(entry.Name) ? stem + "-" + counts[stem] : entry.Name));
        }

        return result;
    }
}

// Pack and Go over the saved files: the document, what it references (suppressed ones only with
// IncludeSuppressed) and, with IncludeDrawings, drawings in those folders that show one of them or
// share its name. Copies keep the folders below the common folder unless flattened; references in
// copied assemblies and drawings point at the copies.
internal sealed class StandInPackAndGo : PackAndGo
{
    private readonly StandInDocument _doc;
    private string _folder;

    public StandInPackAndGo(StandInDocument doc)
    {
        _doc = doc;
    }

    public bool IncludeDrawings { get; set; }
    /// <summary>
    /// Save and Collect never read IncludeToolboxComponents or IncludeSimulationResults, so in this
    /// stub these settings are only stored. In SolidWorks they decide whether toolbox parts and
    /// simulation results go into the package.
    /// </summary>
    public bool IncludeToolboxComponents { get; set; }
    public bool IncludeSuppressed { get; set; }
    public bool IncludeSimulationResults { get; set; }
    public bool FlattenToSingleFolder { get; set; }
    public int FolderStructureOption { get; set; }

    // The folder must exist.
    public bool SetSaveToName2(bool SaveToOneFolder, string FolderName)
    {
        _folder = Directory.Exists(FolderName ?? string.Empty) ? Path.GetFullPath(FolderName) : null;
        return _folder != null;
    }

    public int GetDocumentNamesCount() => Collect().Count;

    internal int[] Save()
    {
        List<string> docs = Collect();
        if (docs.Count == 0)
        {
            return new int[0];
        }

        string common = docs.Select(Path.GetDirectoryName).Aggregate((a, b) => CommonFolder(a, b));
        Dictionary<string, string> map = docs.ToDictionary(d => d, d => _folder == null ? null
            : Path.Combine(_folder, FlattenToSingleFolder ? Path.GetFileName(d) : d.Substring(common.Length).TrimStart('/', '\\')), StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return docs.Select(d =>
        {
            string target = map[d];
            try
            {
                if (target == null || !File.Exists(d) || !used.Add(target))
                {
                    return (int)swPackAndGoSaveStatus_e.swPackAndGo_SaveFailed;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                DocumentFile data = SolidWorksApplication.TypeOf(d) == swDocumentTypes_e.swDocPART ? null : DocumentFile.Read(d);
                data?.Components.ForEach(c => c.Path = map.TryGetValue(c.Path, out string copy) ? copy : c.Path);
                if (data == null)
                {
                    File.Copy(d, target, true);
                }
                else
                {
                    data.Write(target);
                }

                return (int)swPackAndGoSaveStatus_e.swPackAndGo_SaveSuccess;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SolidWorks stand-in: Pack and Go failed for " + d + ": " + ex.Message);
                return (int)swPackAndGoSaveStatus_e.swPackAndGo_SaveFailed;
            }
        }).ToArray();
    }

    private List<string> Collect()
    {
        var list = new List<string>();
        var pending = new Stack<string>(new[] { _doc.PathName });
        while (pending.Count > 0)
        {
            string path = pending.Pop();
            if (path.Length == 0 || list.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            list.Add(path);
            foreach (ComponentEntry c in SolidWorksApplication.ReadOrEmpty(path).Components.Where(c => IncludeSuppressed || !c.Suppressed).Reverse())
            {
                pending.Push(c.Path);
            }
        }

        foreach (string model in IncludeDrawings ? list.ToArray() : new string[0])
        {
            string folder = Path.GetDirectoryName(model);
            list.AddRange(Directory.Exists(folder) ? Directory.GetFiles(folder).Where(f => SolidWorksApplication.TypeOf(f) == swDocumentTypes_e.swDocDRAWING
                && !list.Contains(f, StringComparer.OrdinalIgnoreCase)
                && (string.Equals(Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(model), StringComparison.OrdinalIgnoreCase)
                    || SolidWorksApplication.ReadOrEmpty(f).Components.Any(c => string.Equals(c.Path, model, StringComparison.OrdinalIgnoreCase)))) : new string[0]);
        }

        return list;
    }

    private static string CommonFolder(string a, string b)
    {
        while (a.Length > 0 && !(b + "/").StartsWith(a.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
        {
            a = Path.GetDirectoryName(a) ?? string.Empty;
        }

        return a;
    }
}
