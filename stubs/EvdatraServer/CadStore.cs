// Stands in for the EVDATRA product-data server: users, sessions, CAD products with their variants,
// BOM edges, file revisions and locks, all kept in memory for the life of the process.
using System.Security.Cryptography;
using System.Text;
using Evdatra.CadPlugin.Core.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvdatraServer;

/// <summary>
/// A refused request: the HTTP status and the body {"code", "error"} the clients read.
/// </summary>
public sealed class ApiError : Exception
{
    public ApiError(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}

public sealed class SeedData
{
    public List<SeedUser> Users { get; set; } = new();
    public List<SeedProject> Projects { get; set; } = new();

    public static SeedData Load(string path) => JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(path)) ?? new SeedData();
}

public sealed class SeedUser
{
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool CadAccess { get; set; }
}

/// <summary>
/// DesignationPrefix is the project's numbering policy ("EVD.KRN" gives EVD.KRN.1100.001); empty means none.
/// </summary>
public sealed class SeedProject
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; }
    public string DesignationPrefix { get; set; }
}

public sealed class CadStore
{
    public const long MaxUploadBytes = 512L * 1024 * 1024;
    public const int MaxWorkspaceItems = 50;
    private const int GroupCapacity = 999;

    private sealed class Session
    {
        public string RefreshToken = string.Empty;
        public SeedUser User;
        // Every access token issued in the session, with its expiry.
        public Dictionary<string, DateTime> AccessTokens = new();
    }

    private sealed class Product
    {
        public int Id;
        public string ProjectCode = string.Empty;
        public string Code = string.Empty;
        public string Name = string.Empty;
        public string DocumentType = string.Empty;
        public string LocalUid = string.Empty;
        public int? RegisteredParentId;
        public DateTime UpdatedUtc = DateTime.UtcNow;
        public List<Variant> Variants = new();
        public string Title => (Code + " " + Name).Trim();
    }

    private sealed class Variant
    {
        public int Id;
        public string Title = string.Empty;
        public string Configuration = string.Empty;
    }

    private sealed class BomState
    {
        public string Hash = string.Empty;
        public int Revision;
        public List<CadDirectBomChild> Children = new();
    }

    private sealed class StoredFile
    {
        public CadFileInfo Info;
        public byte[] Content;
        public DateTime UploadedUtc;
    }

    /// <summary>
    /// One product (and variant) reached from a closure start, with its first parent on the way.
    /// </summary>
    private sealed class ClosureNode
    {
        public Product Product;
        public int? VariantId;
        public int Depth;
        public decimal Quantity;
        public int Placements;
        public int? ParentProductId;
        public int? ParentVariantId;
    }

    private readonly object _sync = new();
    private readonly SeedData _seed;
    private readonly TimeSpan _tokenLifetime;
    private readonly List<Session> _sessions = new();
    private readonly List<Product> _products = new();
    private readonly Dictionary<string, BomState> _boms = new();
    private readonly List<StoredFile> _files = new();
    private readonly List<CadLockInfo> _locks = new();
    private int _nextProductId = 1000;
    private int _nextVariantId = 5000;
    private int _nextFileId = 1;
    private int _nextLockId = 1;

    public CadStore(SeedData seed, TimeSpan tokenLifetime)
    {
        _seed = seed;
        _tokenLifetime = tokenLifetime;
    }

    // ---- auth ----

