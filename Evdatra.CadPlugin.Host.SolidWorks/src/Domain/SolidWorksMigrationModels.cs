/*
 * Holds the data a SolidWorks migration run reports: a result object with per-phase counters for
 * copying, uploading, previews, direct BOM sync and reference relinking, plus a list of error
 * messages. A separate progress snapshot carries a phase name, a current/total pair and a message.
 * Neither type holds any logic beyond default values and one factory.
 */
using System.Collections.Generic;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    public sealed class SolidWorksMigrationResult
    {
        public string MigrationId { get; set; } = string.Empty;
        public string SourceRootPath { get; set; } = string.Empty;
        public int RootProductId { get; set; }
        public int? RootVariantId { get; set; }
        public string ProductRoot { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        public int ScannedFiles { get; set; }
        public int Copied { get; set; }
        public int CopySkipped { get; set; }
        public int Uploaded { get; set; }
        public int UploadSkipped { get; set; }
        public int UploadFailed { get; set; }
        public int PreviewProcessed { get; set; }
        public int PreviewUploaded { get; set; }
        public int PreviewSkipped { get; set; }
        public int PreviewFailed { get; set; }
        public int DirectBomSynced { get; set; }
        public int DirectBomSkipped { get; set; }
        public int DirectBomFailed { get; set; }
        public int RelinkedReferences { get; set; }
        public int RelinkSkipped { get; set; }
        public int RelinkFailed { get; set; }
        /// <summary>
        /// There is no setter, so the list exists from construction, is never null, and callers add
        /// to it instead of replacing it.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
    }

    public sealed class SolidWorksMigrationProgress
    {
        public string Phase { get; set; } = string.Empty;
        public int Current { get; set; }
        public int Total { get; set; }
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// A null phase or message becomes empty, matching the property initializers. Current and
        /// total pass through unchecked, so current may exceed total or be negative.
        /// </summary>
        public static SolidWorksMigrationProgress Create(string phase, int current, int total, string message)
        {
            return new SolidWorksMigrationProgress
            {
                Phase = phase ?? string.Empty,
                Current = current,
                Total = total,
                Message = message ?? string.Empty
            };
        }
    }
}
