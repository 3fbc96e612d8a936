using System;

namespace Evdatra.CadPlugin.Core.Domain
{
    /// <summary>
    /// One progress report of CadFileSyncService. Percent is taken from bytes when the total size
    /// is known and from the file count otherwise.
    /// </summary>
    public sealed class CadFileSyncProgress
    {
        public string Phase { get; set; } = string.Empty;
        public int TotalFiles { get; set; }
        public int DownloadedFiles { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public int CurrentFileId { get; set; }
        public string CurrentFileName { get; set; } = string.Empty;
        public string CurrentRole { get; set; } = string.Empty;

        public int Percent
        {
            get
            {
                if (TotalBytes > 0)
                {
                    return (int)Math.Min(100, DownloadedBytes * 100 / TotalBytes);
                }

                return TotalFiles > 0 ? Math.Min(100, DownloadedFiles * 100 / TotalFiles) : 100;
            }
        }
    }
}
