// Stand-in for SolidWorks: the application (SldWorks): documents, application events, add-in loading
// and the few hooks the stand-in host and the tests use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.StandIn;

// Documents are stand-in text files (DocumentFile). Opening a document loads what it references
// invisibly, as SolidWorks does; closing unloads invisible documents no visible one references.
// Events run on the calling thread; a failing add-in handler is written to stderr and ignored.
public sealed class SolidWorksApplication : SldWorks
{
    public const int Cookie = 1;
    private readonly object _sync = new object();
    private readonly List<StandInDocument> _documents = new List<StandInDocument>();
    private readonly Dictionary<swDocumentTypes_e, int> _untitled = new Dictionary<swDocumentTypes_e, int>();
    private StandInDocument _active;

    public SolidWorksApplication()
    {
        Commands.Changed = NotifyChanged;
        ProgressBar.Changed = NotifyChanged;
    }

    public event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;
    public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
    public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
    public event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
    public event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
    public event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;

    // Raised on any thread when documents, commands, panes or progress change.
    public event EventHandler StateChanged;

    // Where Save3 puts an untitled document (Title + extension).
    public string DefaultSaveFolder { get; set; } = Environment.CurrentDirectory;
    public StandInCommandManager Commands { get; } = new StandInCommandManager();
    public StandInProgressBar ProgressBar { get; } = new StandInProgressBar();
    public List<StandInTaskpaneView> TaskPanes { get; } = new List<StandInTaskpaneView>();
    public object AddinCallbacks { get; private set; }
    public ISwAddin Addin { get; private set; }
    public object ActiveDoc => _active;

    // Every loaded document, visible or not, in load order.
    public StandInDocument[] Documents
    {
        get
        {
            lock (_sync)
            {
                return _documents.ToArray();
            }
        }
    }

    // Loads the add-in assembly, creates its public ISwAddin class and connects it.
    public ISwAddin LoadAddin(string dllPath)
    {
        Type type = Assembly.LoadFrom(Path.GetFullPath(dllPath)).GetExportedTypes()
            .First(t => t.IsClass && !t.IsAbstract && typeof(ISwAddin).IsAssignableFrom(t));
        var addin = (ISwAddin)Activator.CreateInstance(type);
        return ConnectAddin(addin) ? addin : throw new InvalidOperationException("ConnectToSW returned false: " + type.FullName);
    }

    public bool ConnectAddin(ISwAddin addin)
    {
        Addin = addin;
        return addin.ConnectToSW(this, Cookie);
    }

    public void DisconnectAddin()
    {
        Addin?.DisconnectFromSW();
        Addin = null;
    }

    public void RaiseIdle() => Raise("OnIdleNotify");

