/*
 * Wraps one HttpClient that talks JSON and file streams to a single server, keeping a bearer
 * token, the current user and a cookie jar as shared mutable state. Auth methods (login, refresh,
 * logout, clear, base-URL change) rewrite that state, bump a version counter and push it to an
 * optional session store. The public JSON, download and upload entry points each try once and, on
 * a 401, call RefreshAsync and repeat the request a single time. All requests go through
 * CreateRequest and BuildUri, so relative paths resolve under the normalized base URL. Non-success
 * responses surface as EvdatraApiException, carrying the status and body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Integration
{
    public sealed class EvdatraApiClient : IDisposable
    {
        /// <summary>
        /// Total tries for a download that fails with a transient error; a 401 refresh-and-retry
        /// inside one attempt does not consume an extra try.
        /// </summary>
        private const int MaxDownloadAttempts = 3;
        private readonly AuthSessionStore _sessionStore;
        /// <summary>
        /// Shared by the handler, which sends and stores cookies on every request, and by the
        /// session store, which is given it on load and save; RefreshAsync carries no bearer
        /// header, so cookies are what it can send.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly HttpClientHandler _handler;
        private readonly HttpClient _httpClient;

        private Uri _baseUri;
        private string _accessToken = string.Empty;
        private AuthUser _currentUser;
        /// <summary>
        /// Incremented on every clear, logout, base-URL change and on any login or refresh that
        /// leaves a non-blank token, so a changed value means the session may differ from the one
        /// seen earlier.
        /// </summary>
        private int _sessionVersion;

        public EvdatraApiClient(string baseUrl, AuthSessionStore sessionStore = null)
        {
            // OR-ing adds TLS 1.2 without removing protocols already enabled; the setting is
            // process-wide, not limited to this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _sessionStore = sessionStore;
            _baseUri = new Uri(NormalizeBaseUrl(baseUrl), UriKind.Absolute);
            _handler = new HttpClientHandler
            {
                CookieContainer = _cookies,
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // The 30-minute timeout covers every call, JSON requests as well as large downloads
            // and uploads.
            _httpClient = new HttpClient(_handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };

            // With no store the client starts unauthorized; with one, the saved token and user for
            // this base URI are restored.
            var session = _sessionStore?.LoadSession(_baseUri, _cookies);
            _accessToken = session?.AccessToken ?? string.Empty;
            _currentUser = session?.User;
        }

        public bool IsAuthorized => !string.IsNullOrWhiteSpace(_accessToken);
        public AuthUser CurrentUser => _currentUser;
        public int SessionVersion => _sessionVersion;

        public void ClearSession()
        {
            _accessToken = string.Empty;
            _currentUser = null;
            _sessionVersion++;
            _sessionStore?.Clear();
        }

        public void SetBaseUrl(string baseUrl)
        {
            var nextUri = new Uri(NormalizeBaseUrl(baseUrl), UriKind.Absolute);
            // An unchanged normalized URI returns early, so the version is not bumped and the
            // session is not reloaded.
            if (_baseUri == nextUri)
            {
                return;
            }

            _baseUri = nextUri;
            _sessionVersion++;

            // Session tokens are server-specific; reload session for the new server.
            var session = _sessionStore?.LoadSession(_baseUri, _cookies);
            // Without a store, switching servers leaves the client with an empty token.
            _accessToken = session?.AccessToken ?? string.Empty;
            _currentUser = session?.User;
        }

        public async Task<AuthLoginResponse> LoginAsync(string login, string password, CancellationToken ct = default)
        {
            // authorize is false because no token exists yet; a non-success status throws before
            // any state is touched, so the previous session survives a failed login.
            var response = await SendJsonCoreAsync<AuthLoginRequest, AuthLoginResponse>(
                HttpMethod.Post,
                "/api/auth/login",
                new AuthLoginRequest
                {
                    Login = login,
                    Password = password
                },
                authorize: false,
                ct: ct).ConfigureAwait(false);

            _accessToken = response?.AccessToken ?? string.Empty;
            _currentUser = response?.User;

            if (!string.IsNullOrWhiteSpace(_accessToken))
            {
                _sessionVersion++;
            }

            // SaveSession is called whether or not a token came back.
            _sessionStore?.SaveSession(_baseUri, _cookies, _accessToken, _currentUser);
            return response;
        }

        public async Task<bool> RefreshAsync(CancellationToken ct = default)
        {
            // No Authorization header is attached, so the request relies on whatever cookies the
            // handler holds.
            using (var request = CreateRequest(HttpMethod.Post, "/api/auth/refresh", authorize: false))
            using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A rejected refresh drops the local session and clears the store, which makes
                    // the callers' retry paths rethrow the original 401.
                    _accessToken = string.Empty;
                    _currentUser = null;
                    _sessionStore?.Clear();
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(body))
                {
                    var refreshed = DeserializeResponse<AuthLoginResponse>(body);
                    // Fields missing from the refresh body keep their old values; a successful
                    // refresh with an empty body keeps the existing token and returns true only if
                    // that token is non-blank.
                    _accessToken = refreshed?.AccessToken ?? _accessToken;
                    _currentUser = refreshed?.User ?? _currentUser;
                }

                if (!string.IsNullOrWhiteSpace(_accessToken))
                {
                    _sessionVersion++;
                }
                _sessionStore?.SaveSession(_baseUri, _cookies, _accessToken, _currentUser);
                return !string.IsNullOrWhiteSpace(_accessToken);
            }
        }

        public async Task LogoutAsync(CancellationToken ct = default)
        {
            try
            {
                // The response status is ignored; only the local cleanup in finally matters.
                using (var request = CreateRequest(HttpMethod.Post, "/api/auth/logout", authorize: false))
                using (await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                {
                }
            }
            finally
            {
                // Runs even when the request fails or is cancelled, so the local session is always
                // cleared, while any exception still propagates.
                _accessToken = string.Empty;
                _currentUser = null;
                _sessionVersion++;
                _sessionStore?.Clear();
            }
        }

        public Task<TResponse> GetJsonAsync<TResponse>(string relativeOrAbsoluteUrl, CancellationToken ct = default)
        {
            return SendJsonAsync<object, TResponse>(HttpMethod.Get, relativeOrAbsoluteUrl, null, ct);
        }

        public Task<TResponse> PostJsonAsync<TRequest, TResponse>(string relativeOrAbsoluteUrl, TRequest payload, CancellationToken ct = default)
        {
            return SendJsonAsync<TRequest, TResponse>(HttpMethod.Post, relativeOrAbsoluteUrl, payload, ct);
        }

        /// <summary>
        /// Only one refresh and one retry are made; a second 401 from the retry propagates as its
        /// own exception, and a failed refresh rethrows the first 401 unchanged.
        /// </summary>
        public async Task<TResponse> SendJsonAsync<TRequest, TResponse>(
            HttpMethod method,
            string relativeOrAbsoluteUrl,
            TRequest payload,
            CancellationToken ct = default)
        {
            try
            {
                return await SendJsonCoreAsync<TRequest, TResponse>(method, relativeOrAbsoluteUrl, payload, authorize: true, ct: ct).ConfigureAwait(false);
            }
            catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshed = await RefreshAsync(ct).ConfigureAwait(false);
                if (!refreshed)
                {
                    throw;
                }

                return await SendJsonCoreAsync<TRequest, TResponse>(method, relativeOrAbsoluteUrl, payload, authorize: true, ct: ct).ConfigureAwait(false);
            }
        }

        public async Task DownloadAsync(string relativeOrAbsoluteUrl, string destinationPath, CancellationToken ct = default)
        {
            var attempt = 1;

            // The loop never ends without returning or throwing: on the third attempt the
            // transient filter is false, so any error propagates.
            while (attempt <= MaxDownloadAttempts)
            {
                try
                {
                    await DownloadCoreAsync(relativeOrAbsoluteUrl, destinationPath, ct).ConfigureAwait(false);
                    return;
                }
                catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A second DownloadCoreAsync failure here, 401 or transient, propagates
                    // directly, because an exception thrown inside a catch block is not handled by
                    // the sibling catch below.
                    var refreshed = await RefreshAsync(ct).ConfigureAwait(false);
                    if (!refreshed)
                    {
                        throw;
                    }

                    await DownloadCoreAsync(relativeOrAbsoluteUrl, destinationPath, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (IsTransientDownloadException(ex) && attempt < MaxDownloadAttempts && !ct.IsCancellationRequested)
                {
                    // Removes a partly written file so the next attempt starts clean.
                    TryDelete(destinationPath);
                    // Backoff grows linearly: 300 ms after the first failure, 600 ms after the
                    // second.
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct).ConfigureAwait(false);
                }

                attempt++;
            }
        }

        public async Task<TResponse> PostStreamAsync<TResponse>(
            string relativeOrAbsoluteUrl,
            string sourcePath,
            System.Collections.Generic.IDictionary<string, string> headers,
            CancellationToken ct = default)
        {
            try
            {
                return await PostStreamCoreAsync<TResponse>(relativeOrAbsoluteUrl, sourcePath, headers, ct).ConfigureAwait(false);
            }
            catch (EvdatraApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshed = await RefreshAsync(ct).ConfigureAwait(false);
                if (!refreshed)
                {
                    throw;
                }

                // PostStreamCoreAsync opens the source file afresh, so the retry uploads it from
                // the start rather than from a consumed stream.
                return await PostStreamCoreAsync<TResponse>(relativeOrAbsoluteUrl, sourcePath, headers, ct).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            _handler.Dispose();
        }

        /// <summary>
        /// Sends one JSON request and maps any non-success status to EvdatraApiException, keeping
        /// the status code and body so callers can filter on 401.
        /// </summary>
        private async Task<TResponse> SendJsonCoreAsync<TRequest, TResponse>(
            HttpMethod method,
            string relativeOrAbsoluteUrl,
            TRequest payload,
            bool authorize,
            CancellationToken ct)
        {
            // A null payload, as GetJsonAsync passes, leaves the request without content.
            using (var request = CreateRequest(method, relativeOrAbsoluteUrl, authorize))
            {
                if (payload != null)
                {
                    var json = JsonConvert.SerializeObject(payload);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new EvdatraApiException(response.StatusCode, body, "EVDATRA API error " + (int)response.StatusCode + ": " + body);
                    }

                    // For a string result the raw body is returned untouched, even when it is
                    // empty and even when it is not JSON.
                    if (typeof(TResponse) == typeof(string))
                    {
                        return (TResponse)(object)body;
                    }

                    // A blank body for any other type yields default, for example null for a class
                    // or 0 for an int.
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        return default(TResponse);
                    }

                    return DeserializeResponse<TResponse>(body);
                }
            }
        }

        private static TResponse DeserializeResponse<TResponse>(string body)
        {
            var root = JToken.Parse(body);
            // A top-level object with a "data" key is unwrapped, so {"data":{"id":5}} deserializes
            // from {"id":5}; any other JSON, arrays included, deserializes as a whole.
            if (root is JObject rootObject && rootObject.TryGetValue("data", out var dataToken))
            {
                return dataToken.ToObject<TResponse>();
            }

            return root.ToObject<TResponse>();
        }

        private async Task DownloadCoreAsync(string relativeOrAbsoluteUrl, string destinationPath, CancellationToken ct)
        {
            using (var request = CreateRequest(HttpMethod.Get, relativeOrAbsoluteUrl, authorize: true))
            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // On error the body is read as text so the exception can carry the server's
                    // message.
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new EvdatraApiException(response.StatusCode, body, "EVDATRA API download error " + (int)response.StatusCode + ": " + body);
                }

                var dir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = File.Create(destinationPath))
                {
                    await source.CopyToAsync(target, 81920, ct).ConfigureAwait(false);
                }
            }
        }

        private static bool IsTransientDownloadException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // Only these types count as transient; an EvdatraApiException for a 404 or 500 has no
            // inner exception and is therefore not retried.
            if (ex is IOException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                return true;
            }

            // Walks the inner-exception chain, so an exception wrapping an IOException two levels
            // down is still treated as transient.
            return IsTransientDownloadException(ex.InnerException);
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Delete failures are swallowed so the retry proceeds; File.Create will overwrite
                // the leftover file anyway.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private async Task<TResponse> PostStreamCoreAsync<TResponse>(
            string relativeOrAbsoluteUrl,
            string sourcePath,
            System.Collections.Generic.IDictionary<string, string> headers,
            CancellationToken ct)
        {
            using (var request = CreateRequest(HttpMethod.Post, relativeOrAbsoluteUrl, authorize: true))
            using (var stream = File.OpenRead(sourcePath))
            {
                request.Content = new StreamContent(stream);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                if (headers != null)
                {
                    foreach (var pair in headers)
                    {
                        // Entries with a blank name or value are skipped rather than sent empty.
                        if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                        {
                            continue;
                        }

                        // TryAddWithoutValidation returns false instead of throwing when a name
                        // belongs to content headers, so such entries are silently dropped.
                        request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                    }
                }

                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new EvdatraApiException(response.StatusCode, body, "EVDATRA API upload error " + (int)response.StatusCode + ": " + body);
                    }

                    // Unlike SendJsonCoreAsync, there is no string or blank-body shortcut; the
                    // body always goes through DeserializeResponse.
                    return DeserializeResponse<TResponse>(body);
                }
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string relativeOrAbsoluteUrl, bool authorize)
        {
            var uri = BuildUri(relativeOrAbsoluteUrl);
            var request = new HttpRequestMessage(method, uri);
            // Every request, downloads and uploads included, asks for JSON, which matters for the
            // error bodies.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The bearer header is added only when asked for and a token exists; an unauthorized
            // client sends the request bare and lets the server answer 401.
            if (authorize && !string.IsNullOrWhiteSpace(_accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }

            return request;
        }

        private Uri BuildUri(string relativeOrAbsoluteUrl)
        {
            Uri absolute;
            // Mono reads a rooted path such as "/api/cad/projects" as an absolute file URI, so
            // only http(s) counts as absolute here.
            if (Uri.TryCreate(relativeOrAbsoluteUrl, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return absolute;
            }

            var path = (relativeOrAbsoluteUrl ?? string.Empty).TrimStart('/');
            return new Uri(_baseUri, path);
        }

        private static string NormalizeBaseUrl(string baseUrl)
        {
            // One trailing slash, so that relative paths resolve below a server hosted under a
            // sub-path instead of replacing its last segment.
            var value = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            return (string.IsNullOrWhiteSpace(value) ? "https://cad-service.example" : value) + "/";
        }
    }

    public sealed class EvdatraApiException : Exception
    {
        public EvdatraApiException(HttpStatusCode statusCode, string responseBody, string message)
            : base(message)
        {
            StatusCode = statusCode;
            // A null body is stored as an empty string, so readers of ResponseBody need no null
            // check.
            ResponseBody = responseBody ?? string.Empty;
        }

        public HttpStatusCode StatusCode { get; }

        public string ResponseBody { get; }
    }
}