    /// <summary>
    /// Starts a session: a refresh token for the cookie and an access token that expires after the lifetime.
    /// </summary>
    public (AuthLoginResponse Response, string RefreshToken) Login(AuthLoginRequest request)
    {
        lock (_sync)
        {
            var user = _seed.Users.FirstOrDefault(u => string.Equals(u.Login, request?.Login?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != request.Password)
            {
                throw new ApiError(401, "auth_invalid_credentials", "Неверный логин или пароль.");
            }

            var session = new Session { RefreshToken = NewToken(), User = user };
            _sessions.Add(session);
            return (IssueAccessToken(session), session.RefreshToken);
        }
    }

    /// <summary>
    /// A known refresh token gets a new access token; earlier ones keep working until they expire,
    /// so requests refreshing at the same moment do not invalidate each other.
    /// </summary>
    public AuthLoginResponse Refresh(string refreshToken)
    {
        lock (_sync)
        {
            var session = _sessions.FirstOrDefault(s => !string.IsNullOrEmpty(refreshToken) && s.RefreshToken == refreshToken)
                ?? throw new ApiError(401, "auth_refresh_invalid", "Сессия EVDATRA завершена. Войдите заново.");
            return IssueAccessToken(session);
        }
    }

    /// <summary>
    /// Drops the session found by the refresh cookie or by the access token, with both its tokens.
    /// </summary>
    public void Logout(string refreshToken, string accessToken)
    {
        lock (_sync)
        {
            _sessions.RemoveAll(s => (!string.IsNullOrEmpty(refreshToken) && s.RefreshToken == refreshToken)
                || (!string.IsNullOrEmpty(accessToken) && s.AccessTokens.ContainsKey(accessToken)));
        }
    }

    /// <summary>
    /// Null for a missing, unknown or expired access token.
    /// </summary>
    public SeedUser FindUserByAccessToken(string accessToken)
    {
        lock (_sync)
        {
            var session = _sessions.FirstOrDefault(s => !string.IsNullOrEmpty(accessToken) && s.AccessTokens.TryGetValue(accessToken, out var expires) && expires > DateTime.UtcNow);
            return session?.User;
        }
    }

    private AuthLoginResponse IssueAccessToken(Session session)
    {
        var token = NewToken();
        session.AccessTokens[token] = DateTime.UtcNow + _tokenLifetime;
        return new AuthLoginResponse { AccessToken = token, User = new AuthUser { Username = session.User.Login } };
    }

    public object Bootstrap() => new
    {
        permissions = new { cadRead = true, cadWrite = true, nodeRegister = true, locks = true },
        limits = new { maxUploadBytes = MaxUploadBytes, maxWorkspaceItems = MaxWorkspaceItems, accessTokenLifetimeSeconds = (int)_tokenLifetime.TotalSeconds },
        capabilities = new { nodeRegister = true, designationNumbering = true, syncDirectBom = true, workspacesByProducts = true, workspaceEstimate = true, uploadStream = true, locks = true, nodeUsage = true }
    };

    // ---- projects and catalog ----

    public CadProjectListResponse ListProjects()
    {
        lock (_sync)
        {
            var response = new CadProjectListResponse();
            foreach (var project in _seed.Projects)
            {
                var roots = RootsOf(project.Code).Select(p => ToRootInfo(project.Code, p)).ToList();
                var nodes = ProjectClosure(project.Code).Select(x => x.Node).ToList();
                var files = nodes.SelectMany(n => LatestFiles(n.Product.Id, n.VariantId)).GroupBy(f => f.Info.FileId).Select(g => g.First()).ToList();
                var first = roots.FirstOrDefault();
                response.Items.Add(new CadProjectInfo
                {
                    ProjectCode = project.Code,
                    Title = project.Title,
                    Description = project.Description,
                    RootProductId = first?.ProductId,
                    RootVariantId = first?.VariantId,
                    RootTitle = first?.ProductName,
                    AssembliesCount = ProjectAssemblies(project.Code).Count,
                    ModelFilesCount = files.Where(f => f.Info.Role == "model").Select(f => f.Info.ProductId).Distinct().Count(),
                    RootProducts = roots.Count,
                    Files = files.Count,
                    ByteSize = files.Sum(f => f.Info.ByteSize),
                    UpdatedAt = nodes.Select(n => ToUnixMs(n.Product.UpdatedUtc)).Concat(files.Select(f => ToUnixMs(f.UploadedUtc))).DefaultIfEmpty(0).Max(),
                    PreviewFileId = first?.PreviewFileId,
                    PreviewDownloadUrl = first?.PreviewDownloadUrl,
                    PreviewMimeType = first?.PreviewMimeType,
                    PreviewUpdatedAt = first?.PreviewUpdatedAt,
                    Roots = roots
                });
            }

            return response;
        }
    }

    public CadProjectRootsResponse ListRoots(string projectCode)
    {
        lock (_sync)
        {
            var project = RequireProject(projectCode);
            return new CadProjectRootsResponse { ProjectCode = project.Code, Items = RootsOf(project.Code).Select(p => ToRootInfo(project.Code, p)).ToList() };
        }
    }

    public CadProjectAssembliesResponse ListAssemblies(string projectCode)
    {
        lock (_sync)
        {
            var project = RequireProject(projectCode);
            var response = new CadProjectAssembliesResponse { ProjectCode = project.Code };
            foreach (var (node, root) in ProjectAssemblies(project.Code))
            {
                var files = LatestFiles(node.Product.Id, node.VariantId);
                var model = files.FirstOrDefault(f => f.Info.Role == "model");
                var preview = Preview(files);
                var variant = node.Product.Variants.FirstOrDefault(v => v.Id == node.VariantId);
                response.Items.Add(new CadProjectAssemblyInfo
                {
                    ProductId = node.Product.Id,
                    VariantId = node.VariantId,
                    Title = node.Product.Title,
                    ProductName = node.Product.Name,
                    VariantCode = node.Product.Code,
                    VariantTitle = variant?.Title,
                    Kind = node.Product.DocumentType,
                    Origin = "make",
                    Quantity = node.Quantity,
                    QuantityAlias = node.Quantity,
                    Placements = node.Placements,
                    IsProjectRoot = node.Depth == 0,
                    DisplayInCatalog = true,
                    RootProductId = root.Product.Id,
                    RootVariantId = root.VariantId,
                    ParentProductId = node.ParentProductId,
                    ParentVariantId = node.ParentVariantId,
                    Depth = node.Depth,
                    HasModelFile = model != null,
                    ModelFileId = model?.Info.FileId,
                    PreviewFileId = preview.Id,
                    PreviewDownloadUrl = preview.Url,
                    PreviewMimeType = preview.Mime,
                    PreviewUpdatedAt = preview.At,
                    Files = files.Count,
                    ByteSize = files.Sum(f => f.Info.ByteSize),
                    UpdatedAt = ToUnixMs(node.Product.UpdatedUtc)
                });
            }

            return response;
        }
    }

    /// <summary>
    /// The projects whose BOM (from their roots down) holds the product, or that the product was created in.
    /// </summary>
    public CadNodeUsageResponse Usage(int productId, int? variantId)
    {
        lock (_sync)
        {
            var product = RequireProduct(productId);
            var response = new CadNodeUsageResponse { Success = true, ProductId = productId, VariantId = variantId };
            foreach (var project in _seed.Projects)
            {
                var hit = ProjectClosure(project.Code).FirstOrDefault(x => x.Node.Product.Id == productId && VariantMatches(x.Node.VariantId, variantId));
                if (hit.Node == null && product.ProjectCode != project.Code)
                {
                    continue;
                }

                var node = hit.Node ?? new ClosureNode { Product = product, Depth = 0, ParentProductId = product.RegisteredParentId };
                response.Items.Add(new CadNodeUsageItem
                {
                    ProjectCode = project.Code,
                    ProjectTitle = project.Title,
                    RootProductId = hit.Root?.Product.Id,
                    RootVariantId = hit.Root?.VariantId,
                    RootTitle = hit.Root?.Product.Title,
                    ParentProductId = node.ParentProductId,
                    ParentVariantId = node.ParentVariantId,
                    Depth = node.Depth,
                    IsProjectRoot = hit.Node != null && node.Depth == 0,
                    Placements = node.Placements,
                    HasModelFile = LatestFiles(productId, variantId).Any(f => f.Info.Role == "model"),
                    UpdatedAt = ToUnixMs(product.UpdatedUtc),
                    DisplayInCatalog = true
                });
            }

            return response;
        }
    }

    // ---- nodes ----

    /// <summary>
    /// Returns the product already known by local uid or by code in the project; otherwise creates
    /// the product and its variant with a code given by the caller, taken from the parent's group
    /// or from the designation group, with the next running number.
    /// </summary>
    public CadNodeRegisterResponse Register(CadNodeRegisterRequest request)
    {
        lock (_sync)
        {
            var project = RequireProject(request.ProjectCode);
            var documentType = (request.DocumentType ?? string.Empty).Trim().ToLowerInvariant();
            if (request.CreationContext == "first_save" && documentType != "part" && documentType != "assembly")
            {
                throw new ApiError(400, "cad_first_save_document_type_unsupported", "Первое сохранение с выдачей обозначения поддержано только для деталей и сборок.");
            }

            var code = (request.Code ?? string.Empty).Trim();
            var existing = FindByLocalUid(request.LocalUid)
                ?? (code.Length > 0 ? _products.FirstOrDefault(p => p.ProjectCode == project.Code && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)) : null);
            if (existing != null)
            {
                if (string.IsNullOrEmpty(existing.LocalUid))
                {
                    existing.LocalUid = request.LocalUid ?? string.Empty;
                }

                return ToRegisterResponse(existing, ResolveVariant(existing, null, request.Configuration, request.VariantTitle), request.SuggestedFileName);
            }

            Product parent = null;
            if (request.ParentProductId.HasValue)
            {
                parent = _products.FirstOrDefault(p => p.Id == request.ParentProductId.Value)
                    ?? throw new ApiError(404, "cad_parent_not_found", "Родительская сборка не найдена: " + request.ParentProductId);
            }

            if (code.Length == 0)
            {
                code = IssueCode(project, string.IsNullOrWhiteSpace(request.ParentCode) ? parent?.Code : request.ParentCode.Trim(), request.DesignationGroupSegment);
            }

            var name = FirstNonEmpty(request.ProductName, request.Title, Path.GetFileNameWithoutExtension(request.SuggestedFileName ?? string.Empty), "Изделие");
            var product = CreateProduct(project.Code, code, name, documentType, request.LocalUid, request.Configuration, request.VariantTitle);
            product.RegisteredParentId = parent?.Id;
            return ToRegisterResponse(product, product.Variants[0], request.SuggestedFileName);
        }
    }