    // Calls a callback method by name on the add-in's callback object, as a command button does; exceptions pass through.
    public int InvokeCommand(string callbackName)
    {
        MethodInfo method = AddinCallbacks?.GetType().GetMethod(callbackName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        try
        {
            object result = method != null ? method.Invoke(AddinCallbacks, null) : throw new MissingMethodException(callbackName);
            return result is int i ? i : result is bool b && b ? 1 : 0;
        }
        catch (TargetInvocationException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    // The item's enable method answers 1 or 3 when enabled, as in SolidWorks.
    public bool IsCommandEnabled(StandInCommandItem item) => string.IsNullOrEmpty(item.EnableMethod) || (InvokeCommand(item.EnableMethod) & 1) != 0;

    // Selects the component with this Name2 ("Frame-1" or "Frame-1/Leg-2") in the active assembly.
    public bool SelectComponent(string name2)
    {
        var assembly = _active as StandInAssembly;
        object component = (assembly?.GetComponents(false) as object[])?.Cast<StandInComponent>()
            .FirstOrDefault(c => string.Equals(c.Name2, name2, StringComparison.OrdinalIgnoreCase));
        if (component != null)
        {
            assembly.Selection.Clear();
            assembly.Selection.Add(component);
            NotifyChanged();
        }

        return component != null;
    }

    /// <summary>
    /// Options is ignored (read-only, silent and similar flags have no effect here), and Warnings
    /// is always 0, unlike SolidWorks, which applies the flags and can report warnings.
    /// </summary>
    public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
    {
        string path = string.IsNullOrWhiteSpace(FileName) ? string.Empty : Path.GetFullPath(FileName);
        Warnings = 0;
        Errors = TypeOf(path) == swDocumentTypes_e.swDocNONE || (Type != 0 && Type != (int)TypeOf(path)) ? (int)swFileLoadError_e.swInvalidFileTypeError
            : !File.Exists(path) ? (int)swFileLoadError_e.swFileNotFoundError : 0;
        if (Errors != 0)
        {
            return null;
        }

        bool wasVisible = FindByPath(path)?.Visible == true;
        StandInDocument doc = LoadDocument(path);
        doc.Data.ActiveConfiguration = doc.FindConfiguration(Configuration)?.Name ?? doc.Data.ActiveConfiguration;
        doc.Visible = true;
        SetActive(doc);
        if (!wasVisible)
        {
            Raise("FileOpenPostNotify", path);
        }

        return doc;
    }

    // The loaded document with this path, or the file loaded invisibly (as for a component).
    public StandInDocument LoadDocument(string path)
    {
        path = Path.GetFullPath(path);
        StandInDocument doc;
        lock (_sync)
        {
            doc = FindByPath(path);
            if (doc != null || !File.Exists(path) || TypeOf(path) == swDocumentTypes_e.swDocNONE)
            {
                return doc;
            }

            doc = Create(TypeOf(path), path, Path.GetFileName(path), ReadOrEmpty(path));
            _documents.Add(doc);
        }

        foreach (ComponentEntry c in doc.Data.Components.Where(c => !c.Suppressed).ToArray())
        {
            LoadDocument(c.Path);
        }

        NotifyChanged();
        return doc;
    }

    public object GetOpenDocumentByName(string DocumentName) => Find(DocumentName);

    /// <summary>
    /// Silent is ignored here, and in ActivateDoc3 so are UseUserPreferences and Option, all of
    /// which SolidWorks uses.
    /// </summary>
    public object ActivateDoc2(string Name, bool Silent, ref int Errors) => Activate(Name, ref Errors);

    public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors) => Activate(Name, ref Errors);

    public ModelDoc2 IGetFirstDocument2() => Documents.FirstOrDefault();

    /// <summary>
    /// Creates an empty document with no template, whereas SolidWorks starts a new part or assembly
    /// from the default template.
    /// </summary>
    public object NewPart() => CreateNew(swDocumentTypes_e.swDocPART, "Part");

    public object NewAssembly() => CreateNew(swDocumentTypes_e.swDocASSEMBLY, "Assem");

    public void CloseDoc(string Name)
    {
        StandInDocument doc = Find(Name);
        if (doc != null)
        {
            Close(doc);
        }
    }

    // Points the referencing document's components whose path is ReferencedDocument (full paths,
    // case ignored) at NewReference: in its file and, when it is loaded, in memory.
    public bool ReplaceReferencedDocument(string ReferencingDocument, string ReferencedDocument, string NewReference)
    {
        string path = Path.GetFullPath(ReferencingDocument);
        string oldRef = Path.GetFullPath(ReferencedDocument);
        string newRef = Path.GetFullPath(NewReference);
        DocumentFile data = File.Exists(path) ? ReadOrEmpty(path) : null;
        bool changed = data != null && Replace(data.Components, oldRef, newRef);
        if (changed)
        {
            data.Write(path);
        }

        StandInDocument open = FindByPath(path);
        if (open != null && Replace(open.Data.Components, oldRef, newRef))
        {
            (open as StandInAssembly)?.ResetComponents();
            LoadDocument(newRef);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Searchflag and AddReadOnlyInfo are ignored, so no search rules are applied and no read-only
    /// status is added, as SolidWorks would do for those flags.
    /// </summary>
    public object GetDocumentDependencies2(string Document, bool Traverseflag, bool Searchflag, bool AddReadOnlyInfo)
    {
        var result = new List<string>();
        var pending = new Queue<string>(new[] { Path.GetFullPath(Document) });
        while (pending.Count > 0)
        {
            string current = pending.Dequeue();
            foreach (string reference in (FindByPath(current)?.Data ?? ReadOrEmpty(current)).Components.Select(c => c.CurrentPath).ToArray())
            {
                if (!string.IsNullOrEmpty(reference) && !result.Contains(reference, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(Path.GetFileName(reference));
                    result.Add(reference);
                    if (Traverseflag)
                    {
                        pending.Enqueue(reference);
                    }
                }
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// ModuleHandle and Cookie are ignored, and the call always returns true.
    /// </summary>
    public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
    {
        this.AddinCallbacks = AddinCallbacks;
        return true;
    }

    /// <summary>
    /// Cookie is ignored, so every caller gets the same command manager.
    /// </summary>
    public CommandManager GetCommandManager(int Cookie) => Commands;

    /// <summary>
    /// Bitmap is ignored, so the pane has no icon, unlike in SolidWorks.
    /// </summary>
    public TaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip)
    {
        var view = new StandInTaskpaneView(this, ToolTip);
        lock (_sync)
        {
            TaskPanes.Add(view);
        }

        NotifyChanged();
        return view;
    }

    /// <summary>
    /// Does nothing here, whereas SolidWorks shows or hides its status bar.
    /// </summary>
    public void DisplayStatusBar(bool OnOff)
    {
    }

    /// <summary>
    /// Always returns true and the same progress bar object, with no check that one is free.
    /// </summary>
    public bool GetUserProgressBar(out UserProgressBar PProgressBar)
    {
        PProgressBar = ProgressBar;
        return true;
    }

    public static swDocumentTypes_e TypeOf(string path)
    {
        string ext = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        return ext == ".sldprt" ? swDocumentTypes_e.swDocPART : ext == ".sldasm" ? swDocumentTypes_e.swDocASSEMBLY
            : ext == ".slddrw" ? swDocumentTypes_e.swDocDRAWING : swDocumentTypes_e.swDocNONE;
    }

    internal static string ExtensionOf(swDocumentTypes_e type) => new[] { "", ".SLDPRT", ".SLDASM", ".SLDDRW" }[(int)type];

    internal static DocumentFile ReadOrEmpty(string path)
    {
        try
        {
            return File.Exists(path) ? DocumentFile.Read(path) : new DocumentFile();
        }
        catch (Exception)
        {
            return new DocumentFile();
        }
    }

    internal StandInDocument NextDocument(StandInDocument doc)
    {
        StandInDocument[] all = Documents;
        return all.SkipWhile(d => d != doc).Skip(1).FirstOrDefault();
    }

    internal void NotifyChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    internal void RemovePane(StandInTaskpaneView view)
    {
        lock (_sync)
        {
            TaskPanes.Remove(view);
        }

        NotifyChanged();
    }

    private int Raise(string name, params object[] args) => EventRaiser.Raise(this, name, args);

    private StandInDocument CreateNew(swDocumentTypes_e type, string prefix)
    {
        StandInDocument doc;
        lock (_sync)
        {
            _untitled[type] = _untitled.TryGetValue(type, out int n) ? n + 1 : 1;
            doc = Create(type, string.Empty, prefix + _untitled[type], new DocumentFile());
            doc.Visible = true;
            _documents.Add(doc);
        }

        SetActive(doc);
        Raise("FileNewNotify2", doc, (int)type, string.Empty);
        return doc;
    }

    private StandInDocument Create(swDocumentTypes_e type, string path, string title, DocumentFile data)
    {
        return type == swDocumentTypes_e.swDocASSEMBLY ? new StandInAssembly(this, path, title, data)
            : type == swDocumentTypes_e.swDocDRAWING ? new StandInDrawing(this, path, title, data)
            : (StandInDocument)new StandInPart(this, path, title, data);
    }

    private object Activate(string name, ref int errors)
    {
        StandInDocument doc = Find(name);
        errors = doc == null ? 1 : 0;
        if (doc != null)
        {
            doc.Visible = true;
            SetActive(doc);
        }

        return doc;
    }

    private void SetActive(StandInDocument doc)
    {
        StandInDocument previous = _active;
        _active = doc;
        if (previous != doc)
        {
            Raise("ActiveDocChangeNotify");
            Raise("ActiveModelDocChangeNotify");
        }

        NotifyChanged();
    }

    // Hides the document, then unloads every invisible document no visible one references.
    private void Close(StandInDocument doc)
    {
        StandInDocument[] removed;
        lock (_sync)
        {
            doc.Visible = false;
            var keep = new HashSet<StandInDocument>();
            var pending = new Stack<StandInDocument>(_documents.Where(d => d.Visible));
            while (pending.Count > 0)
            {
                StandInDocument current = pending.Pop();
                foreach (ComponentEntry c in keep.Add(current) ? current.Data.Components.Where(c => !c.Suppressed) : new ComponentEntry[0])
                {
                    StandInDocument child = c.Document ?? FindByPath(c.Path);
                    if (child != null)
                    {
                        pending.Push(child);
                    }
                }
            }

            removed = _documents.Where(d => !keep.Contains(d)).ToArray();
            _documents.RemoveAll(d => !keep.Contains(d));
        }

        foreach (StandInDocument gone in removed)
        {
            Raise("FileCloseNotify", gone.PathName.Length > 0 ? gone.PathName : gone.Title, 0);
        }

        SetActive(_active == doc ? Documents.LastOrDefault(d => d.Visible) : _active);
    }

    private StandInDocument Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name))
        {
            return string.IsNullOrWhiteSpace(name) ? null : FindByPath(Path.GetFullPath(name));
        }

        StandInDocument[] all = Documents;
        return all.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(d => string.Equals(Path.GetFileNameWithoutExtension(d.Title), name, StringComparison.OrdinalIgnoreCase));
    }

    private StandInDocument FindByPath(string path)
    {
        return Documents.FirstOrDefault(d => d.PathName.Length > 0 && string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Replace(List<ComponentEntry> entries, string oldRef, string newRef)
    {
        ComponentEntry[] hits = entries.Where(c => string.Equals(c.CurrentPath, oldRef, StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (ComponentEntry hit in hits)
        {
            hit.Path = newRef;
            hit.Document = null;
        }

        return hits.Length > 0;
    }
}

// Raises a field-like event by name; returns the last nonzero handler result.
internal static class EventRaiser
{
    public static int Raise(object source, string name, params object[] args)
    {
        FieldInfo field = null;
        for (Type type = source.GetType(); type != null && field == null; type = type.BaseType)
        {
            field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        int result = 0;
        foreach (Delegate handler in (field?.GetValue(source) as Delegate)?.GetInvocationList() ?? new Delegate[0])
        {
            try
            {
                result = handler.DynamicInvoke(args) is int r && r != 0 ? r : result;
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("SolidWorks stand-in: " + name + " handler failed: " + ex.InnerException);
            }
        }

        return result;
    }
}
