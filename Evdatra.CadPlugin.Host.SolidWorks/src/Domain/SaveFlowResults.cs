/*
 * Plain data carriers for a save flow: the outcome of preparing a first save, the parent context
 * used when registering it, and the save-flow result, which reports upload and BOM steps
 * separately.
 */
namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    public sealed class PrepareFirstSaveResult
    {
        public bool AlreadyRegistered { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// String properties start as empty rather than null, but a caller can still assign null.
        /// </summary>
        public string LocalUid { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        public string ProjectCode { get; set; } = string.Empty;
        public string CanonicalFileName { get; set; } = string.Empty;
        public int? VariantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
    }

    public sealed class FirstSaveRegistrationContext
    {
        public int? ParentProductId { get; set; }
        public int? ParentVariantId { get; set; }
        public string ParentCode { get; set; } = string.Empty;
        public string DesignationGroupSegment { get; set; } = string.Empty;

        public bool HasParent
        {
            // Needs both a positive parent product id and a non-blank parent code; for example, id
            // 0 with code "A" gives false, and ParentVariantId is not checked.
            get { return ParentProductId.HasValue && ParentProductId.Value > 0 && !string.IsNullOrWhiteSpace(ParentCode); }
        }
    }

    public sealed class SolidWorksSaveFlowResult
    {
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        public bool Uploaded { get; set; }
        public bool UploadSkipped { get; set; }
        public int Revision { get; set; }
        public int FileId { get; set; }
        public bool BomSynced { get; set; }
        public bool BomSkipped { get; set; }
        public string ManifestPath { get; set; } = string.Empty;
        public string BomHash { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Marks both upload and BOM as skipped and turns a null message into an empty one, while
        /// ids, Revision and FileId stay at 0.
        /// </summary>
        public static SolidWorksSaveFlowResult Skipped(string message)
        {
            return new SolidWorksSaveFlowResult
            {
                UploadSkipped = true,
                BomSkipped = true,
                Message = message ?? string.Empty
            };
        }
    }
}
