// Stand-in for SolidWorks: open documents (ModelDoc2 with PartDoc / AssemblyDoc / DrawingDoc), save and
// save-as with their notifications, custom properties, configurations, selection and preview image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn;

// A document in memory; PathName is "" until an untitled one is saved. Data is written as it is.
public abstract class StandInDocument : ModelDoc2, ModelDocExtension, SelectionMgr
{
    private string _saveAsRedirect;

    protected StandInDocument(SolidWorksApplication app, string path, string title, DocumentFile data)
    {
        Application = app;
        PathName = path;
        Title = title;
        Data = data;
        if (DocumentType != swDocumentTypes_e.swDocDRAWING && data.Configurations.Count == 0)
        {
            data.Configurations.Add(new ConfigurationEntry { Name = "Default" });
        }

        if (DocumentType != swDocumentTypes_e.swDocDRAWING && FindConfiguration(data.ActiveConfiguration) == null)
        {
            data.ActiveConfiguration = data.Configurations[0].Name;
        }
    }

    public SolidWorksApplication Application { get; }
    public abstract swDocumentTypes_e DocumentType { get; }
    public string PathName { get; private set; }
    public string Title { get; private set; }
    public DocumentFile Data { get; }
    public bool Visible { get; set; }
    // Selected objects (Component2 for components); SelectionMgr indices are 1-based.
    public List<object> Selection { get; } = new List<object>();
    public ModelDocExtension Extension => this;
    public object SelectionManager => this;

    int IModelDoc2.GetType() => (int)DocumentType;

    public string GetTitle() => Title;

    public string GetPathName() => PathName;

    public ModelDoc2 IGetNext() => Application.NextDocument(this);

    public override string ToString() => Title;

    // Drawings have no configuration (null), as in SolidWorks.
    public object GetActiveConfiguration()
    {
        ConfigurationEntry entry = FindConfiguration(Data.ActiveConfiguration);
        return entry == null ? null : new StandInConfiguration(this, entry);
    }

    // Writes the file, then FileSavePostNotify. An untitled document goes through Save As to DefaultSaveFolder/Title.ext.
    public bool Save3(int Options, ref int Errors, ref int Warnings)
    {
        Warnings = 0;
        if (PathName.Length == 0)
        {
            return SaveAsCore(Path.Combine(Application.DefaultSaveFolder, Title + SolidWorksApplication.ExtensionOf(DocumentType)), false, out Errors);
        }

        bool saved = TryWrite(PathName);
        Errors = saved ? 0 : (int)swFileSaveError_e.swGenericSaveError;
        if (saved)
        {
            Raise("FileSavePostNotify", (int)swFileSaveTypes_e.swFileSave, PathName);
        }

        return saved;
    }

    // Redirects the Save As in progress; meant for FileSaveAsNotify2 handlers.
    public bool SetSaveAsFileName(string FileName)
    {
        _saveAsRedirect = FileName;
        return true;
    }

    // A placeholder preview: a framed rectangle with the title; PNG, JPEG or BMP by extension.
    public bool SaveBMP(string FileNameIn, int WidthIn, int HeightIn)
    {
        int width = WidthIn > 0 ? WidthIn : 320;
        int height = HeightIn > 0 ? HeightIn : 240;
        try
        {
            using (var bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(6, height / 12f)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.LightSteelBlue, 4, 4, width - 9, height - 9);
                g.DrawRectangle(Pens.SteelBlue, 4, 4, width - 9, height - 9);
                g.DrawString(Title, font, Brushes.Black, new RectangleF(0, 0, width, height), format);
                string ext = Path.GetExtension(FileNameIn).ToLowerInvariant();
                bitmap.Save(FileNameIn, ext == ".png" ? ImageFormat.Png : ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Bmp);
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SolidWorks stand-in: SaveBMP failed: " + ex.Message);
            return false;
        }
    }

    public CustomPropertyManager get_CustomPropertyManager(string Configuration)
    {
        ConfigurationEntry entry = FindConfiguration(Configuration);
        return string.IsNullOrEmpty(Configuration) ? new StandInPropertyManager(this, string.Empty, Data.Properties)
            : entry == null ? null : new StandInPropertyManager(this, entry.Name, entry.Properties);
    }

    /// <summary>
    /// Version and ExportData are ignored, and Options is read only for swSaveAsOptions_Copy;
    /// SolidWorks uses all three.
    /// </summary>
    public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
    {
        Warnings = 0;
        return SaveAsCore(Name, (Options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) != 0, out Errors);
    }

    public PackAndGo GetPackAndGo() => new StandInPackAndGo(this);

    public object SavePackAndGo(PackAndGo PackAndGo) => ((StandInPackAndGo)PackAndGo).Save();

    /// <summary>
    /// Mark is ignored, so every selected object counts; SolidWorks counts only the selections with
    /// that mark unless Mark is -1.
    /// </summary>
    public int GetSelectedObjectCount2(int Mark) => Selection.Count;

    /// <summary>
    /// Mark is ignored here as well, so Index runs over the whole selection.
    /// </summary>
    public object GetSelectedObject6(int Index, int Mark) => Index >= 1 && Index <= Selection.Count ? Selection[Index - 1] : null;

    public Component2 GetSelectedObjectsComponent3(int Index, int Mark) => GetSelectedObject6(Index, Mark) as Component2;

