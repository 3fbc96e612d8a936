/*
 * Checks how PluginSettingsStore normalizes UpdateManifestUrl when reading and writing
 * settings.json in a per-test folder under the user's application data. Old relative or
 * host-prefixed manifest paths are replaced with the default URL, and other URLs are trimmed. A
 * blank URL is replaced with the default on both save and load. Only a file read from disk with a
 * blank URL turns AutoCheckUpdates back on.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Settings;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Settings
{
    public class PluginSettingsStoreTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder and
        /// settings file.
        /// </summary>
        private readonly string _folderName = "evdatra-settings-" + Guid.NewGuid().ToString("N");
        private readonly PluginSettingsStore _store;

        public PluginSettingsStoreTests()
        {
            _store = new PluginSettingsStore(_folderName);
        }

        private string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _folderName, "settings.json");

        [Fact]
        public void LegacyRelativeManifestUrlIsReplaced()
        {
            // The legacy API path on its own is replaced with the default URL, while
            // AutoCheckUpdates=false is kept.
            File.WriteAllText(FilePath, "{ \"UpdateManifestUrl\": \"" + PluginSettings.LegacyApiUpdateManifestPath + "\", \"AutoCheckUpdates\": false }");
            var loaded = _store.Load();
            Assert.Equal(PluginSettings.DefaultUpdateManifestUrl, loaded.UpdateManifestUrl);
            Assert.False(loaded.AutoCheckUpdates);

            // The same legacy path behind a host is also recognised and replaced.
            File.WriteAllText(FilePath, "{ \"UpdateManifestUrl\": \"http://127.0.0.1:5000" + PluginSettings.LegacyApiUpdateManifestPath + "\" }");
            Assert.Equal(PluginSettings.DefaultUpdateManifestUrl, _store.Load().UpdateManifestUrl);

            // Any other URL is kept, with its surrounding spaces trimmed.
            File.WriteAllText(FilePath, "{ \"UpdateManifestUrl\": \" http://127.0.0.1:5000/manifest.json \" }");
            Assert.Equal("http://127.0.0.1:5000/manifest.json", _store.Load().UpdateManifestUrl);
        }

        [Fact]
        public void BlankManifestUrlTurnsAutoCheckBackOnOnlyForFileLoadedFromDisk()
        {
            // Save writes the default URL in place of a blank one and keeps AutoCheckUpdates off,
            // so reloading that file leaves it off.
            _store.Save(new PluginSettings { UpdateManifestUrl = " ", AutoCheckUpdates = false });
            var saved = JObject.Parse(File.ReadAllText(FilePath));
            Assert.Equal(PluginSettings.DefaultUpdateManifestUrl, (string)saved["UpdateManifestUrl"]);
            Assert.False((bool)saved["AutoCheckUpdates"]);
            Assert.False(_store.Load().AutoCheckUpdates);

            // A file with an empty URL, written without the store, loads with the default URL and
            // AutoCheckUpdates turned on. Other fields, such as ProjectCode, load as written.
            File.WriteAllText(FilePath, "{ \"UpdateManifestUrl\": \"\", \"AutoCheckUpdates\": false, \"ProjectCode\": \"PRJ-1\" }");
            var loaded = _store.Load();
            Assert.Equal(PluginSettings.DefaultUpdateManifestUrl, loaded.UpdateManifestUrl);
            Assert.True(loaded.AutoCheckUpdates);
            Assert.Equal("PRJ-1", loaded.ProjectCode);
        }
    }
}
