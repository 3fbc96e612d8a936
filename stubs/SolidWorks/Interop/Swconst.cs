// Stand-in for SolidWorks: the SolidWorks.Interop.swconst enums (only the members the code names) and
// the SolidWorks.Interop.swpublished add-in contract.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocNONE = 0,
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1
    }

    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 1
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0
    }

    public enum swFileSaveTypes_e
    {
        swFileSave = 1,
        swFileSaveAs = 2,
        swFileSaveAsCopy = 3
    }

    public enum swFileSaveError_e
    {
        swGenericSaveError = 1
    }

    public enum swFileLoadError_e
    {
        swFileNotFoundError = 2,
        swInvalidFileTypeError = 1024
    }

    public enum swPackAndGoSaveStatus_e
    {
        swPackAndGo_SaveSuccess = 0,
        swPackAndGo_SaveFailed = 1
    }

    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed = 0,
        swComponentFullyResolved = 2
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoText = 30
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyOnlyIfNew = 0,
        swCustomPropertyDeleteAndAdd = 1,
        swCustomPropertyReplaceValue = 2
    }

    public enum swCommandItemType_e
    {
        swMenuItem = 1,
        swToolbarItem = 2
    }

    public enum swCommandTabButtonTextDisplay_e
    {
        swCommandTabButton_TextBelow = 8
    }
}

namespace SolidWorks.Interop.swpublished
{
    // What an add-in implements; the host calls ConnectToSW with the SldWorks object and a cookie.
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
