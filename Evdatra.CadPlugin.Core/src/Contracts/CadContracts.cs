/*
 * Request and response shapes for the CAD routes, mapped by Newtonsoft.Json through their
 * JsonProperty names: bootstrap sections, file and lock records, streamed uploads, root node and
 * direct BOM sync, and node registration. Properties marked NullValueHandling.Ignore leave the
 * JSON when null. Unmarked nullable ones follow the serializer's null handling, which by default
 * writes an explicit null, so a field's attribute decides whether the server sees it absent or
 * null. Absent response properties keep their initializers, so most strings read as empty rather
 * than null and lists read as empty. CadDirectBomChild uses the same names and types as
 * WorkspaceManifestBomChild, so children carry over field for field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evdatra.CadPlugin.Core.Contracts
{
    /// <summary>
    /// The three sections are kept as raw tokens; the add-in stores them as JSON text in settings.
    /// </summary>
    public sealed class CadBootstrapResponse
    {
        /// <summary>
        /// JToken takes whatever value the section holds, whether object, array or scalar, and
        /// stays null when the section is absent from the response.
        /// </summary>
        [JsonProperty("permissions")]
        public JToken Permissions { get; set; }

        [JsonProperty("limits")]
        public JToken Limits { get; set; }

        [JsonProperty("capabilities")]
        public JToken Capabilities { get; set; }
    }

    /// <summary>
    /// A stored file revision as the server lists it. WorkspaceManifestFile repeats these fields
    /// except DownloadUrl and IsArchived, and adds the local state.
    /// </summary>
    public sealed class CadFileInfo
    {
        [JsonProperty("fileId")]
        public int FileId { get; set; }

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        /// <summary>
        /// Null when the response gives no variant. With no NullValueHandling, default
        /// serialization writes it back as an explicit null rather than dropping the key.
        /// </summary>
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

        /// <summary>
        /// This has no initializer, so it stays null when the response has no downloadUrl, unlike
        /// the string fields above, which fall back to empty.
        /// </summary>
        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("isArchived")]
        public bool IsArchived { get; set; }
    }

    public sealed class CadLockInfo
    {
        [JsonProperty("lockId")]
        public int LockId { get; set; }

        /// <summary>
        /// This has no initializer, so it reads as null when absent, whereas
        /// WorkspaceManifestLock.LockToken defaults to empty.
        /// </summary>
        [JsonProperty("lockToken")]
        public string LockToken { get; set; }

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so it stays null when the response carries no release time.
        /// </summary>
        [JsonProperty("releasedAt")]
        public DateTime? ReleasedAt { get; set; }

        [JsonProperty("lockedByUsername")]
        public string LockedByUsername { get; set; } = string.Empty;
    }

    public sealed class CadLockListResponse
    {
        /// <summary>
        /// Initialized so that a response without items still yields an empty list to iterate.
        /// </summary>
        [JsonProperty("items")]
        public List<CadLockInfo> Items { get; set; } = new List<CadLockInfo>();
    }

    public sealed class CadLockRequest
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        /// <summary>
        /// Omitted when null, so a request for a product without a variant carries no variantId key
        /// at all.
        /// </summary>
        [JsonProperty("variantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? VariantId { get; set; }

        /// <summary>
        /// A caller that sets only ProductId sends scope "product" and no variantId.
        /// </summary>
        [JsonProperty("scope")]
        public string Scope { get; set; } = "product";

        [JsonProperty("note")]
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// This has no NullValueHandling, so an unset ClientInfo is sent as null under default
        /// serializer settings.
        /// </summary>
        [JsonProperty("clientInfo")]
        public JObject ClientInfo { get; set; }
    }

    public sealed class CadReleaseLockRequest
    {
        [JsonProperty("reason")]
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Written in every request; it stays false unless the caller sets it.
        /// </summary>
        [JsonProperty("force")]
        public bool Force { get; set; }
    }

    /// <summary>
    /// Not sent as JSON: EvdatraCadClient.UploadStreamAsync spreads it over the query string and
    /// the x-evdatra-* headers.
    /// </summary>
    public sealed class CadUploadStreamRequest
    {
        public int ProductId { get; set; }
        public int? VariantId { get; set; }
        /// <summary>
        /// Defaults to "model", so an upload for any other role must set this explicitly.
        /// </summary>
        public string Role { get; set; } = "model";
        public int? BaseRevision { get; set; }
        public string OriginalName { get; set; } = string.Empty;
        public string UploadedFromMachine { get; set; } = string.Empty;
        public string LockToken { get; set; } = string.Empty;
        public string ChecksumSha256 { get; set; } = string.Empty;
        public JObject Metadata { get; set; }
        public JObject ClientInfo { get; set; }
    }

    /// <summary>
    /// Repeats the stored file fields of CadFileInfo and adds Uploaded and Message; no download URL
    /// comes back in this shape.
    /// </summary>
    public sealed class CadUploadResponse
    {
        [JsonProperty("uploaded")]
        public bool Uploaded { get; set; }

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

        [JsonProperty("checksumSha256")]
        public string ChecksumSha256 { get; set; } = string.Empty;

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        [JsonProperty("storagePath")]
        public string StoragePath { get; set; } = string.Empty;

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// One route serves both modes: a root node sync carries Node, a direct BOM sync (mode
    /// "sync_direct_bom") carries the parent ids, the hashes and Children.
    /// </summary>
    public sealed class CadSyncRequest
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        /// <summary>
        /// When null, the key is omitted, as with Node, the parent ids and both hashes below. Only
        /// ProjectCode and Children are written whenever they are non-null.
        /// </summary>
        [JsonProperty("mode", NullValueHandling = NullValueHandling.Ignore)]
        public string Mode { get; set; }

        [JsonProperty("node", NullValueHandling = NullValueHandling.Ignore)]
        public CadSyncNode Node { get; set; }

        [JsonProperty("parentProductId", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentVariantId { get; set; }

        [JsonProperty("baseBomHash", NullValueHandling = NullValueHandling.Ignore)]
        public string BaseBomHash { get; set; }

        [JsonProperty("bomHash", NullValueHandling = NullValueHandling.Ignore)]
        public string BomHash { get; set; }

        /// <summary>
        /// This has no NullValueHandling and starts as an empty list, so a root node sync that
        /// never touches it still sends "children": [].
        /// </summary>
        [JsonProperty("children")]
        public List<CadDirectBomChild> Children { get; set; } = new List<CadDirectBomChild>();
    }

    /// <summary>
    /// The document as SolidWorksCadNodeBuilder describes it for a root node sync. The server
    /// finds the product by LocalUid first and by the ids second.
    /// </summary>
    public sealed class CadSyncNode
    {
        [JsonProperty("localUid")]
        public string LocalUid { get; set; } = string.Empty;

        /// <summary>
        /// Omitted when null, so a node without known ids goes out with LocalUid and the
        /// descriptive strings only.
        /// </summary>
        [JsonProperty("productId", NullValueHandling = NullValueHandling.Ignore)]
        public int? ProductId { get; set; }

        [JsonProperty("variantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? VariantId { get; set; }

        [JsonProperty("documentType")]
        public string DocumentType { get; set; } = string.Empty;

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("configuration")]
        public string Configuration { get; set; } = string.Empty;

        [JsonProperty("fileName")]
        public string FileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Missing ids read as 0 for ProductId and as null for the nullable ones. IdentityRematched
    /// reads as false when the response omits it.
    /// </summary>
    public sealed class CadSyncResponse
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("localUid")]
        public string LocalUid { get; set; } = string.Empty;

        [JsonProperty("identityRematched")]
        public bool IdentityRematched { get; set; }

        [JsonProperty("previousProductId")]
        public int? PreviousProductId { get; set; }

        [JsonProperty("previousVariantId")]
        public int? PreviousVariantId { get; set; }
    }

    /// <summary>
    /// Its three values line up with WorkspaceManifest.BomHash-named fields: DirectBomHash,
    /// PreviousBomHash and ParentRevision there take these under matching meanings.
    /// </summary>
    public sealed class CadDirectBomSyncResponse
    {
        [JsonProperty("previousBomHash")]
        public string PreviousBomHash { get; set; }

        [JsonProperty("bomHash")]
        public string BomHash { get; set; }

        [JsonProperty("parentRevision")]
        public int ParentRevision { get; set; }
    }

    public sealed class CadDirectBomChild
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        /// <summary>
        /// decimal keeps fractional quantities such as 2.5 exact instead of rounding them through
        /// binary floating point.
        /// </summary>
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

    /// <summary>
    /// Only the two parent ids may be left out. Every other property, including empty strings and a
    /// null Metadata, goes into the request body.
    /// </summary>
    public sealed class CadNodeRegisterRequest
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("localUid")]
        public string LocalUid { get; set; } = string.Empty;

        [JsonProperty("documentType")]
        public string DocumentType { get; set; } = string.Empty;

        [JsonProperty("source")]
        public string Source { get; set; } = string.Empty;

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("code")]
        public string Code { get; set; } = string.Empty;

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("variantTitle")]
        public string VariantTitle { get; set; } = string.Empty;

        [JsonProperty("configuration")]
        public string Configuration { get; set; } = string.Empty;

        [JsonProperty("suggestedFileName")]
        public string SuggestedFileName { get; set; } = string.Empty;

        [JsonProperty("parentProductId", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentVariantId { get; set; }

        [JsonProperty("parentCode")]
        public string ParentCode { get; set; } = string.Empty;

        [JsonProperty("designationGroupSegment")]
        public string DesignationGroupSegment { get; set; } = string.Empty;

        [JsonProperty("creationContext")]
        public string CreationContext { get; set; } = string.Empty;

        [JsonProperty("metadata")]
        public JObject Metadata { get; set; }
    }

    public sealed class CadNodeRegisterResponse
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("canonicalFileName")]
        public string CanonicalFileName { get; set; } = string.Empty;

        [JsonProperty("code")]
        public string Code { get; set; } = string.Empty;

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonProperty("origin")]
        public string Origin { get; set; } = string.Empty;
    }
}
