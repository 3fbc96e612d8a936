// Stands in for the EVDATRA product-data server: the auth, CAD and release routes that the CAD
// plug-in calls, with the state in CadStore. Start:
//   dotnet EvdatraServer.dll --urls http://127.0.0.1:5080 --seed seed.json [--releases <folder>] [--token-lifetime-seconds N]
using System.Text;
using Evdatra.CadPlugin.Core.Contracts;
using EvdatraServer;
using Newtonsoft.Json;

const string RefreshCookie = "evdatra_refresh";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = CadStore.MaxUploadBytes);
var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var releasesRoot = string.IsNullOrWhiteSpace(builder.Configuration["releases"]) ? null : Path.GetFullPath(builder.Configuration["releases"]);
var lifetimeSeconds = int.TryParse(builder.Configuration["token-lifetime-seconds"], out var seconds) && seconds > 0 ? seconds : 3600;
var store = new CadStore(SeedData.Load(seedPath), TimeSpan.FromSeconds(lifetimeSeconds));
var app = builder.Build();

// Refusals become {"code", "error"} bodies; every /api/cad route needs a live bearer token of a user with CAD rights.
app.Use(async (context, next) =>
{
    try
    {
        if (context.Request.Path.StartsWithSegments("/api/cad"))
        {
            var user = store.FindUserByAccessToken(BearerToken(context.Request))
                ?? throw new ApiError(401, "unauthorized", "Требуется вход в EVDATRA.");
            if (!user.CadAccess)
            {
                throw new ApiError(403, "cad_access_denied", "У пользователя " + user.Login + " нет прав CAD");
            }

            context.Items["user"] = user;
        }

        await next();
    }
    catch (ApiError error) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = error.Status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(JsonConvert.SerializeObject(new { code = error.Code, error = error.Message }));
    }
});

app.MapPost("/api/auth/login", async (HttpContext context) =>
{
    var (response, refreshToken) = store.Login(await ReadJson<AuthLoginRequest>(context.Request));
    context.Response.Cookies.Append(RefreshCookie, refreshToken, new CookieOptions { Path = "/api/auth", HttpOnly = true, SameSite = SameSiteMode.Strict });
    return Json(response);
});
app.MapPost("/api/auth/refresh", (HttpContext context) => Json(store.Refresh(context.Request.Cookies[RefreshCookie])));
app.MapPost("/api/auth/logout", (HttpContext context) =>
{
    store.Logout(context.Request.Cookies[RefreshCookie], BearerToken(context.Request));
    context.Response.Cookies.Delete(RefreshCookie, new CookieOptions { Path = "/api/auth" });
    return Results.NoContent();
});

app.MapGet("/api/cad/bootstrap", () => Json(store.Bootstrap()));
app.MapGet("/api/cad/projects", () => Json(store.ListProjects()));
app.MapGet("/api/cad/projects/{code}/roots", (string code) => Json(store.ListRoots(code)));
app.MapGet("/api/cad/projects/{code}/assemblies", (string code) => Json(store.ListAssemblies(code)));
app.MapGet("/api/cad/nodes/usage", (int productId, int? variantId) => Json(store.Usage(productId, variantId)));
app.MapPost("/api/cad/nodes/register", async (HttpRequest request) => Json(store.Register(await ReadJson<CadNodeRegisterRequest>(request))));
app.MapPost("/api/cad/sync", async (HttpContext context) =>
{
    var request = await ReadJson<CadSyncRequest>(context.Request);
    return request.Mode == "sync_direct_bom" ? Json(store.SyncDirectBom(request)) : Json(store.SyncNode(request));
});
app.MapPost("/api/cad/workspaces/by-products", async (HttpContext context) =>
{
    var request = await ReadJson<CadWorkspaceByProductsRequest>(context.Request);
    return Json(store.Workspace(request.ProjectCode, request.Items));
});
app.MapPost("/api/cad/workspaces/estimate", async (HttpRequest request) => Json(store.Estimate(await ReadJson<CadWorkspaceEstimateRequest>(request))));

app.MapGet("/api/cad/files/{productId:int}/latest", (int productId, string role, int? variantId) => Json(store.Latest(productId, role, variantId)));
app.MapGet("/api/cad/files/by-id/{fileId:int}/download", (int fileId) =>
{
    var (info, content) = store.GetFile(fileId);
    return Results.File(content, info.Role == "preview" ? "image/png" : "application/octet-stream", info.OriginalName);
});
app.MapPost("/api/cad/files/upload-stream", async (HttpContext context, int productId, int? variantId, string role, int? baseRevision, string originalName) =>
{
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var headers = context.Request.Headers;
    return Json(store.Upload(CurrentUser(context), productId, variantId, role, baseRevision, originalName,
        headers["x-evdatra-lock-token"].ToString(), headers["x-evdatra-checksum-sha256"].ToString(), body.ToArray()));
});

app.MapGet("/api/cad/locks", (int? productId, int? variantId, int? fileId) => Json(store.ListLocks(productId, variantId, fileId)));
app.MapPost("/api/cad/locks", async (HttpContext context, HttpRequest request) => Json(store.Acquire(CurrentUser(context), await ReadJson<CadLockRequest>(request))));
app.MapPost("/api/cad/locks/{lockId:int}/release", async (HttpContext context, int lockId) =>
    Json(store.Release(CurrentUser(context), lockId, await ReadJson<CadReleaseLockRequest>(context.Request, optional: true))));

// Release files (manifest.json and the package beside it) served as they lie under --releases,
// e.g. <releases>/evdatra-cad-plugin-solidworks/stable/manifest.json.
app.MapGet("/releases/{**path}", (string path) =>
{
    var full = releasesRoot == null ? null : Path.GetFullPath(Path.Combine(releasesRoot, path ?? string.Empty));
    if (full == null || !full.StartsWith(releasesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
    {
        return Results.NotFound();
    }

    return Results.File(full, full.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream", Path.GetFileName(full));
});

app.Run();

static string BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : string.Empty;
}

static SeedUser CurrentUser(HttpContext context) => (SeedUser)context.Items["user"];

static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8);

static async Task<T> ReadJson<T>(HttpRequest request, bool optional = false) where T : class, new()
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    T value = null;
    try
    {
        value = string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<T>(text);
    }
    catch (JsonException)
    {
    }

    return value ?? (optional ? new T() : throw new ApiError(400, "bad_request", "Тело запроса не является JSON нужного вида."));
}