    /// <summary>
    /// Root node sync: the product is found by local uid, then by the node's ids; otherwise it is
    /// created in the project, as a root unless a parent is named. A configuration not seen before
    /// becomes a new variant.
    /// </summary>
    public CadSyncResponse SyncNode(CadSyncRequest request)
    {
        lock (_sync)
        {
            var project = RequireProject(request.ProjectCode);
            var node = request.Node ?? throw new ApiError(400, "cad_node_required", "Нет описания узла для синхронизации.");
            var product = FindByLocalUid(node.LocalUid)
                ?? (node.ProductId.HasValue ? _products.FirstOrDefault(p => p.Id == node.ProductId.Value) : null);
            Variant variant;
            if (product == null)
            {
                var name = FirstNonEmpty(node.Title, Path.GetFileNameWithoutExtension(node.FileName ?? string.Empty), "Изделие");
                product = CreateProduct(project.Code, string.Empty, name, (node.DocumentType ?? string.Empty).Trim().ToLowerInvariant(), node.LocalUid, node.Configuration, null);
                product.RegisteredParentId = request.ParentProductId;
                variant = product.Variants[0];
            }
            else
            {
                if (string.IsNullOrEmpty(product.LocalUid))
                {
                    product.LocalUid = node.LocalUid ?? string.Empty;
                }

                variant = ResolveVariant(product, node.VariantId, node.Configuration, null);
            }

            var rematched = node.ProductId.HasValue && (node.ProductId.Value != product.Id || (node.VariantId.HasValue && node.VariantId.Value != variant.Id));
            return new CadSyncResponse
            {
                ProductId = product.Id,
                VariantId = variant.Id,
                LocalUid = product.LocalUid,
                IdentityRematched = rematched,
                PreviousProductId = rematched ? node.ProductId : null,
                PreviousVariantId = rematched ? node.VariantId : null
            };
        }
    }

