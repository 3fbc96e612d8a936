/*
 * Plain data contracts for the CAD plugin, with no behaviour of their own. PluginSettings holds
 * local configuration and its defaults. Every other class maps a JSON payload through Newtonsoft
 * JsonProperty attributes: the update manifest and a pending update record, workspace graphs of
 * roots, nodes, edges, files and locks, the request bodies for workspace and estimate calls, and
 * listings of projects, roots, assemblies, node usages and files. Strings default to empty and
 * lists to new instances, so a key missing from the JSON leaves a usable value rather than null.
 * Properties with no initializer stay null (or zero) when their key is missing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Evdatra.CadPlugin.Core.Contracts
{
    /// <summary>
    /// Local plugin configuration. It has no JsonProperty attributes, so a JSON serializer would
    /// use the C# property names as written unless it is set up otherwise. Each property carries
    /// its default through an initializer, so a new instance is ready to use before any stored
    /// values are applied.
    /// </summary>
    public sealed class PluginSettings
    {
        /// <summary>
        /// The absolute manifest address that UpdateManifestUrl starts with.
        /// </summary>
        public const string DefaultUpdateManifestUrl = "https://releases.example/releases/evdatra-cad-plugin-solidworks/stable/manifest.json";
        /// <summary>
        /// Unlike the absolute default above, this is a path beginning with a slash that carries a
        /// stable-channel query string. It has to be joined to a base address before it can be
        /// requested.
        /// </summary>
        public const string LegacyApiUpdateManifestPath = "/api/releases/evdatra-cad-plugin-solidworks/manifest?channel=stable";

        public string ApiBaseUrl { get; set; } = "https://api.example";
        public string CommandTabName { get; set; } = "evdatra";
        /// <summary>
        /// This is worked out each time an instance is built: the current user's profile folder
        /// joined with a fixed folder name. Two machines, or two users, therefore get different
        /// defaults.
        /// </summary>
        public string WorkspaceRoot { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "EVDATRA");
        public bool IncludeHidden { get; set; }
        public bool IncludeSuppressed { get; set; }
        /// <summary>
        /// No initializer, so this starts at 0. Nothing in this class says what 0 means to the code
        /// that reads it.
        /// </summary>
        public int MaxDepth { get; set; }
        public string LocalCheckMode { get; set; } = "quick";
        public string ProjectCode { get; set; } = string.Empty;
        public string LastUsername { get; set; } = string.Empty;
        /// <summary>
        /// These three hold raw JSON text as strings, not parsed objects. Readers must parse them
        /// and handle an empty value, which is what a fresh instance holds.
        /// </summary>
        public string CadPermissionsJson { get; set; } = string.Empty;
        public string CadLimitsJson { get; set; } = string.Empty;
        public string CadCapabilitiesJson { get; set; } = string.Empty;
        public bool EnableModelChangeTracking { get; set; } = true;
        /// <summary>
        /// Starts at the DefaultUpdateManifestUrl constant but is writable, so stored settings can
        /// point update checks elsewhere.
        /// </summary>
        public string UpdateManifestUrl { get; set; } = DefaultUpdateManifestUrl;
        public bool AutoCheckUpdates { get; set; } = true;
    }

    /// <summary>
    /// The release manifest as served for the plugin. Version and PublishedAt stay strings, and
    /// nothing here parses or compares them.
    /// </summary>
    public sealed class PluginUpdateManifest
    {
        [JsonProperty("product")]
        public string Product { get; set; } = string.Empty;

        [JsonProperty("host")]
        public string Host { get; set; } = string.Empty;

        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// This is the only manifest field with a non-empty default, so a manifest that omits the
        /// channel reads as "stable".
        /// </summary>
        [JsonProperty("channel")]
        public string Channel { get; set; } = "stable";

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonProperty("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonProperty("fileName")]
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// A long, so package sizes above 2 GB still fit.
        /// </summary>
        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        [JsonProperty("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;

        [JsonProperty("publishedAt")]
        public string PublishedAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// The record of a downloaded update waiting to be installed. CreatedAtUtc is stored as text,
    /// so its format depends on whichever code writes it.
    /// </summary>
    public sealed class PendingPluginUpdate
    {
        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty("packagePath")]
        public string PackagePath { get; set; } = string.Empty;

        [JsonProperty("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonProperty("installArguments")]
        public string InstallArguments { get; set; } = string.Empty;

        [JsonProperty("createdAtUtc")]
        public string CreatedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// The dependency graph of one workspace: a single Root, plus the Nodes and Edges that link
    /// products and variants, the files, locks and warnings. CadWorkspaceBatchResponse has the same
    /// shape but holds a list of roots.
    /// </summary>
    public sealed class CadWorkspace
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        /// <summary>
        /// Nullable: a workspace can refer to a product without any variant. The same rule holds
        /// for every VariantId in these contracts.
        /// </summary>
        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        /// <summary>
        /// Set to a new instance so Root is not null when the key is absent from the JSON. A JSON
        /// null would still replace it.
        /// </summary>
        [JsonProperty("root")]
        public CadWorkspaceRoot Root { get; set; } = new CadWorkspaceRoot();

        [JsonProperty("nodes")]
        public List<CadWorkspaceNode> Nodes { get; set; } = new List<CadWorkspaceNode>();

        [JsonProperty("edges")]
        public List<CadWorkspaceEdge> Edges { get; set; } = new List<CadWorkspaceEdge>();

        [JsonProperty("files")]
        public List<CadFileInfo> Files { get; set; } = new List<CadFileInfo>();

        [JsonProperty("locks")]
        public List<CadLockInfo> Locks { get; set; } = new List<CadLockInfo>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// The top product of a workspace. VariantTitle and the preview fields have no initializer, so
    /// they are null when the server leaves them out, while ProductName, Kind and Origin fall back
    /// to empty strings.
    /// </summary>
    public sealed class CadWorkspaceRoot
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("variantTitle")]
        public string VariantTitle { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonProperty("origin")]
        public string Origin { get; set; } = string.Empty;

        [JsonProperty("previewFileId")]
        public int? PreviewFileId { get; set; }

        [JsonProperty("previewDownloadUrl")]
        public string PreviewDownloadUrl { get; set; }

        [JsonProperty("previewMimeType")]
        public string PreviewMimeType { get; set; }

        /// <summary>
        /// A nullable long. A missing or null timestamp stays distinct from 0.
        /// </summary>
        [JsonProperty("previewUpdatedAt")]
        public long? PreviewUpdatedAt { get; set; }
    }

    /// <summary>
    /// One entry in the flat node list. Parentage shows only through ParentVariantId and Depth
    /// here; the Edges list carries the full parent and child pairs.
    /// </summary>
    public sealed class CadWorkspaceNode
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("parentVariantId")]
        public int? ParentVariantId { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("variantTitle")]
        public string VariantTitle { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonProperty("origin")]
        public string Origin { get; set; } = string.Empty;

        /// <summary>
        /// A decimal read from the "qty" key, so fractional quantities survive deserialization.
        /// </summary>
        [JsonProperty("qty")]
        public decimal Quantity { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("previewFileId")]
        public int? PreviewFileId { get; set; }

        [JsonProperty("previewDownloadUrl")]
        public string PreviewDownloadUrl { get; set; }

        [JsonProperty("previewMimeType")]
        public string PreviewMimeType { get; set; }

        [JsonProperty("previewUpdatedAt")]
        public long? PreviewUpdatedAt { get; set; }
    }

    /// <summary>
    /// A parent-to-child link in the workspace graph. The parent ids are nullable, so an edge can
    /// lack a parent product or variant.
    /// </summary>
    public sealed class CadWorkspaceEdge
    {
        [JsonProperty("parentProductId")]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId")]
        public int? ParentVariantId { get; set; }

        /// <summary>
        /// The C# names differ from the JSON keys here: ProductId and VariantId hold the child's
        /// ids, read from childProductId and childVariantId.
        /// </summary>
        [JsonProperty("childProductId")]
        public int ProductId { get; set; }

        [JsonProperty("childVariantId")]
        public int? VariantId { get; set; }

        [JsonProperty("qty")]
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// The body sent to fetch workspaces for several products at once.
    /// </summary>
    public sealed class CadWorkspaceByProductsRequest
    {
        /// <summary>
        /// With Ignore, a null ProjectCode is left out of the serialized JSON entirely rather than
        /// sent as null.
        /// </summary>
        [JsonProperty("projectCode", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectCode { get; set; }

        [JsonProperty("items")]
        public List<CadWorkspaceItem> Items { get; set; } = new List<CadWorkspaceItem>();
    }

    /// <summary>
    /// A product reference used in requests. A null VariantId is dropped from the JSON, so the
    /// request names the product alone.
    /// </summary>
    public sealed class CadWorkspaceItem
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? VariantId { get; set; }
    }

    /// <summary>
    /// The multi-root version of CadWorkspace: Roots replaces the single Root, and nodes, edges,
    /// files, locks and warnings are shared across all the roots.
    /// </summary>
    public sealed class CadWorkspaceBatchResponse
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("roots")]
        public List<CadWorkspaceRoot> Roots { get; set; } = new List<CadWorkspaceRoot>();

        [JsonProperty("nodes")]
        public List<CadWorkspaceNode> Nodes { get; set; } = new List<CadWorkspaceNode>();

        [JsonProperty("edges")]
        public List<CadWorkspaceEdge> Edges { get; set; } = new List<CadWorkspaceEdge>();

        [JsonProperty("files")]
        public List<CadFileInfo> Files { get; set; } = new List<CadFileInfo>();

        [JsonProperty("locks")]
        public List<CadLockInfo> Locks { get; set; } = new List<CadLockInfo>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Asks the server to size a workspace download. LocalFiles lists what is already on disk, so
    /// the server can count those files as already local.
    /// </summary>
    public sealed class CadWorkspaceEstimateRequest
    {
        [JsonProperty("projectCode", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectCode { get; set; }

        [JsonProperty("items")]
        public List<CadWorkspaceItem> Items { get; set; } = new List<CadWorkspaceItem>();

        [JsonProperty("localFiles")]
        public List<CadWorkspaceLocalFile> LocalFiles { get; set; } = new List<CadWorkspaceLocalFile>();
    }

    /// <summary>
    /// One file already held locally, named by its server file id.
    /// </summary>
    public sealed class CadWorkspaceLocalFile
    {
        [JsonProperty("fileId")]
        public int FileId { get; set; }

        /// <summary>
        /// A null checksum is left out of the JSON, so a file can be sent with only its id and
        /// size.
        /// </summary>
        [JsonProperty("checksumSha256", NullValueHandling = NullValueHandling.Ignore)]
        public string ChecksumSha256 { get; set; }

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }
    }

    /// <summary>
    /// The download estimate. The file counts are ints and the byte totals are longs.
    /// </summary>
    public sealed class CadWorkspaceEstimateResponse
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("totalFiles")]
        public int TotalFiles { get; set; }

        [JsonProperty("totalBytes")]
        public long TotalBytes { get; set; }

        [JsonProperty("alreadyLocalFiles")]
        public int AlreadyLocalFiles { get; set; }

        [JsonProperty("alreadyLocalBytes")]
        public long AlreadyLocalBytes { get; set; }

        [JsonProperty("downloadFiles")]
        public int DownloadFiles { get; set; }

        [JsonProperty("downloadBytes")]
        public long DownloadBytes { get; set; }

        /// <summary>
        /// Missing and Stale are kept as raw JToken values, not typed lists, so any JSON shape,
        /// including null, is accepted and readers must check the token type before using it.
        /// </summary>
        [JsonProperty("missing")]
        public Newtonsoft.Json.Linq.JToken Missing { get; set; }

        [JsonProperty("stale")]
        public Newtonsoft.Json.Linq.JToken Stale { get; set; }
    }

    /// <summary>
    /// The wrapper for a project list; only Items is mapped.
    /// </summary>
    public sealed class CadProjectListResponse
    {
        [JsonProperty("items")]
        public List<CadProjectInfo> Items { get; set; } = new List<CadProjectInfo>();
    }

    /// <summary>
    /// A project summary. Root ids, titles, description and preview fields are nullable or have no
    /// default, while the counts and sizes fall back to zero.
    /// </summary>
    public sealed class CadProjectInfo
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Nullable, so a project may have no root product.
        /// </summary>
        [JsonProperty("rootProductId")]
        public int? RootProductId { get; set; }

        [JsonProperty("rootVariantId")]
        public int? RootVariantId { get; set; }

        [JsonProperty("rootTitle")]
        public string RootTitle { get; set; }

        [JsonProperty("assembliesCount")]
        public int AssembliesCount { get; set; }

        [JsonProperty("modelFilesCount")]
        public int ModelFilesCount { get; set; }

        [JsonProperty("rootProducts")]
        public int RootProducts { get; set; }

        [JsonProperty("files")]
        public int Files { get; set; }

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        /// <summary>
        /// Unlike PreviewUpdatedAt, this is not nullable, so a missing value reads as 0.
        /// </summary>
        [JsonProperty("updatedAt")]
        public long UpdatedAt { get; set; }

        [JsonProperty("previewFileId")]
        public int? PreviewFileId { get; set; }

        [JsonProperty("previewDownloadUrl")]
        public string PreviewDownloadUrl { get; set; }

        [JsonProperty("previewMimeType")]
        public string PreviewMimeType { get; set; }

        [JsonProperty("previewUpdatedAt")]
        public long? PreviewUpdatedAt { get; set; }

        /// <summary>
        /// A nested list of roots. CadProjectRootsResponse returns the same element type under the
        /// key "items".
        /// </summary>
        [JsonProperty("roots")]
        public List<CadProjectRootInfo> Roots { get; set; } = new List<CadProjectRootInfo>();
    }

    public sealed class CadProjectRootsResponse
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("items")]
        public List<CadProjectRootInfo> Items { get; set; } = new List<CadProjectRootInfo>();
    }

    /// <summary>
    /// Lists where one product or variant is used. Success defaults to false, so a response that
    /// omits the key reads as unsuccessful.
    /// </summary>
    public sealed class CadNodeUsageResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("items")]
        public List<CadNodeUsageItem> Items { get; set; } = new List<CadNodeUsageItem>();
    }

    /// <summary>
    /// One place where the node is used: the project it belongs to, the root and parent it sits
    /// under, its depth and how many placements it has.
    /// </summary>
    public sealed class CadNodeUsageItem
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("projectTitle")]
        public string ProjectTitle { get; set; } = string.Empty;

        [JsonProperty("rootProductId")]
        public int? RootProductId { get; set; }

        [JsonProperty("rootVariantId")]
        public int? RootVariantId { get; set; }

        [JsonProperty("rootTitle")]
        public string RootTitle { get; set; }

        [JsonProperty("parentProductId")]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId")]
        public int? ParentVariantId { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("isProjectRoot")]
        public bool IsProjectRoot { get; set; }

        [JsonProperty("placements")]
        public int Placements { get; set; }

        [JsonProperty("hasModelFile")]
        public bool HasModelFile { get; set; }

        [JsonProperty("updatedAt")]
        public long UpdatedAt { get; set; }

        /// <summary>
        /// Defaults to true, so an entry without the key counts as shown in the catalog.
        /// </summary>
        [JsonProperty("displayInCatalog")]
        public bool DisplayInCatalog { get; set; } = true;
    }

    /// <summary>
    /// A project root entry, with sizes, preview data and its place in the hierarchy.
    /// </summary>
    public sealed class CadProjectRootInfo
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("variantTitle")]
        public string VariantTitle { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonProperty("origin")]
        public string Origin { get; set; } = string.Empty;

        [JsonProperty("files")]
        public int Files { get; set; }

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        [JsonProperty("updatedAt")]
        public long UpdatedAt { get; set; }

        [JsonProperty("previewFileId")]
        public int? PreviewFileId { get; set; }

        [JsonProperty("previewDownloadUrl")]
        public string PreviewDownloadUrl { get; set; }

        [JsonProperty("previewMimeType")]
        public string PreviewMimeType { get; set; }

        [JsonProperty("previewUpdatedAt")]
        public long? PreviewUpdatedAt { get; set; }

        [JsonProperty("isProjectRoot")]
        public bool IsProjectRoot { get; set; }

        [JsonProperty("rootProductId")]
        public int? RootProductId { get; set; }

        [JsonProperty("rootVariantId")]
        public int? RootVariantId { get; set; }

        [JsonProperty("parentProductId")]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId")]
        public int? ParentVariantId { get; set; }

        /// <summary>
        /// Defaults to true, like CadNodeUsageItem.DisplayInCatalog.
        /// </summary>
        [JsonProperty("displayInCatalog")]
        public bool DisplayInCatalog { get; set; } = true;
    }

    /// <summary>
    /// The wrapper for the assemblies of one project.
    /// </summary>
    public sealed class CadProjectAssembliesResponse
    {
        [JsonProperty("projectCode")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonProperty("items")]
        public List<CadProjectAssemblyInfo> Items { get; set; } = new List<CadProjectAssemblyInfo>();
    }

    /// <summary>
    /// One assembly row. It combines product and variant identity, hierarchy position, quantities,
    /// model file and preview data, and sizes.
    /// </summary>
    public sealed class CadProjectAssemblyInfo
    {
        [JsonProperty("productId")]
        public int ProductId { get; set; }

        [JsonProperty("variantId")]
        public int? VariantId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("variantCode")]
        public string VariantCode { get; set; } = string.Empty;

        [JsonProperty("variantTitle")]
        public string VariantTitle { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonProperty("origin")]
        public string Origin { get; set; } = string.Empty;

        /// <summary>
        /// "qty" and "quantity" are read into two separate properties. Nothing here merges them, so
        /// whichever key the server leaves out stays 0.
        /// </summary>
        [JsonProperty("qty")]
        public decimal Quantity { get; set; }

        [JsonProperty("quantity")]
        public decimal QuantityAlias { get; set; }

        [JsonProperty("placements")]
        public int Placements { get; set; }

        [JsonProperty("material")]
        public string Material { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("isProjectRoot")]
        public bool IsProjectRoot { get; set; }

        /// <summary>
        /// No initializer here, so a missing key reads as false. The DisplayInCatalog properties in
        /// CadNodeUsageItem and CadProjectRootInfo default to true instead.
        /// </summary>
        [JsonProperty("displayInCatalog")]
        public bool DisplayInCatalog { get; set; }

        [JsonProperty("rootProductId")]
        public int? RootProductId { get; set; }

        [JsonProperty("rootVariantId")]
        public int? RootVariantId { get; set; }

        [JsonProperty("parentProductId")]
        public int? ParentProductId { get; set; }

        [JsonProperty("parentVariantId")]
        public int? ParentVariantId { get; set; }

        [JsonProperty("depth")]
        public int Depth { get; set; }

        [JsonProperty("hasModelFile")]
        public bool HasModelFile { get; set; }

        /// <summary>
        /// Nullable, so an assembly without a model file has no id. HasModelFile is a separate flag
        /// and is not derived from this value.
        /// </summary>
        [JsonProperty("modelFileId")]
        public int? ModelFileId { get; set; }

        [JsonProperty("previewFileId")]
        public int? PreviewFileId { get; set; }

        [JsonProperty("previewDownloadUrl")]
        public string PreviewDownloadUrl { get; set; }

        [JsonProperty("previewMimeType")]
        public string PreviewMimeType { get; set; }

        [JsonProperty("previewUpdatedAt")]
        public long? PreviewUpdatedAt { get; set; }

        [JsonProperty("files")]
        public int Files { get; set; }

        [JsonProperty("byteSize")]
        public long ByteSize { get; set; }

        [JsonProperty("updatedAt")]
        public long UpdatedAt { get; set; }
    }

    /// <summary>
    /// One page of file records.
    /// </summary>
    public sealed class CadFileListResponse
    {
        /// <summary>
        /// Limit and Offset are read back from the response, not computed here.
        /// </summary>
        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }

        [JsonProperty("items")]
        public List<CadFileInfo> Items { get; set; } = new List<CadFileInfo>();
    }
}
