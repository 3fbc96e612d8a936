/*
 * Wraps an API client with typed calls to the CAD endpoints for sync, node registration,
 * workspaces, projects, file upload and download, and locks. Every public operation goes through
 * WithBootstrapAsync, which first runs EnsureBootstrapAsync so that a bootstrap response exists
 * for the client's current session before the real request is built. The bootstrap response is
 * cached together with the session version it was fetched under, and it is fetched again once that
 * version changes. Methods that take a request object trim and check its project code in place, so
 * callers see the normalized value afterwards. Query strings are built one escaped fragment at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Contracts;
using Newtonsoft.Json;

namespace Evdatra.CadPlugin.Core.Integration
{
    /// <summary>
    /// Holds one cached bootstrap response in plain mutable fields with no locking, shared by every
    /// call made through this instance.
    /// </summary>
    public sealed class EvdatraCadClient
    {
        private readonly EvdatraApiClient _apiClient;
        /// <summary>
        /// Null until the first successful EnsureBootstrapAsync, and replaced whenever the session
        /// version moves on.
        /// </summary>
        private CadBootstrapResponse _bootstrap;
        /// <summary>
        /// The SessionVersion that _bootstrap was fetched under; EnsureBootstrapAsync reuses the
        /// cache only while the two values match.
        /// </summary>
        private int _bootstrapSessionVersion = -1;

        public EvdatraCadClient(EvdatraApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        public Task<CadSyncResponse> SyncNodeAsync(
            CadSyncRequest request,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The trimmed code is written back into the caller's request object, and a blank code
            // throws before any network call.
            request.ProjectCode = RequireProjectCode(request.ProjectCode);
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadSyncRequest, CadSyncResponse>("/api/cad/sync", request, ct),
                ct);
        }

        public Task<CadNodeRegisterResponse> RegisterNodeAsync(
            CadNodeRegisterRequest request,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.ProjectCode = RequireProjectCode(request.ProjectCode);
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadNodeRegisterRequest, CadNodeRegisterResponse>("/api/cad/nodes/register", request, ct),
                ct);
        }

        public Task<CadDirectBomSyncResponse> SyncDirectBomAsync(
            CadSyncRequest request,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.ProjectCode = RequireProjectCode(request.ProjectCode);
            // Turns a normal sync request into a direct-BOM sync by forcing the mode and clearing
            // Node; the caller's request object is changed too.
            request.Mode = "sync_direct_bom";
            request.Node = null;
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadSyncRequest, CadDirectBomSyncResponse>("/api/cad/sync", request, ct),
                ct);
        }

        public async Task<CadWorkspace> GetWorkspaceAsync(
            int productId,
            int? variantId,
            string projectCode,
            CancellationToken ct = default(CancellationToken))
        {
            // A single-product lookup reuses the batch endpoint with one item, so both calls get
            // the same validation and bootstrap handling.
            var batch = await GetWorkspaceByProductsAsync(new CadWorkspaceByProductsRequest
            {
                ProjectCode = RequireProjectCode(projectCode),
                Items = new List<CadWorkspaceItem>
                {
                    new CadWorkspaceItem { ProductId = productId, VariantId = variantId }
                }
            }, ct).ConfigureAwait(false);

            // If the batch has no root for this product, a placeholder root is built from the
            // requested ids so that Root is never null in the result.
            var root = batch.Roots.FirstOrDefault(r => r.ProductId == productId)
                       ?? new CadWorkspaceRoot { ProductId = productId, VariantId = variantId, ProductName = "product" };

            return new CadWorkspace
            {
                ProductId = root.ProductId,
                VariantId = root.VariantId ?? variantId,
                ProjectCode = batch.ProjectCode,
                Root = root,
                Nodes = batch.Nodes ?? new List<CadWorkspaceNode>(),
                Edges = batch.Edges ?? new List<CadWorkspaceEdge>(),
                Files = batch.Files ?? new List<CadFileInfo>(),
                Locks = batch.Locks ?? new List<CadLockInfo>(),
                Warnings = batch.Warnings ?? new List<string>()
            };
        }

        public Task<CadWorkspaceBatchResponse> GetWorkspaceByProductsAsync(
            CadWorkspaceByProductsRequest request,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.ProjectCode = RequireProjectCode(request.ProjectCode);
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadWorkspaceByProductsRequest, CadWorkspaceBatchResponse>("/api/cad/workspaces/by-products", request, ct),
                ct);
        }

        public Task<CadWorkspaceEstimateResponse> EstimateWorkspaceAsync(
            CadWorkspaceEstimateRequest request,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.ProjectCode = RequireProjectCode(request.ProjectCode);
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadWorkspaceEstimateRequest, CadWorkspaceEstimateResponse>("/api/cad/workspaces/estimate", request, ct),
                ct);
        }

        /// <summary>
        /// The only operation here that needs no project code.
        /// </summary>
        public Task<CadProjectListResponse> ListProjectsAsync(
            CancellationToken ct = default(CancellationToken))
        {
            return WithBootstrapAsync(
                () => _apiClient.GetJsonAsync<CadProjectListResponse>("/api/cad/projects", ct),
                ct);
        }

        public Task<CadProjectRootsResponse> ListProjectRootsAsync(
            string projectCode,
            CancellationToken ct = default(CancellationToken))
        {
            var code = RequireProjectCode(projectCode);
            return WithBootstrapAsync(
                () => _apiClient.GetJsonAsync<CadProjectRootsResponse>("/api/cad/projects/" + Uri.EscapeDataString(code) + "/roots", ct),
                ct);
        }

        public Task<CadProjectAssembliesResponse> ListProjectAssembliesAsync(
            string projectCode,
            CancellationToken ct = default(CancellationToken))
        {
            var code = RequireProjectCode(projectCode);
            return WithBootstrapAsync(
                () => _apiClient.GetJsonAsync<CadProjectAssembliesResponse>("/api/cad/projects/" + Uri.EscapeDataString(code) + "/assemblies", ct),
                ct);
        }

        public Task<CadNodeUsageResponse> GetNodeUsageAsync(
            int productId,
            int? variantId = null,
            CancellationToken ct = default(CancellationToken))
        {
            // Zero and negative product ids are rejected here, while a variant id of zero or less
            // is simply left out of the query.
            if (productId <= 0) throw new ArgumentOutOfRangeException(nameof(productId));
            var query = "?productId=" + Uri.EscapeDataString(productId.ToString());
            if (variantId.HasValue && variantId.Value > 0)
                query += AppendQuery(query, "variantId", variantId.Value.ToString());
            return WithBootstrapAsync(
                () => _apiClient.GetJsonAsync<CadNodeUsageResponse>("/api/cad/nodes/usage" + query, ct),
                ct);
        }

        public async Task<CadFileInfo> GetLatestFileAsync(
            int productId,
            string role,
            CancellationToken ct = default(CancellationToken))
        {
            return await GetLatestFileAsync(productId, role, null, ct).ConfigureAwait(false);
        }

        public async Task<CadFileInfo> GetLatestFileAsync(
            int productId,
            string role,
            int? variantId,
            CancellationToken ct = default(CancellationToken))
        {
            string query;
            try
            {
                // A null role is sent as an empty role parameter, "?role=", and not left out.
                query = "?role=" + Uri.EscapeDataString(role ?? string.Empty);
                if (variantId.HasValue && variantId.Value > 0)
                    query += AppendQuery(query, "variantId", variantId.Value.ToString());
                return await WithBootstrapAsync(
                    () => _apiClient.GetJsonAsync<CadFileInfo>("/api/cad/files/" + productId + "/latest" + query, ct),
                    ct).ConfigureAwait(false);
            }
            catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public Task<CadLockListResponse> ListLocksAsync(
            int? productId,
            int? variantId,
            int? fileId,
            CancellationToken ct = default(CancellationToken))
        {
            // Each filter is added only when it is positive, and the first one added gets the "?".
            // For example, productId 5 with fileId 9 gives "?productId=5&fileId=9", and with no
            // filters the bare collection path is used.
            var query = string.Empty;
            if (productId.HasValue && productId.Value > 0)
                query += AppendQuery(query, "productId", productId.Value.ToString());
            if (variantId.HasValue && variantId.Value > 0)
                query += AppendQuery(query, "variantId", variantId.Value.ToString());
            if (fileId.HasValue && fileId.Value > 0)
                query += AppendQuery(query, "fileId", fileId.Value.ToString());
            return WithBootstrapAsync(
                () => _apiClient.GetJsonAsync<CadLockListResponse>("/api/cad/locks" + query, ct),
                ct);
        }

        /// <summary>
        /// Unlike the other request-based methods, this one does no null or project-code check and
        /// sends the request as it is.
        /// </summary>
        public Task<CadLockInfo> AcquireLockAsync(CadLockRequest request, CancellationToken ct = default(CancellationToken))
        {
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadLockRequest, CadLockInfo>("/api/cad/locks", request, ct),
                ct);
        }

        public Task<CadLockInfo> ReleaseLockAsync(
            int lockId,
            string reason,
            bool force = false,
            CancellationToken ct = default(CancellationToken))
        {
            return WithBootstrapAsync(
                () => _apiClient.PostJsonAsync<CadReleaseLockRequest, CadLockInfo>(
                    "/api/cad/locks/" + lockId + "/release",
                    new CadReleaseLockRequest { Reason = reason, Force = force },
                    ct),
                ct);
        }

        public Task<CadUploadResponse> UploadStreamAsync(
            CadUploadStreamRequest request,
            string sourcePath,
            CancellationToken ct = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var query = string.Empty;
            // productId is always sent, even when it is zero, whereas variantId is sent only when
            // positive.
            query += AppendQuery(query, "productId", request.ProductId.ToString());
            if (request.VariantId.HasValue && request.VariantId.Value > 0)
                query += AppendQuery(query, "variantId", request.VariantId.Value.ToString());
            // The role defaults to "model" when none is given.
            query += AppendQuery(query, "role", request.Role ?? "model");
            // baseRevision is sent whenever it has a value, including zero, since only HasValue is
            // checked.
            if (request.BaseRevision.HasValue)
                query += AppendQuery(query, "baseRevision", request.BaseRevision.Value.ToString());
            if (!string.IsNullOrWhiteSpace(request.OriginalName))
                query += AppendQuery(query, "originalName", request.OriginalName);
            if (!string.IsNullOrWhiteSpace(request.UploadedFromMachine))
                query += AppendQuery(query, "uploadedFromMachine", request.UploadedFromMachine);

            // Keys are compared ignoring case, as HTTP header names are; AddHeader silently skips
            // blank values, so empty tokens or checksums are never sent.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddHeader(headers, "x-evdatra-lock-token", request.LockToken);
            AddHeader(headers, "x-evdatra-checksum-sha256", request.ChecksumSha256);
            if (request.Metadata != null)
                AddHeader(headers, "x-evdatra-metadata-json", SerializeHeaderJson(request.Metadata));
            if (request.ClientInfo != null)
                AddHeader(headers, "x-evdatra-client-info-json", SerializeHeaderJson(request.ClientInfo));

            return WithBootstrapAsync(
                () => _apiClient.PostStreamAsync<CadUploadResponse>("/api/cad/files/upload-stream" + query, sourcePath, headers, ct),
                ct);
        }

        public Task DownloadFileAsync(
            CadFileInfo file,
            string destinationPath,
            CancellationToken ct = default(CancellationToken))
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            // A server-supplied DownloadUrl takes precedence; the by-id route is built only when
            // it is blank.
            var url = !string.IsNullOrWhiteSpace(file.DownloadUrl)
                ? file.DownloadUrl
                : "/api/cad/files/by-id/" + file.FileId + "/download";
            return WithBootstrapAsync(
                () => _apiClient.DownloadAsync(url, destinationPath, ct),
                ct);
        }

        public Task DownloadUrlAsync(
            string relativeOrAbsoluteUrl,
            string destinationPath,
            CancellationToken ct = default(CancellationToken))
        {
            // Only a blank URL is rejected here; whether it is relative or absolute is left to the
            // API client's DownloadAsync.
            if (string.IsNullOrWhiteSpace(relativeOrAbsoluteUrl))
                throw new ArgumentException("Download URL is empty.", nameof(relativeOrAbsoluteUrl));
            return WithBootstrapAsync(
                () => _apiClient.DownloadAsync(relativeOrAbsoluteUrl, destinationPath, ct),
                ct);
        }

        /// <summary>
        /// Returns the cached response without fetching, so it is null until some call has run
        /// EnsureBootstrapAsync.
        /// </summary>
        public CadBootstrapResponse CurrentBootstrap => _bootstrap;

        public async Task<CadBootstrapResponse> EnsureBootstrapAsync(CancellationToken ct = default(CancellationToken))
        {
            // Refreshes the session first if it is not authorized; the result of this refresh is
            // not checked, and the bootstrap request below surfaces any failure.
            if (!_apiClient.IsAuthorized)
                await _apiClient.RefreshAsync(ct).ConfigureAwait(false);

            // The cache is valid only for the session it was fetched under; a refresh that bumps
            // SessionVersion forces a fresh bootstrap on the next call.
            if (_bootstrap != null && _bootstrapSessionVersion == _apiClient.SessionVersion)
                return _bootstrap;

            try
            {
                _bootstrap = await _apiClient.GetJsonAsync<CadBootstrapResponse>("/api/cad/bootstrap", ct).ConfigureAwait(false);
            }
            catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                if (!await _apiClient.RefreshAsync(ct).ConfigureAwait(false))
                    throw;
                _bootstrap = await _apiClient.GetJsonAsync<CadBootstrapResponse>("/api/cad/bootstrap", ct).ConfigureAwait(false);
            }

            // Recorded only after a successful fetch, so a failed fetch leaves the next call to
            // try again.
            _bootstrapSessionVersion = _apiClient.SessionVersion;

            return _bootstrap;
        }

        /// <summary>
        /// Taking a delegate instead of a started task means the HTTP request is not created until
        /// bootstrap has finished.
        /// </summary>
        private async Task<T> WithBootstrapAsync<T>(Func<Task<T>> action, CancellationToken ct)
        {
            await EnsureBootstrapAsync(ct).ConfigureAwait(false);
            return await action().ConfigureAwait(false);
        }

        private async Task WithBootstrapAsync(Func<Task> action, CancellationToken ct)
        {
            await EnsureBootstrapAsync(ct).ConfigureAwait(false);
            await action().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns just the next fragment and not the whole query: "" with role=model gives
        /// "?role=model", and "?role=model" with variantId=3 gives "&amp;variantId=3". Both the key
        /// and the value are escaped, and a null value becomes empty.
        /// </summary>
        private static string AppendQuery(string existingQuery, string key, string value)
        {
            return (string.IsNullOrEmpty(existingQuery) ? "?" : "&")
                + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Public and static so that callers can check a project code before building a request. It
        /// throws InvalidOperationException for null, empty or whitespace input, and otherwise
        /// returns the trimmed code.
        /// </summary>
        public static string RequireProjectCode(string projectCode)
        {
            var value = (projectCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("Выберите CAD-проект EVDATRA перед выполнением PDM-операции.");
            return value;
        }

        private static void AddHeader(IDictionary<string, string> headers, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                headers[key] = value;
        }

        private static string SerializeHeaderJson(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
            });
        }
    }
}