    /// <summary>
    /// Replaces the parent's direct children. A base hash that differs from the stored one is a
    /// conflict; a changed BOM raises the parent's revision.
    /// </summary>
    public CadDirectBomSyncResponse SyncDirectBom(CadSyncRequest request)
    {
        lock (_sync)
        {
            RequireProject(request.ProjectCode);
            var parent = RequireProduct(request.ParentProductId ?? 0);
            var children = request.Children ?? new List<CadDirectBomChild>();
            foreach (var child in children)
            {
                if (child.ProductId == parent.Id || !_products.Any(p => p.Id == child.ProductId))
                {
                    throw new ApiError(404, "cad_child_not_found", "Дочерний узел BOM не найден или совпадает с родителем: " + child.ProductId);
                }
            }

            var key = BomKey(parent.Id, request.ParentVariantId);
            if (!_boms.TryGetValue(key, out var state))
            {
                _boms[key] = state = new BomState();
            }

            if (!string.IsNullOrEmpty(state.Hash) && !string.IsNullOrEmpty(request.BaseBomHash)
                && !string.Equals(state.Hash, request.BaseBomHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiError(409, "cad_bom_conflict", "Состав сборки на сервере изменился после загрузки. Обновите сборку из EVDATRA.");
            }

            var previous = state.Hash;
            var hash = string.IsNullOrWhiteSpace(request.BomHash) ? Sha256Hex(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(children))) : request.BomHash.Trim();
            if (!string.Equals(previous, hash, StringComparison.OrdinalIgnoreCase))
            {
                state.Hash = hash;
                state.Children = children;
                state.Revision++;
                parent.UpdatedUtc = DateTime.UtcNow;
            }

            return new CadDirectBomSyncResponse { PreviousBomHash = string.IsNullOrEmpty(previous) ? null : previous, BomHash = state.Hash, ParentRevision = state.Revision };
        }
    }

    // ---- workspaces ----

    /// <summary>
    /// The BOM closure below each item: nodes, edges, the latest file of each role and the active
    /// locks. An item variant that the product does not have is ignored with a warning.
    /// </summary>
    public CadWorkspaceBatchResponse Workspace(string projectCode, List<CadWorkspaceItem> items)
    {
        lock (_sync)
        {
            var project = RequireProject(projectCode);
            var response = new CadWorkspaceBatchResponse { ProjectCode = project.Code };
            foreach (var item in RequireItems(items))
            {
                var product = RequireProduct(item.ProductId);
                var variantId = item.VariantId;
                if (variantId.HasValue && product.Variants.All(v => v.Id != variantId.Value))
                {
                    response.Warnings.Add("У изделия " + product.Id + " нет варианта " + variantId + ": взят состав изделия целиком.");
                    variantId = null;
                }

                var root = ToRootInfo(project.Code, product, variantId ?? product.Variants.FirstOrDefault()?.Id);
                response.Roots.Add(new CadWorkspaceRoot
                {
                    ProductId = root.ProductId, VariantId = root.VariantId, ProductName = root.ProductName, VariantTitle = root.VariantTitle,
                    Kind = root.Kind, Origin = root.Origin, PreviewFileId = root.PreviewFileId, PreviewDownloadUrl = root.PreviewDownloadUrl,
                    PreviewMimeType = root.PreviewMimeType, PreviewUpdatedAt = root.PreviewUpdatedAt
                });
                foreach (var node in Closure(product, variantId, response.Edges))
                {
                    if (!response.Nodes.Any(n => n.ProductId == node.Product.Id && n.VariantId == node.VariantId))
                    {
                        var preview = Preview(LatestFiles(node.Product.Id, node.VariantId));
                        response.Nodes.Add(new CadWorkspaceNode
                        {
                            ProductId = node.Product.Id, VariantId = node.VariantId, ParentVariantId = node.ParentVariantId,
                            ProductName = node.Product.Title, VariantTitle = node.Product.Variants.FirstOrDefault(v => v.Id == node.VariantId)?.Title,
                            Kind = node.Product.DocumentType, Origin = "make", Quantity = node.Quantity, Depth = node.Depth,
                            PreviewFileId = preview.Id, PreviewDownloadUrl = preview.Url, PreviewMimeType = preview.Mime, PreviewUpdatedAt = preview.At
                        });
                    }

                    response.Files.AddRange(LatestFiles(node.Product.Id, node.VariantId).Select(f => f.Info).Where(f => response.Files.All(x => x.FileId != f.FileId)));
                    response.Locks.AddRange(_locks.Where(l => l.Status == "active" && l.ProductId == node.Product.Id && response.Locks.All(x => x.LockId != l.LockId)));
                }
            }

            return response;
        }
    }

