// Stand-in for the mod loader (BepInEx 5): the plugin base class and attribute, plugin infos, the loaded-plugin
// table, logging and the input wrapper. Configuration lives in Configuration.cs.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>
    /// The config folder is taken from the working directory here, while BepInEx places it under
    /// the game's root folder, which need not be the working directory.
    /// </summary>
    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
            // A new PluginInfo is always built here, while BepInEx 5 reuses the PluginInfo that
            // the chainloader has already registered under the plugin's GUID when one exists.
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Key state as the loader's input wrapper reports it; the start or a test sets it.</summary>
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; set; } = new KeyState();

        /// <summary>Keys held now; a key pressed this frame also reads as down until the next frame.</summary>
        public sealed class KeyState : IInputSystem
        {
            private readonly HashSet<KeyCode> m_held = new HashSet<KeyCode>();
            private readonly Dictionary<KeyCode, int> m_downFrame = new Dictionary<KeyCode, int>();
            private readonly Dictionary<KeyCode, int> m_upFrame = new Dictionary<KeyCode, int>();

            public void Press(KeyCode key) { if (m_held.Add(key)) m_downFrame[key] = Time.frameCount + 1; }
            public void Release(KeyCode key) { if (m_held.Remove(key)) m_upFrame[key] = Time.frameCount + 1; }
            public bool GetKey(KeyCode key) => m_held.Contains(key);
            public bool GetKeyDown(KeyCode key) => m_downFrame.TryGetValue(key, out var f) && f == Time.frameCount;
            public bool GetKeyUp(KeyCode key) => m_upFrame.TryGetValue(key, out var f) && f == Time.frameCount;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID; the loader (the start) registers each plugin it creates.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            foreach (var listener in Logger.Listeners) listener.LogEvent(this, e);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Writes every log event to the console, as the loader's console does.</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is printed here, Debug included, while BepInEx's console listener filters by
        /// its configured display level, which leaves Debug out by default.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
