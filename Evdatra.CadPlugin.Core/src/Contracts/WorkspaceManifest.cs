/*
 * Persisted JSON shape of a product workspace. A root record holds lists of files, locks and
 * direct BOM children, and each list is initialized so that a manifest read without one still has
 * an empty list. File entries repeat the server's file fields and add a local path, the base
 * revision and checksum, a download time and a dirty flag. The BOM fields match
 * CadDirectBomSyncResponse and CadDirectBomChild under the same JSON names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evdatra.CadPlugin.Core.Contracts
{
    /// <summary>
    /// The local record of one product folder: the files downloaded or uploaded with their base
    /// revisions, the locks held, and the last direct BOM sent to the server.
    /// </summary>
    public sealed class WorkspaceManifest
    {
        /// <summary>
        /// A manifest written without schemaVersion reads back as 1, because Newtonsoft leaves the
        /// initializer in place for absent properties.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("workspaceRoot")]
        public string WorkspaceRoot { get; set; } = string.Empty;

        [JsonProperty("evdatraApiBaseUrl")]
        public string EvdatraApiBaseUrl { get; set; } = string.Empty;

        [JsonProperty("syncedAt")]
        public DateTime? SyncedAt { get; set; }

        [JsonProperty("files")]
        public List<WorkspaceManifestFile> Files { get; set; } = new List<WorkspaceManifestFile>();

        [JsonProperty("locks")]
        public List<WorkspaceManifestLock> Locks { get; set; } = new List<WorkspaceManifestLock>();

        /// <summary>
        /// These two hashes have no initializer, so they read as null, not empty, in a manifest
        /// that lacks them.
        /// </summary>
        [JsonProperty("directBomHash")]
        public string DirectBomHash { get; set; }

        [JsonProperty("previousBomHash")]
        public string PreviousBomHash { get; set; }

        /// <summary>
        /// An absent parentRevision reads as 0.
        /// </summary>
        [JsonProperty("parentRevision")]
        public int ParentRevision { get; set; }

        [JsonProperty("directChildren")]
        public List<WorkspaceManifestBomChild> DirectChildren { get; set; } = new List<WorkspaceManifestBomChild>();
    }

    public sealed class WorkspaceManifestFile
    {
        [JsonProperty("fileId")]
        public int FileId { get; set; }

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; } = string.Empty;

        [JsonProperty("revision")]
        public int Revision { get; set; }

        [JsonProperty("originalName")]
        public string OriginalName { get; set; } = string.Empty;

        [JsonProperty("checksumSha256")]
        public string ChecksumSha256 { get; set; } = string.Empty;

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        [JsonProperty("storagePath")]
        public string StoragePath { get; set; } = string.Empty;

        [JsonProperty("localPath")]
        public string LocalPath { get; set; } = string.Empty;

        /// <summary>
        /// BaseRevision and BaseChecksumSha256 are nullable and uninitialized, so an entry with no
        /// recorded base reads them as null, while Revision and ChecksumSha256 above fall back to 0
        /// and empty.
        /// </summary>
        [JsonProperty("baseRevision")]
        public int? BaseRevision { get; set; }

        [JsonProperty("baseChecksumSha256")]
        public string BaseChecksumSha256 { get; set; }

        [JsonProperty("downloadedAt")]
        public DateTime? DownloadedAt { get; set; }

        /// <summary>
        /// A plain stored flag; nothing in this type derives it from the checksums.
        /// </summary>
        [JsonProperty("dirty")]
        public bool Dirty { get; set; }
    }

    public sealed class WorkspaceManifestLock
    {
        [JsonProperty("lockId")]
        public int LockId { get; set; }

        /// <summary>
        /// Defaults to empty, unlike CadLockInfo.LockToken, which is null when absent.
        /// </summary>
        [JsonProperty("lockToken")]
        public string LockToken { get; set; } = string.Empty;

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; } = string.Empty;

        /// <summary>
        /// Non-nullable, so a lock entry without createdAt reads as DateTime.MinValue.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
    }

    public sealed class WorkspaceManifestBomChild
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("parentConfiguration")]
        public string ParentConfiguration { get; set; } = string.Empty;

        [JsonProperty("childConfiguration")]
        public string ChildConfiguration { get; set; } = string.Empty;

        [JsonProperty("suppressed")]
        public bool Suppressed { get; set; }

        [JsonProperty("instanceKey")]
        public string InstanceKey { get; set; } = string.Empty;
    }
}
