// Stand-in for SolidWorks: the SolidWorks.Interop.sldworks surface the add-in calls, shaped like the
// real interop (interfaces, event delegates). The working implementation is in SolidWorks.StandIn.
namespace SolidWorks.Interop.sldworks;

public delegate int DSldWorksEvents_OnIdleNotifyEventHandler();
public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
public delegate int DSldWorksEvents_FileOpenPostNotifyEventHandler(string FileName);
public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string FileName, int reason);

public delegate int DPartDocEvents_FileSaveAsNotify2EventHandler(string FileName);
public delegate int DPartDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
public delegate int DPartDocEvents_AddCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);
public delegate int DPartDocEvents_ChangeCustomPropertyNotifyEventHandler(string propName, string Configuration, string oldValue, string NewValue, int valueType);
public delegate int DPartDocEvents_DeleteCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);

public delegate int DAssemblyDocEvents_FileSaveAsNotify2EventHandler(string FileName);
public delegate int DAssemblyDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
public delegate int DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);
public delegate int DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler(string propName, string Configuration, string oldValue, string NewValue, int valueType);
public delegate int DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);

public delegate int DDrawingDocEvents_FileSaveAsNotify2EventHandler(string FileName);
public delegate int DDrawingDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
public delegate int DDrawingDocEvents_AddCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);
public delegate int DDrawingDocEvents_ChangeCustomPropertyNotifyEventHandler(string propName, string Configuration, string oldValue, string NewValue, int valueType);
public delegate int DDrawingDocEvents_DeleteCustomPropertyNotifyEventHandler(string propName, string Configuration, string Value, int valueType);

public interface SldWorks
{
    object ActiveDoc { get; }
    ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
    object GetOpenDocumentByName(string DocumentName);
    object ActivateDoc2(string Name, bool Silent, ref int Errors);
    object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
    ModelDoc2 IGetFirstDocument2();
    object NewPart();
    object NewAssembly();
    void CloseDoc(string Name);
    bool ReplaceReferencedDocument(string ReferencingDocument, string ReferencedDocument, string NewReference);
    // String array of name, path pairs.
    object GetDocumentDependencies2(string Document, bool Traverseflag, bool Searchflag, bool AddReadOnlyInfo);
    bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
    CommandManager GetCommandManager(int Cookie);
    TaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
    void DisplayStatusBar(bool OnOff);
    bool GetUserProgressBar(out UserProgressBar PProgressBar);

    event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;
    event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
    event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
    event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
    event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
    event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
}

public interface IModelDoc2
{
    // The document type as swDocumentTypes_e.
    int GetType();
    string GetTitle();
    string GetPathName();
    ModelDocExtension Extension { get; }
    object SelectionManager { get; }
    object GetActiveConfiguration();
    bool Save3(int Options, ref int Errors, ref int Warnings);
    bool SetSaveAsFileName(string FileName);
    bool SaveBMP(string FileNameIn, int WidthIn, int HeightIn);
    ModelDoc2 IGetNext();
}

public interface ModelDoc2 : IModelDoc2
{
}

public interface PartDoc
{
    event DPartDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DPartDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    event DPartDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    event DPartDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;
}

public interface IAssemblyDoc
{
    // Object array of Component2.
    object GetComponents(bool ToplevelOnly);
}

public interface AssemblyDoc : IAssemblyDoc
{
    event DAssemblyDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    event DAssemblyDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DAssemblyDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    event DAssemblyDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    event DAssemblyDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;
}

public interface DrawingDoc
{
    event DDrawingDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
    event DDrawingDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
    event DDrawingDocEvents_AddCustomPropertyNotifyEventHandler AddCustomPropertyNotify;
    event DDrawingDocEvents_ChangeCustomPropertyNotifyEventHandler ChangeCustomPropertyNotify;
    event DDrawingDocEvents_DeleteCustomPropertyNotifyEventHandler DeleteCustomPropertyNotify;
}

public interface IComponent2
{
    string Name2 { get; }
    string ReferencedConfiguration { get; }
    string GetPathName();
    int GetSuppression();
    bool IsSuppressed();
    bool IsHidden(bool ConsiderSuppressed);
    object GetModelDoc2();
    object GetChildren();
}

public interface Component2 : IComponent2
{
}

public interface ModelDocExtension
{
    // The real interop's indexed property CustomPropertyManager[Configuration]; "" is the file level.
    CustomPropertyManager get_CustomPropertyManager(string Configuration);
    bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
    PackAndGo GetPackAndGo();
    // Int array of swPackAndGoSaveStatus_e, one per document name.
    object SavePackAndGo(PackAndGo PackAndGo);
}

public interface CustomPropertyManager
{
    int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty);
    int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
}

public interface Configuration
{
    string Name { get; }
    CustomPropertyManager CustomPropertyManager { get; }
}

public interface SelectionMgr
{
    int GetSelectedObjectCount2(int Mark);
    object GetSelectedObject6(int Index, int Mark);
    Component2 GetSelectedObjectsComponent3(int Index, int Mark);
}

public interface PackAndGo
{
    bool IncludeDrawings { get; set; }
    bool IncludeToolboxComponents { get; set; }
    bool IncludeSuppressed { get; set; }
    bool IncludeSimulationResults { get; set; }
    bool FlattenToSingleFolder { get; set; }
    int FolderStructureOption { get; set; }
    bool SetSaveToName2(bool SaveToOneFolder, string FolderName);
    int GetDocumentNamesCount();
}

public interface TaskpaneView
{
    bool DisplayWindowFromHandlex64(long Handle);
    bool ShowView();
    bool IsActiveTab();
    bool DeleteView();
}

public interface UserProgressBar
{
    bool Start(int Lower, int Upper, string Title);
    int UpdateProgress(int Position);
    bool UpdateTitle(string Title);
    void End();
}

public interface CommandManager
{
    CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
    int RemoveCommandGroup2(int UserID, bool RuntimeOnly);
    CommandTab GetCommandTab(int DocumentType, string Name);
    CommandTab AddCommandTab(int DocumentType, string Name);
    bool RemoveCommandTab(CommandTab Tab);
}

public interface CommandGroup
{
    bool HasToolbar { get; set; }
    bool HasMenu { get; set; }
    // Returns the item's index; CallbackFunction and EnableMethod name methods of the callback object.
    int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
    // The real interop's indexed property CommandID[Index].
    int get_CommandID(int Index);
    bool Activate();
}

public interface CommandTab
{
    string Name { get; }
    CommandTabBox AddCommandTabBox();
}

public interface CommandTabBox
{
    bool AddCommands(object CommandIDs, object TextTypes);
}
