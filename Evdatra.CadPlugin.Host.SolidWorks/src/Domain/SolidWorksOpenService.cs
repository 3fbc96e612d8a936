/*
 * Opens folders in Windows Explorer and SolidWorks documents by path. OpenDocument maps the file
 * extension to a document type. It reuses an already-open document if that document can be
 * activated. Otherwise it opens the file silently with OpenDoc6 and then activates it. It throws
 * with the SolidWorks error and warning codes when either the open or the activation fails.
 * Activation tries ActivateDoc3 and falls back to ActivateDoc2.
 */
using System;
using System.Diagnostics;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    public sealed class SolidWorksOpenService
    {
        public void OpenFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new ArgumentException("Folder path is empty.", nameof(folderPath));

            // Creating the folder first means Explorer is never pointed at a missing path; for an
            // existing folder this does nothing.
            Directory.CreateDirectory(folderPath);
            // The quotes keep a path with spaces as a single Explorer argument.
            Process.Start("explorer.exe", $"\"{folderPath}\"");
        }

        public ModelDoc2 OpenDocument(SldWorks app, string filePath)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("SolidWorks document was not found.", filePath);

            var type = ResolveDocType(filePath);
            if (type == (int)swDocumentTypes_e.swDocNONE)
                throw new InvalidOperationException("Unsupported SolidWorks file type: " + filePath);

            // An open document that cannot be activated is not returned; control falls through to
            // OpenDoc6 for the same path.
            var existing = app.GetOpenDocumentByName(filePath) as ModelDoc2;
            if (existing != null && TryActivateDocument(app, existing, out _))
                return existing;

            var errors = 0;
            var warnings = 0;
            // errors and warnings are filled by SolidWorks and are used only in the exception
            // message when the open fails.
            var model = app.OpenDoc6(
                filePath,
                type,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                string.Empty,
                ref errors,
                ref warnings) as ModelDoc2;

            if (model == null)
                throw new InvalidOperationException($"SolidWorks did not open document. errors={errors}, warnings={warnings}, file={filePath}");

            // errors is reused as the out value, so this message carries activation codes, not the
            // ones from OpenDoc6.
            if (!TryActivateDocument(app, model, out errors))
                throw new InvalidOperationException($"SolidWorks opened document but did not activate it. errors={errors}, file={filePath}");

            return model;
        }

        /// <summary>
        /// Both attempts activate by the title from GetTitle. errors is reset before the fallback,
        /// so the out value reflects only the last attempt. swDontRebuildActiveDoc keeps the first
        /// attempt from rebuilding the model.
        /// </summary>
        private static bool TryActivateDocument(SldWorks app, ModelDoc2 model, out int errors)
        {
            errors = 0;
            var title = model.GetTitle();
            var activated = app.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors) as ModelDoc2;
            if (activated != null)
                return true;

            errors = 0;
            activated = app.ActivateDoc2(title, false, ref errors) as ModelDoc2;
            return activated != null;
        }

        /// <summary>
        /// The lowercasing makes the match case-insensitive, so "Frame.SLDASM" becomes ".sldasm"
        /// and maps to an assembly. A null path, a missing extension or an extension such as
        /// ".step" gives swDocNONE, which OpenDocument rejects.
        /// </summary>
        private static int ResolveDocType(string path)
        {
            var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            if (extension == ".sldasm")
                return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (extension == ".sldprt")
                return (int)swDocumentTypes_e.swDocPART;
            if (extension == ".slddrw")
                return (int)swDocumentTypes_e.swDocDRAWING;
            return (int)swDocumentTypes_e.swDocNONE;
        }
    }
}
