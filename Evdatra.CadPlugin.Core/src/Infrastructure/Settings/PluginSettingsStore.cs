/*
 * Reads and writes plugin settings as indented JSON in settings.json under the roaming
 * application-data folder, and creates that folder when the store is built. Load returns defaults
 * when the file is missing, unreadable or invalid. Load and Save both pass settings through
 * Normalize, which replaces a blank or legacy update-manifest address with the default. For
 * settings read from disk, Normalize also turns on automatic update checks when both update fields
 * look absent.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Core.Infrastructure.Settings
{
    public sealed class PluginSettingsStore
    {
        private readonly string _filePath;

        public PluginSettingsStore(string appFolderName)
        {
            // A null, empty or whitespace name falls back to the fixed folder name, and any other
            // name is trimmed, so " Foo " becomes "Foo".
            var folderName = string.IsNullOrWhiteSpace(appFolderName) ? "Evdatra.CadPlugin" : appFolderName.Trim();
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                folderName);
            // CreateDirectory does nothing if the folder already exists, so Save can write without
            // checking for the folder itself.
            Directory.CreateDirectory(directory);
            _filePath = Path.Combine(directory, "settings.json");
        }

        public PluginSettings Load()
        {
            // Any exception, such as malformed JSON or an I/O error, falls through to the catch
            // and returns default settings, so Load never throws.
            try
            {
                if (!File.Exists(_filePath))
                {
                    return Normalize(new PluginSettings(), false);
                }

                var json = File.ReadAllText(_filePath);
                // Deserializing the JSON literal null yields null, hence the fallback object.
                var settings = JsonConvert.DeserializeObject<PluginSettings>(json) ?? new PluginSettings();
                return Normalize(settings, true);
            }
            catch
            {
                return Normalize(new PluginSettings(), false);
            }
        }

        public void Save(PluginSettings settings)
        {
            // Save normalizes with loadedFromDisk false, so it never forces AutoCheckUpdates on,
            // and write errors reach the caller.
            var json = JsonConvert.SerializeObject(Normalize(settings ?? new PluginSettings(), false), Formatting.Indented);
            File.WriteAllText(_filePath, json);
        }

        private static PluginSettings Normalize(PluginSettings settings, bool loadedFromDisk)
        {
            var value = settings ?? new PluginSettings();
            var manifestUrl = (value.UpdateManifestUrl ?? string.Empty).Trim();
            // Only settings read from disk that have both a blank URL and AutoCheckUpdates false
            // are treated as missing their update fields, and only then is auto-check switched on.
            var updateFieldsAreMissing = loadedFromDisk
                && string.IsNullOrWhiteSpace(manifestUrl)
                && !value.AutoCheckUpdates;

            // The match is case-insensitive, and it covers both the legacy path on its own and any
            // longer address ending in it; every such value is replaced by the default.
            if (string.IsNullOrWhiteSpace(manifestUrl)
                || string.Equals(manifestUrl, PluginSettings.LegacyApiUpdateManifestPath, StringComparison.OrdinalIgnoreCase)
                || manifestUrl.EndsWith(PluginSettings.LegacyApiUpdateManifestPath, StringComparison.OrdinalIgnoreCase))
            {
                value.UpdateManifestUrl = PluginSettings.DefaultUpdateManifestUrl;
            }
            else
            {
                value.UpdateManifestUrl = manifestUrl;
            }

            if (updateFieldsAreMissing)
            {
                value.AutoCheckUpdates = true;
            }

            return value;
        }
    }
}
