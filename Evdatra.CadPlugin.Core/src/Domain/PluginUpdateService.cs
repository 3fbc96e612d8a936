using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Domain
{
    /// <summary>
    /// Reads the release manifest, downloads the package into the updates folder and stages it as
    /// the pending update that the updater installs. Files sit under
    /// LocalApplicationData/EVDATRA/CAD Plugin, beside the updater's logs folder.
    /// </summary>
    public sealed class PluginUpdateService
    {
        private const string PendingUpdateFileName = "pending-update.json";

        private readonly HttpClient _httpClient;
        private Uri _manifestUri;

        public PluginUpdateService(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public static string DefaultUpdatesRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVDATRA", "CAD Plugin", "updates");
        }

        /// <summary>
        /// The pending file sits in the updates root, where DownloadAndPrepareAsync writes it.
        /// </summary>
        public static string DefaultPendingUpdatePath()
        {
            return Path.Combine(DefaultUpdatesRoot(), PendingUpdateFileName);
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file's bytes.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns null when the manifest is not published (404, 410, 204 or an empty body); any
        /// other failure status throws. The URL is remembered so a relative downloadUrl resolves
        /// against it.
        /// </summary>
        public async Task<PluginUpdateManifest> TryReadManifestAsync(string url, CancellationToken ct = default)
        {
            using (var response = await _httpClient.GetAsync(url, ct).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.NotFound ||
                    response.StatusCode == HttpStatusCode.Gone ||
                    response.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Сервер обновлений вернул ошибку " + (int)response.StatusCode + " при чтении манифеста.");
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                _manifestUri = response.RequestMessage?.RequestUri ?? new Uri(url, UriKind.RelativeOrAbsolute);
                return JsonConvert.DeserializeObject<PluginUpdateManifest>(json);
            }
        }

        /// <summary>
        /// True only when both versions parse and the manifest's is higher. A leading "v" and any
        /// "-suffix" or "+metadata" are ignored; missing parts count as 0, so 1.2 equals 1.2.0.
        /// </summary>
        public bool IsNewerThanCurrent(string current, PluginUpdateManifest manifest)
        {
            var remote = ParseVersion(manifest?.Version);
            var local = ParseVersion(current);
            return remote != null && local != null && remote > local;
        }

        /// <summary>
        /// Downloads the package into updatesRoot, refuses it (deleting the file) when its byte size
        /// or SHA-256 differs from the manifest's, then writes the pending-update file in
        /// updatesRoot and returns what it wrote.
        /// </summary>
        public async Task<PendingPluginUpdate> DownloadAndPrepareAsync(
            PluginUpdateManifest manifest,
            string updatesRoot,
            CancellationToken ct = default)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                throw new InvalidOperationException("В манифесте обновления нет ссылки на пакет.");
            }

            // Joined to the manifest's URL rather than tested with Uri.TryCreate, which under Mono
            // takes "/path" for an absolute file URI. An absolute downloadUrl stays as it is.
            Uri downloadUri;
            if (_manifestUri != null && _manifestUri.IsAbsoluteUri)
            {
                downloadUri = new Uri(_manifestUri, manifest.DownloadUrl.Trim());
            }
            else if (!Uri.TryCreate(manifest.DownloadUrl.Trim(), UriKind.Absolute, out downloadUri))
            {
                throw new InvalidOperationException("Не удалось определить адрес пакета обновления: " + manifest.DownloadUrl);
            }

            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(manifest.FileName)
                ? Uri.UnescapeDataString(downloadUri.AbsolutePath)
                : manifest.FileName.Trim());
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "evdatra-cad-plugin-" + manifest.Version + ".msi";
            }

            Directory.CreateDirectory(updatesRoot);
            var packagePath = Path.Combine(updatesRoot, fileName);
            try
            {
                using (var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("Сервер обновлений вернул ошибку " + (int)response.StatusCode + " при скачивании пакета.");
                    }

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = File.Create(packagePath))
                    {
                        await source.CopyToAsync(target, 81920, ct).ConfigureAwait(false);
                    }
                }

                var byteSize = new FileInfo(packagePath).Length;
                if (manifest.ByteSize > 0 && byteSize != manifest.ByteSize)
                {
                    throw new InvalidOperationException("Размер пакета обновления не совпадает с манифестом: ожидалось " + manifest.ByteSize + ", получено " + byteSize + ".");
                }

                var sha256 = ComputeSha256(packagePath);
                if (!string.IsNullOrWhiteSpace(manifest.Sha256) &&
                    !string.Equals(sha256, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Контрольная сумма пакета обновления не совпадает с манифестом.");
                }

                var pending = new PendingPluginUpdate
                {
                    Version = manifest.Version,
                    Mandatory = manifest.Mandatory,
                    PackagePath = Path.GetFullPath(packagePath),
                    Sha256 = sha256,
                    CreatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                };
                File.WriteAllText(Path.Combine(updatesRoot, PendingUpdateFileName), JsonConvert.SerializeObject(pending, Formatting.Indented));
                return pending;
            }
            catch
            {
                TryDelete(packagePath);
                throw;
            }
        }

        private static Version ParseVersion(string value)
        {
            var text = (value ?? string.Empty).Trim().TrimStart('v', 'V');
            var end = text.IndexOfAny(new[] { '-', '+', ' ' });
            if (end >= 0)
            {
                text = text.Substring(0, end);
            }

            var parts = text.Split('.');
            if (text.Length == 0 || parts.Length > 4)
            {
                return null;
            }

            var numbers = new int[4];
            for (var index = 0; index < parts.Length; index++)
            {
                if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
                {
                    return null;
                }
            }

            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
