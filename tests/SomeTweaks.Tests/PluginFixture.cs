/*
 * Loads the SomeTweaks plugin once for every test class in the "Plugin" collection and records
 * everything BepInEx logs. It starts from a freshly written config file. Tests read its config
 * entries through Entry.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace SomeTweaks.Tests
{
    /// <summary>Loads the plugin once, as the start does, from a fresh .cfg file; records its log.</summary>
    public sealed class PluginFixture
    {
        public PluginFixture()
        {
            var cfg = Path.Combine(Paths.ConfigPath, "SomeTweaks.cfg");
            // Deleting the old file makes the plugin write every entry with its default value.
            if (File.Exists(cfg)) File.Delete(cfg);
            // The listener is added before the plugin component exists, so the load messages are
            // captured too.
            BepInEx.Logging.Logger.Listeners.Add(new Recorder(Log));
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = (BaseUnityPlugin)manager.AddComponent(typeof(SomeTweaks.Plugin));
            // Registers the plugin's info in the chainloader's table as if it had loaded normally.
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
        }

        public BaseUnityPlugin Plugin { get; }
        public ConfigFile Config => Plugin.Config;
        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// Throws KeyNotFoundException naming section.key when the plugin never bound that entry or
        /// bound it with another type.
        /// </summary>
        public ConfigEntry<T> Entry<T>(string section, string key)
            => Config.TryGetEntry(section, key, out ConfigEntry<T> e) ? e : throw new KeyNotFoundException(section + "." + key);
    }

    internal sealed class Recorder : ILogListener
    {
        private readonly List<string> _lines;
        public Recorder(List<string> lines) { _lines = lines; }
        /// <summary>
        /// Events whose data is null are recorded as null lines.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => _lines.Add(eventArgs.Data?.ToString());
        public void Dispose() { }
    }

    /// <summary>
    /// xUnit creates one PluginFixture for every class marked [Collection("Plugin")] and runs those
    /// classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
}
