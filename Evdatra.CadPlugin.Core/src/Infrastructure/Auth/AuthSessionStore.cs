/*
 * Persists an authenticated session, made up of an access token, user and cookies, in a file under
 * the user's roaming application data folder. The token and each cookie value are encrypted with
 * Windows DPAPI for the current user. SaveSession collects cookies by probing several URIs under
 * the base URI, encrypts them and rewrites the file. LoadSession decrypts the file and adds the
 * cookies back to a CookieContainer. Reads never throw: a bad file gives an empty session, and a
 * bad cookie is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Infrastructure.Auth
{
    public sealed class AuthSessionStore
    {
        /// <summary>
        /// Static, so writes from every instance in the process are serialized; reads take no lock.
        /// </summary>
        private static readonly object FileWriteLock = new object();
        private readonly string _filePath;

        /// <summary>
        /// An empty or whitespace folder name falls back to the default. The folder is created at
        /// construction, so later writes need not create it.
        /// </summary>
        public AuthSessionStore(string appFolderName)
        {
            var folder = string.IsNullOrWhiteSpace(appFolderName) ? "Evdatra.CadPlugin" : appFolderName.Trim();
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            Directory.CreateDirectory(baseDir);
            _filePath = Path.Combine(baseDir, "auth-session.json");
        }

        /// <summary>
        /// Restores cookies only; the token and user that LoadSession returns are discarded.
        /// </summary>
        public void LoadCookies(Uri baseUri, CookieContainer container)
        {
            LoadSession(baseUri, container);
        }

        /// <summary>
        /// A null base URI, a null container or a missing file returns empty data without reading
        /// anything.
        /// </summary>
        public AuthSessionData LoadSession(Uri baseUri, CookieContainer container)
        {
            var result = new AuthSessionData();
            if (baseUri == null || container == null || !File.Exists(_filePath))
            {
                return result;
            }

            try
            {
                var raw = File.ReadAllText(_filePath);
                var wrapper = JsonConvert.DeserializeObject<AuthSessionFile>(raw);
                if (wrapper == null)
                {
                    return result;
                }

                // Unprotect returns an empty string on failure, so an undecryptable token becomes
                // empty instead of aborting the load.
                result.AccessToken = Unprotect(wrapper.ProtectedAccessToken);
                result.User = wrapper.User;
                foreach (var item in wrapper.Cookies ?? new List<AuthSessionCookie>())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.ProtectedValue))
                        {
                            continue;
                        }

                        var value = Unprotect(item.ProtectedValue);
                        if (string.IsNullOrEmpty(value))
                        {
                            continue;
                        }

                        // A missing path defaults to "/", and a missing domain falls back to the
                        // base URI's host.
                        var cookie = new Cookie(item.Name, value, string.IsNullOrWhiteSpace(item.Path) ? "/" : item.Path)
                        {
                            Domain = string.IsNullOrWhiteSpace(item.Domain) ? baseUri.Host : item.Domain,
                            HttpOnly = item.HttpOnly,
                            Secure = item.Secure
                        };
                        // Each cookie has its own catch, so one rejected cookie is dropped while
                        // the rest are still added.
                        container.Add(new Uri(baseUri, cookie.Path), cookie);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Any failure reading or parsing the file discards the result, even if it was
                // partly filled.
                return new AuthSessionData();
            }

            return result;
        }

        /// <summary>
        /// Writes an empty token and a null user, replacing any token and user stored before.
        /// </summary>
        public void SaveCookies(Uri baseUri, CookieContainer container)
        {
            SaveSession(baseUri, container, string.Empty, null);
        }

        /// <summary>
        /// The file is fully rewritten on each call; a null base URI or container writes nothing.
        /// </summary>
        public void SaveSession(Uri baseUri, CookieContainer container, string accessToken, AuthUser user)
        {
            if (baseUri == null || container == null)
            {
                return;
            }

            var file = new AuthSessionFile
            {
                ProtectedAccessToken = Protect(accessToken ?? string.Empty),
                User = user
            };
            foreach (Cookie cookie in CollectCookies(baseUri, container))
            {
                // Cookies with empty values are not saved, which matches LoadSession skipping
                // empty values.
                if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                {
                    continue;
                }

                file.Cookies.Add(new AuthSessionCookie
                {
                    Name = cookie.Name,
                    ProtectedValue = Protect(cookie.Value),
                    Domain = cookie.Domain,
                    Path = cookie.Path,
                    HttpOnly = cookie.HttpOnly,
                    Secure = cookie.Secure
                });
            }

            var json = JsonConvert.SerializeObject(file, Formatting.Indented);
            // Requests that refresh at the same moment each save; one write at a time keeps them
            // from failing each other on the shared file.
            lock (FileWriteLock)
            {
                File.WriteAllText(_filePath, json);
            }
        }

        /// <summary>
        /// GetCookies returns only cookies whose path matches the request URI, so several paths are
        /// probed to collect cookies scoped below the server URL's api or api/auth. A cookie seen
        /// by several probes is yielded once, keyed by name, domain and path, ignoring case.
        /// </summary>
        private static IEnumerable<Cookie> CollectCookies(Uri baseUri, CookieContainer container)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var probeUri in GetCookieProbeUris(baseUri))
            {
                CookieCollection cookies;
                try
                {
                    cookies = container.GetCookies(probeUri);
                }
                catch
                {
                    continue;
                }

                foreach (Cookie cookie in cookies)
                {
                    var key = cookie.Name + "|" + cookie.Domain + "|" + cookie.Path;
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    yield return cookie;
                }
            }
        }

        private static IEnumerable<Uri> GetCookieProbeUris(Uri baseUri)
        {
            yield return new Uri(baseUri, "/");
            yield return new Uri(baseUri, "api");
            yield return new Uri(baseUri, "api/auth/login");
            yield return new Uri(baseUri, "api/auth/refresh");
            yield return new Uri(baseUri, "api/auth/logout");
        }

        /// <summary>
        /// Errors while deleting are ignored, so a locked or read-only file can remain.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null is treated as empty and no extra entropy is used. CurrentUser scope means only the
        /// same Windows user can decrypt the value.
        /// </summary>
        private static string Protect(string value)
        {
            var plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
            byte[] entropy = null;
            var protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Null, invalid Base64 or a failed decryption all return an empty string.
        /// </summary>
        private static string Unprotect(string value)
        {
            try
            {
                var protectedBytes = Convert.FromBase64String(value ?? string.Empty);
                byte[] entropy = null;
                var plainBytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Shape of the JSON file; the token and cookie values are stored only in protected Base64
        /// form.
        /// </summary>
        private sealed class AuthSessionFile
        {
            [JsonProperty("protectedAccessToken")]
            public string ProtectedAccessToken { get; set; } = string.Empty;

            [JsonProperty("user")]
            public AuthUser User { get; set; }

            [JsonProperty("cookies")]
            public List<AuthSessionCookie> Cookies { get; set; } = new List<AuthSessionCookie>();
        }

        private sealed class AuthSessionCookie
        {
            [JsonProperty("name")]
            public string Name { get; set; } = string.Empty;

            [JsonProperty("protectedValue")]
            public string ProtectedValue { get; set; } = string.Empty;

            [JsonProperty("domain")]
            public string Domain { get; set; } = string.Empty;

            [JsonProperty("path")]
            public string Path { get; set; } = "/";

            [JsonProperty("httpOnly")]
            public bool HttpOnly { get; set; }

            [JsonProperty("secure")]
            public bool Secure { get; set; }
        }
    }

    /// <summary>
    /// Returned by LoadSession; an empty token means no usable session was restored.
    /// </summary>
    public sealed class AuthSessionData
    {
        public string AccessToken { get; set; } = string.Empty;

        public AuthUser User { get; set; }
    }
}
