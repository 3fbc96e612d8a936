/*
 * Turns an open SolidWorks document into a CadSyncRequest that has no parent. The identity service
 * supplies the stored ids, the local uid and the active configuration, and the document's path
 * supplies the title and the file name. The migration service uses it to sync documents that have
 * no designation to be numbered from, and then adds the parent ids itself.
 */
using System.IO;
using Evdatra.CadPlugin.Core.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// Describes a SolidWorks document as a CAD node for the server's node sync.
    /// </summary>
    public sealed class SolidWorksCadNodeBuilder
    {
        private readonly SolidWorksIdentityService _identityService;

        public SolidWorksCadNodeBuilder(SolidWorksIdentityService identityService)
        {
            _identityService = identityService;
        }

        /// <summary>
        /// A root node request (no parent) carrying the document's stored identity, type, title,
        /// active configuration and file name.
        /// </summary>
        public CadSyncRequest BuildRootSyncRequest(ModelDoc2 model, string projectCode)
        {
            SolidWorksIdentity identity = _identityService.Read(model);
            string path = model.GetPathName() ?? string.Empty;
            // Ids of zero or below are sent as null. The title falls back to the document title
            // when the document has no path, and FileName is then empty. For example, a path
            // ending in Frame.SLDASM gives Title "Frame" and FileName "Frame.SLDASM".
            return new CadSyncRequest
            {
                ProjectCode = projectCode ?? string.Empty,
                Node = new CadSyncNode
                {
                    LocalUid = identity.LocalUid ?? string.Empty,
                    ProductId = identity.ProductId > 0 ? identity.ProductId : null,
                    VariantId = identity.VariantId > 0 ? identity.VariantId : null,
                    DocumentType = ResolveDocumentType(model),
                    Title = string.IsNullOrWhiteSpace(path) ? model.GetTitle() ?? string.Empty : Path.GetFileNameWithoutExtension(path),
                    Configuration = identity.ConfigurationName ?? string.Empty,
                    FileName = Path.GetFileName(path)
                }
            };
        }

        /// <summary>
        /// The server receives one of four fixed strings. Any other document type reported by
        /// GetType becomes "other".
        /// </summary>
        private static string ResolveDocumentType(ModelDoc2 model)
        {
            switch (model.GetType())
            {
                case (int)swDocumentTypes_e.swDocASSEMBLY:
                    return "assembly";
                case (int)swDocumentTypes_e.swDocPART:
                    return "part";
                case (int)swDocumentTypes_e.swDocDRAWING:
                    return "drawing";
                default:
                    return "other";
            }
        }
    }
}
