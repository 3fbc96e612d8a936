/*
 * Builds one PluginSettingsStore for a plugin name and passes settings loads and saves straight
 * through to it. CreateDefault is the only way to get an instance.
 */
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Settings;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// The add-in's access to its settings file (ApplicationData/&lt;pluginName&gt;/settings.json).
    /// </summary>
    public sealed class UnifiedAssistantService
    {
        private readonly PluginSettingsStore _settingsStore;

        /// <summary>
        /// Private, so a caller cannot supply its own store; it always gets the one CreateDefault
        /// builds from the plugin name.
        /// </summary>
        private UnifiedAssistantService(PluginSettingsStore settingsStore)
        {
            _settingsStore = settingsStore;
        }

        public static UnifiedAssistantService CreateDefault(string pluginName)
        {
            return new UnifiedAssistantService(new PluginSettingsStore(pluginName));
        }

        public PluginSettings LoadSettings()
        {
            return _settingsStore.Load();
        }

        public void SaveSettings(PluginSettings settings)
        {
            _settingsStore.Save(settings);
        }
    }
}