    // FileSaveAsNotify2 (nonzero cancels, SetSaveAsFileName redirects), write (the folder must exist
    // and the extension fit the type), FileSavePostNotify. Without copy the document takes the new path.
    internal bool SaveAsCore(string target, bool copy, out int errors)
    {
        _saveAsRedirect = null;
        bool go = !string.IsNullOrWhiteSpace(target) && Raise("FileSaveAsNotify2", target) == 0;
        target = go ? Path.GetFullPath(string.IsNullOrWhiteSpace(_saveAsRedirect) ? target : _saveAsRedirect) : target;
        // A target whose extension is not this document's own type fails here, whereas SolidWorks
        // exports to other formats such as STEP or PDF when it is given their extension.
        go = go && SolidWorksApplication.TypeOf(target) == DocumentType && TryWrite(target);
        errors = go ? 0 : (int)swFileSaveError_e.swGenericSaveError;
        if (go && !copy)
        {
            PathName = target;
            Title = Path.GetFileName(target);
            Application.NotifyChanged();
        }

        if (go)
        {
            Raise("FileSavePostNotify", (int)(copy ? swFileSaveTypes_e.swFileSaveAsCopy : swFileSaveTypes_e.swFileSaveAs), target);
        }

        return go;
    }

    internal ConfigurationEntry FindConfiguration(string name)
    {
        return Data.Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    internal int Raise(string name, params object[] args) => EventRaiser.Raise(this, name, args);

    private bool TryWrite(string path)
    {
        try
        {
            lock (Data)
            {
                Data.Write(path);
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SolidWorks stand-in: save failed: " + ex.Message);
            return false;
        }
    }
}

public sealed class StandInPart : StandInDocument, PartDoc
{
    public StandInPart(SolidWorksApplication app, string path, string title, DocumentFile data) : base(app, path, title, data)
    {
    }

    public override swDocumentTypes_e DocumentType => swDocumentTypes_e.swDocPART;
    public event DPartDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    public event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    public event DPartDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    public event DPartDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    public event DPartDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;
}

public sealed class StandInDrawing : StandInDocument, DrawingDoc
{
    public StandInDrawing(SolidWorksApplication app, string path, string title, DocumentFile data) : base(app, path, title, data)
    {
    }

    public override swDocumentTypes_e DocumentType => swDocumentTypes_e.swDocDRAWING;
    public event DDrawingDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    public event DDrawingDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    public event DDrawingDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    public event DDrawingDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    public event DDrawingDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;
}

public sealed class StandInAssembly : StandInDocument, AssemblyDoc
{
    private List<StandInComponent> _top;

    public StandInAssembly(SolidWorksApplication app, string path, string title, DocumentFile data) : base(app, path, title, data)
    {
    }

    public override swDocumentTypes_e DocumentType => swDocumentTypes_e.swDocASSEMBLY;
    public event DAssemblyDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    public event DAssemblyDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    public event DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    public event DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    public event DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;

    // Top-level components, or every level depth-first (nothing below a suppressed one).
    public object GetComponents(bool ToplevelOnly)
    {
        _top = _top ?? StandInComponent.Wrap(Application, Data.Components, null);
        return (ToplevelOnly ? _top : _top.SelectMany(c => new[] { c }.Concat(c.Descendants()))).ToArray<object>();
    }

    // Stand-in hook: adds a component for an open document, an untitled one too ("new part in the assembly").
    public Component2 AddComponent(StandInDocument document)
    {
        Data.Components.Add(new ComponentEntry { Path = document.PathName, Document = document, Configuration = document.Data.ActiveConfiguration });
        ResetComponents();
        Application.NotifyChanged();
        return (Component2)((object[])GetComponents(true)).Last();
    }

    internal void ResetComponents() => _top = null;
}

internal sealed class StandInConfiguration : Configuration
{
    private readonly StandInDocument _doc;
    private readonly ConfigurationEntry _entry;

    public StandInConfiguration(StandInDocument doc, ConfigurationEntry entry)
    {
        _doc = doc;
        _entry = entry;
    }

    public string Name => _entry.Name;
    public CustomPropertyManager CustomPropertyManager => new StandInPropertyManager(_doc, _entry.Name, _entry.Properties);
}

// Custom properties of the file ("") or of a configuration: names ignore case, values are text.
// Add3 with swCustomPropertyOnlyIfNew on an existing name changes nothing and returns 1 (GenericFail).
internal sealed class StandInPropertyManager : CustomPropertyManager
{
    private readonly StandInDocument _doc;
    private readonly string _configuration;
    private readonly List<PropertyEntry> _props;

    public StandInPropertyManager(StandInDocument doc, string configuration, List<PropertyEntry> props)
    {
        _doc = doc;
        _configuration = configuration;
        _props = props;
    }

    // Returns swCustomInfoGetResult_e: 0 not present, 2 resolved value.
    public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty)
    {
        PropertyEntry p = Find(FieldName);
        ValOut = ResolvedValOut = p?.Value ?? string.Empty;
        WasResolved = LinkToProperty = false;
        return p == null ? 0 : 2;
    }

    /// <summary>
    /// FieldType is ignored: every value is stored as text and the notifications always report
    /// swCustomInfoText, while SolidWorks keeps number, date and yes-or-no types and can report a
    /// type mismatch.
    /// </summary>
    public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
    {
        PropertyEntry p = Find(FieldName);
        string old = p?.Value;
        if (string.IsNullOrWhiteSpace(FieldName) || (p != null && OverwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew))
        {
            return 1;
        }

        lock (_doc.Data)
        {
            if (p == null)
            {
                _props.Add(p = new PropertyEntry { Name = FieldName });
            }

            p.Value = FieldValue ?? string.Empty;
        }

        if (old == null)
        {
            _doc.Raise("AddCustomPropertyNotify", p.Name, _configuration, p.Value, (int)swCustomInfoType_e.swCustomInfoText);
        }
        else
        {
            _doc.Raise("ChangeCustomPropertyNotify", p.Name, _configuration, old, p.Value, (int)swCustomInfoType_e.swCustomInfoText);
        }

        return 0;
    }

    private PropertyEntry Find(string name)
    {
        lock (_doc.Data)
        {
            return _props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