    /// <summary>
    /// Compares the closure's latest files with the local ones: a file id not held locally is
    /// missing, one held with another checksum (or size, when no checksum is known) is stale.
    /// </summary>
    public CadWorkspaceEstimateResponse Estimate(CadWorkspaceEstimateRequest request)
    {
        var workspace = Workspace(request.ProjectCode, request.Items);
        var local = (request.LocalFiles ?? new List<CadWorkspaceLocalFile>()).GroupBy(f => f.FileId).ToDictionary(g => g.Key, g => g.First());
        var missing = new JArray();
        var stale = new JArray();
        var response = new CadWorkspaceEstimateResponse { ProjectCode = workspace.ProjectCode };
        foreach (var file in workspace.Files)
        {
            response.TotalFiles++;
            response.TotalBytes += file.ByteSize;
            var entry = new JObject { ["fileId"] = file.FileId, ["productId"] = file.ProductId, ["role"] = file.Role, ["originalName"] = file.OriginalName, ["byteSize"] = file.ByteSize };
            if (!local.TryGetValue(file.FileId, out var held))
            {
                missing.Add(entry);
            }
            else if (string.IsNullOrEmpty(held.ChecksumSha256)
                ? held.ByteSize != file.ByteSize
                : !string.Equals(held.ChecksumSha256, file.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
            {
                stale.Add(entry);
            }
            else
            {
                response.AlreadyLocalFiles++;
                response.AlreadyLocalBytes += file.ByteSize;
                continue;
            }

            response.DownloadFiles++;
            response.DownloadBytes += file.ByteSize;
        }

        response.Missing = missing;
        response.Stale = stale;
        return response;
    }

    // ---- files ----

    public CadFileInfo Latest(int productId, string role, int? variantId)
    {
        lock (_sync)
        {
            RequireProduct(productId);
            return _files.Where(f => f.Info.ProductId == productId && (string.IsNullOrEmpty(role) || f.Info.Role == role) && VariantMatches(f.Info.VariantId, variantId))
                .OrderByDescending(f => f.Info.VariantId == variantId).ThenByDescending(f => f.Info.Revision).ThenByDescending(f => f.Info.FileId)
                .FirstOrDefault()?.Info
                ?? throw new ApiError(404, "cad_file_not_found", "Файл изделия " + productId + " с ролью '" + role + "' не найден.");
        }
    }

    public (CadFileInfo Info, byte[] Content) GetFile(int fileId)
    {
        lock (_sync)
        {
            var file = _files.FirstOrDefault(f => f.Info.FileId == fileId) ?? throw new ApiError(404, "cad_file_not_found", "Файл не найден: " + fileId);
            return (file.Info, file.Content);
        }
    }

    /// <summary>
    /// Stores a new revision. Every role but "preview" needs the caller's active lock whose token was
    /// sent; any role is refused while another user holds a lock on it. A base revision other than
    /// the latest is a conflict, and content equal to the latest revision adds none.
    /// </summary>
    public CadUploadResponse Upload(SeedUser user, int productId, int? variantId, string role, int? baseRevision, string originalName, string lockToken, string checksum, byte[] content)
    {
        lock (_sync)
        {
            var product = RequireProduct(productId);
            if (variantId.HasValue && product.Variants.All(v => v.Id != variantId.Value))
            {
                throw new ApiError(404, "cad_variant_not_found", "У изделия " + productId + " нет варианта " + variantId);
            }

            role = string.IsNullOrWhiteSpace(role) ? "model" : role.Trim().ToLowerInvariant();
            var foreign = _locks.FirstOrDefault(l => l.Status == "active" && l.LockedByUsername != user.Login && Overlaps(l, productId, variantId, "variant"));
            if (foreign != null)
            {
                throw new ApiError(423, "cad_locked", "Изделие взято в работу пользователем " + foreign.LockedByUsername + ".");
            }

            var own = _locks.FirstOrDefault(l => l.Status == "active" && !string.IsNullOrEmpty(lockToken) && l.LockToken == lockToken);
            if (role != "preview" && (own == null || own.LockedByUsername != user.Login || !Overlaps(own, productId, variantId, "variant")))
            {
                throw new ApiError(423, "cad_lock_required", "Нет активной блокировки изделия для загрузки файла. Сначала возьмите изделие в работу.");
            }

            var actual = Sha256Hex(content);
            if (!string.IsNullOrWhiteSpace(checksum) && !string.Equals(checksum.Trim(), actual, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiError(400, "cad_checksum_mismatch", "Контрольная сумма загруженного файла не совпадает с переданной.");
            }

            var latest = _files.Where(f => f.Info.ProductId == productId && f.Info.Role == role && VariantMatches(f.Info.VariantId, variantId))
                .OrderByDescending(f => f.Info.Revision).FirstOrDefault()?.Info;
            if (baseRevision.HasValue && baseRevision.Value != (latest?.Revision ?? 0))
            {
                throw new ApiError(409, "cad_revision_conflict", "Базовая ревизия " + baseRevision + " устарела: на сервере ревизия " + (latest?.Revision ?? 0) + ".");
            }

            if (latest != null && latest.ChecksumSha256 == actual)
            {
                return ToUploadResponse(latest, false, "Файл не изменился: новая ревизия не создана.");
            }

            var id = _nextFileId++;
            var name = string.IsNullOrWhiteSpace(originalName) ? "file_" + id : Path.GetFileName(originalName.Trim());
            var revision = (latest?.Revision ?? 0) + 1;
            var info = new CadFileInfo
            {
                FileId = id, ProductId = productId, VariantId = variantId, Role = role, Revision = revision, OriginalName = name,
                ChecksumSha256 = actual, ByteSize = content.LongLength, StoragePath = "products/" + productId + "/" + role + "/r" + revision + "/" + name,
                DownloadUrl = "/api/cad/files/by-id/" + id + "/download"
            };
            _files.Add(new StoredFile { Info = info, Content = content, UploadedUtc = DateTime.UtcNow });
            product.UpdatedUtc = DateTime.UtcNow;
            return ToUploadResponse(info, true, "Загружена ревизия " + revision + ".");
        }
    }

    // ---- locks ----

    public CadLockListResponse ListLocks(int? productId, int? variantId, int? fileId)
    {
        lock (_sync)
        {
            if (fileId.HasValue)
            {
                var file = GetFile(fileId.Value).Info;
                productId = file.ProductId;
                variantId ??= file.VariantId;
            }

            return new CadLockListResponse
            {
                Items = _locks.Where(l => l.Status == "active" && (!productId.HasValue || Overlaps(l, productId.Value, variantId, "variant"))).ToList()
            };
        }
    }

    /// <summary>
    /// Another user's lock over the same product or variant is a conflict; the caller's own lock of
    /// the same product, variant and scope is handed back.
    /// </summary>
    public CadLockInfo Acquire(SeedUser user, CadLockRequest request)
    {
        lock (_sync)
        {
            RequireProduct(request.ProductId);
            var scope = request.Scope == "variant" && request.VariantId.HasValue ? "variant" : "product";
            var active = _locks.Where(l => l.Status == "active" && Overlaps(l, request.ProductId, request.VariantId, scope)).ToList();
            var foreign = active.FirstOrDefault(l => l.LockedByUsername != user.Login);
            if (foreign != null)
            {
                throw new ApiError(409, "cad_lock_conflict", "Изделие уже взято в работу пользователем " + foreign.LockedByUsername + ".");
            }

            var own = active.FirstOrDefault(l => l.Scope == scope && l.VariantId == request.VariantId);
            if (own != null)
            {
                return own;
            }

            var info = new CadLockInfo
            {
                LockId = _nextLockId++, LockToken = NewToken(), ProductId = request.ProductId, VariantId = request.VariantId,
                Scope = scope, Status = "active", LockedByUsername = user.Login
            };
            _locks.Add(info);
            return info;
        }
    }

    /// <summary>
    /// The holder releases a lock; another user only with force. Releasing a released lock returns it as it is.
    /// </summary>
    public CadLockInfo Release(SeedUser user, int lockId, CadReleaseLockRequest request)
    {
        lock (_sync)
        {
            var info = _locks.FirstOrDefault(l => l.LockId == lockId) ?? throw new ApiError(404, "cad_lock_not_found", "Блокировка не найдена: " + lockId);
            if (info.Status == "active")
            {
                if (info.LockedByUsername != user.Login && request?.Force != true)
                {
                    throw new ApiError(403, "cad_lock_not_owner", "Блокировку держит пользователь " + info.LockedByUsername + ".");
                }

                info.Status = "released";
                info.ReleasedAt = DateTime.UtcNow;
            }

            return info;
        }
    }

    // ---- helpers ----

    private SeedProject RequireProject(string code)
    {
        return _seed.Projects.FirstOrDefault(p => string.Equals(p.Code, (code ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiError(404, "cad_project_not_found", "CAD-проект не найден: " + code);
    }

    private Product RequireProduct(int productId)
    {
        return _products.FirstOrDefault(p => p.Id == productId) ?? throw new ApiError(404, "cad_product_not_found", "Изделие не найдено: " + productId);
    }

    private static List<CadWorkspaceItem> RequireItems(List<CadWorkspaceItem> items)
    {
        if (items == null || items.Count == 0 || items.Count > MaxWorkspaceItems)
        {
            throw new ApiError(400, "cad_workspace_items_invalid", "Нужно от 1 до " + MaxWorkspaceItems + " изделий.");
        }

        return items;
    }

    private Product FindByLocalUid(string localUid)
    {
        return string.IsNullOrWhiteSpace(localUid) ? null : _products.FirstOrDefault(p => p.LocalUid == localUid.Trim());
    }

    private Product CreateProduct(string projectCode, string code, string name, string documentType, string localUid, string configuration, string variantTitle)
    {
        var product = new Product
        {
            Id = _nextProductId++, ProjectCode = projectCode, Code = code ?? string.Empty, Name = name.Trim(),
            DocumentType = string.IsNullOrEmpty(documentType) ? "part" : documentType, LocalUid = (localUid ?? string.Empty).Trim()
        };
        product.Variants.Add(new Variant { Id = _nextVariantId++, Configuration = configuration ?? string.Empty, Title = FirstNonEmpty(variantTitle, configuration, "Default") });
        _products.Add(product);
        return product;
    }

    /// <summary>
    /// The variant with the given id, else the one of the configuration, else a new one for a new
    /// configuration, else the first.
    /// </summary>
    private Variant ResolveVariant(Product product, int? variantId, string configuration, string title)
    {
        var variant = product.Variants.FirstOrDefault(v => v.Id == variantId)
            ?? product.Variants.FirstOrDefault(v => string.Equals(v.Configuration, configuration ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        if (variant == null && !string.IsNullOrWhiteSpace(configuration))
        {
            variant = new Variant { Id = _nextVariantId++, Configuration = configuration, Title = FirstNonEmpty(title, configuration) };
            product.Variants.Add(variant);
        }

        return variant ?? product.Variants[0];
    }

    /// <summary>
    /// "EVD.KRN.1100.001": the group comes from the parent's code (which must follow the project's
    /// prefix) or from the segment; the running number is the next free one in that group.
    /// </summary>
    private string IssueCode(SeedProject project, string parentCode, string groupSegment)
    {
        var prefix = (project.DesignationPrefix ?? string.Empty).Trim();
        if (prefix.Length == 0)
        {
            throw new ApiError(409, "cad_numbering_policy_required", "Для проекта " + project.Code + " не настроена политика нумерации CAD.");
        }

        string group;
        if (!string.IsNullOrWhiteSpace(parentCode))
        {
            var rest = parentCode.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase) ? parentCode.Substring(prefix.Length + 1).Split('.') : Array.Empty<string>();
            if (rest.Length != 2 || !IsDigits(rest[0]) || !IsDigits(rest[1]))
            {
                throw new ApiError(400, "cad_parent_code_invalid", "Обозначение родителя " + parentCode + " не соответствует политике " + prefix + ".<группа>.<номер>.");
            }

            group = rest[0];
        }
        else
        {
            group = (groupSegment ?? string.Empty).Trim();
            if (group.Length == 0)
            {
                throw new ApiError(400, "cad_designation_group_required", "Укажите группу обозначений.");
            }

            if (!IsDigits(group))
            {
                throw new ApiError(400, "cad_designation_group_invalid", "Группа обозначений должна состоять из цифр: " + group);
            }
        }

        var groupPrefix = prefix + "." + group + ".";
        var used = _products.Where(p => p.Code.StartsWith(groupPrefix, StringComparison.OrdinalIgnoreCase) && IsDigits(p.Code.Substring(groupPrefix.Length)))
            .Select(p => int.Parse(p.Code.Substring(groupPrefix.Length))).DefaultIfEmpty(0).Max();
        if (used >= GroupCapacity)
        {
            throw new ApiError(409, "cad_designation_group_exhausted", "В группе " + group + " закончились свободные обозначения.");
        }

        return groupPrefix + (used + 1).ToString("000");
    }

    private CadNodeRegisterResponse ToRegisterResponse(Product product, Variant variant, string suggestedFileName)
    {
        var extension = product.DocumentType switch
        {
            "assembly" => ".SLDASM",
            "part" => ".SLDPRT",
            "drawing" => ".SLDDRW",
            _ => Path.GetExtension(suggestedFileName ?? string.Empty)
        };
        var fileName = string.Concat(product.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c));
        return new CadNodeRegisterResponse
        {
            ProductId = product.Id, VariantId = variant.Id, CanonicalFileName = fileName + extension, Code = product.Code,
            ProductName = product.Name, Kind = product.DocumentType, Origin = "make"
        };
    }

    private static CadUploadResponse ToUploadResponse(CadFileInfo file, bool uploaded, string message) => new()
    {
        Uploaded = uploaded, FileId = file.FileId, ProductId = file.ProductId, VariantId = file.VariantId, Role = file.Role, Revision = file.Revision,
        ChecksumSha256 = file.ChecksumSha256, ByteSize = file.ByteSize, StoragePath = file.StoragePath, Message = message
    };

    /// <summary>
    /// The project's own products that no BOM of the project uses and that were not registered under a parent.
    /// </summary>
    private List<Product> RootsOf(string projectCode)
    {
        var usedAsChild = _boms.Where(b => _products.Any(p => p.ProjectCode == projectCode && b.Key.StartsWith(p.Id + "|")))
            .SelectMany(b => b.Value.Children).Select(c => c.ProductId).ToHashSet();
        return _products.Where(p => p.ProjectCode == projectCode && p.RegisteredParentId == null && !usedAsChild.Contains(p.Id)).ToList();
    }

    private List<(ClosureNode Node, ClosureNode Root)> ProjectClosure(string projectCode)
    {
        var result = new List<(ClosureNode, ClosureNode)>();
        foreach (var root in RootsOf(projectCode))
        {
            var nodes = Closure(root, root.Variants[0].Id, new List<CadWorkspaceEdge>());
            result.AddRange(nodes.Select(n => (n, nodes[0])));
        }

        return result;
    }

    private List<(ClosureNode Node, ClosureNode Root)> ProjectAssemblies(string projectCode)
    {
        return ProjectClosure(projectCode)
            .Where(x => x.Node.Product.DocumentType == "assembly" || _boms.Any(b => b.Key.StartsWith(x.Node.Product.Id + "|") && b.Value.Children.Count > 0))
            .GroupBy(x => BomKey(x.Node.Product.Id, x.Node.VariantId)).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Breadth-first walk over the unsuppressed BOM edges from the start; a null variant matches
    /// any. Each identity appears once, at its first depth, with the quantities of all edges into it.
    /// </summary>
    private List<ClosureNode> Closure(Product start, int? variantId, List<CadWorkspaceEdge> edges)
    {
        var nodes = new List<ClosureNode> { new() { Product = start, VariantId = variantId, Quantity = 1 } };
        for (var index = 0; index < nodes.Count; index++)
        {
            var parent = nodes[index];
            foreach (var bom in _boms.Where(b => b.Key.StartsWith(parent.Product.Id + "|")))
            {
                var bomVariant = bom.Key.EndsWith("|") ? (int?)null : int.Parse(bom.Key.Substring(bom.Key.IndexOf('|') + 1));
                if (!VariantMatches(bomVariant, parent.VariantId))
                {
                    continue;
                }

                foreach (var child in bom.Value.Children.Where(c => !c.Suppressed))
                {
                    if (!edges.Any(e => e.ParentProductId == parent.Product.Id && e.ParentVariantId == bomVariant && e.ProductId == child.ProductId && e.VariantId == child.VariantId))
                    {
                        edges.Add(new CadWorkspaceEdge { ParentProductId = parent.Product.Id, ParentVariantId = bomVariant, ProductId = child.ProductId, VariantId = child.VariantId, Quantity = child.Quantity });
                    }

                    var node = nodes.FirstOrDefault(n => n.Product.Id == child.ProductId && n.VariantId == child.VariantId);
                    if (node == null)
                    {
                        node = new ClosureNode
                        {
                            Product = _products.First(p => p.Id == child.ProductId), VariantId = child.VariantId, Depth = parent.Depth + 1,
                            ParentProductId = parent.Product.Id, ParentVariantId = bomVariant
                        };
                        nodes.Add(node);
                    }

                    node.Quantity += child.Quantity;
                    node.Placements++;
                }
            }
        }

        return nodes;
    }

    /// <summary>
    /// The newest revision of each role (and variant) among the product's files that fit the variant.
    /// </summary>
    private List<StoredFile> LatestFiles(int productId, int? variantId)
    {
        return _files.Where(f => f.Info.ProductId == productId && VariantMatches(f.Info.VariantId, variantId))
            .GroupBy(f => f.Info.Role + "|" + f.Info.VariantId)
            .Select(g => g.OrderByDescending(f => f.Info.Revision).First()).ToList();
    }

    private static (int? Id, string Url, string Mime, long? At) Preview(List<StoredFile> files)
    {
        var preview = files.FirstOrDefault(f => f.Info.Role == "preview");
        return preview == null ? default : (preview.Info.FileId, preview.Info.DownloadUrl, "image/png", ToUnixMs(preview.UploadedUtc));
    }

    private CadProjectRootInfo ToRootInfo(string projectCode, Product product, int? variantId = null)
    {
        variantId ??= product.Variants.FirstOrDefault()?.Id;
        var files = LatestFiles(product.Id, variantId);
        var preview = Preview(files);
        return new CadProjectRootInfo
        {
            ProductId = product.Id, VariantId = variantId, ProductName = product.Title,
            VariantTitle = product.Variants.FirstOrDefault(v => v.Id == variantId)?.Title, Kind = product.DocumentType, Origin = "make",
            Files = files.Count, ByteSize = files.Sum(f => f.Info.ByteSize), UpdatedAt = ToUnixMs(product.UpdatedUtc),
            PreviewFileId = preview.Id, PreviewDownloadUrl = preview.Url, PreviewMimeType = preview.Mime, PreviewUpdatedAt = preview.At,
            IsProjectRoot = product.ProjectCode == projectCode, RootProductId = product.Id, RootVariantId = variantId, DisplayInCatalog = true
        };
    }

    /// <summary>
    /// Whether a lock covers the product and variant: a product-scope lock, or a missing variant on
    /// either side, covers all of the product.
    /// </summary>
    private static bool Overlaps(CadLockInfo lockInfo, int productId, int? variantId, string scope)
    {
        return lockInfo.ProductId == productId
            && (lockInfo.Scope == "product" || scope == "product" || !lockInfo.VariantId.HasValue || !variantId.HasValue || lockInfo.VariantId == variantId);
    }

    private static bool VariantMatches(int? a, int? b) => !a.HasValue || !b.HasValue || a.Value == b.Value;

    private static string BomKey(int productId, int? variantId) => productId + "|" + variantId;

    private static bool IsDigits(string value) => value.Length > 0 && value.All(char.IsAsciiDigit);

    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    private static long ToUnixMs(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
