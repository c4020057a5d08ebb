using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SomeTweaks.Features
{
    // Makes the pause menu's button list scrollable when it doesn't fit.
    //   PauseMenuScroll.cs      - OnEnable hooks + init
    //   PauseScrollBuilder.cs   - restructuring + wheel/keyboard/gamepad scrolling
    internal static class PauseMenuScroll
    {
        private const string Section = "PauseMenuScroll";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> ScrollSensitivity;
        internal static ConfigEntry<bool> Inertia;
        internal static ConfigEntry<bool> ShowScrollbar;
        internal static ConfigEntry<bool> DebugLogging;

        internal const float MaxViewportScreenFraction = 0.8f;
        internal const float ScrollbarWidth = 8f;
        internal const bool ControllerFollow = true;
        // Extra padding when bringing the focused button into view.
        internal const float FocusPadding = 12f;

        internal static MonoBehaviour Host { get; private set; }

        public static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Makes the pause menu button list scrollable when it doesn't fit on screen. When off, the menu is not touched at all.");
            // Values below 2 or above 120 px are clamped by BepInEx's AcceptableValueRange.
            ScrollSensitivity = config.Bind(Section, "ScrollSensitivity", 24f, new ConfigDescription(
                "Scroll amount per mouse wheel notch (px).", new AcceptableValueRange<float>(2f, 120f)));
            Inertia = config.Bind(Section, "Inertia", false,
                "Keeps scrolling with momentum after a flick.");
            ShowScrollbar = config.Bind(Section, "ShowScrollbar", true,
                "Shows a thin scrollbar on the right edge while the list can scroll.");
            DebugLogging = config.Bind(Section, "DebugLogging", false,
                "Logs sizes and state every time the menu opens (for troubleshooting).");

            // Dedicated host (menu object can be destroyed at any time).
            var host = new GameObject("SomeTweaks.PauseMenuScroll");
            // Survives scene loads, so work run on Host outlives the pause menu object.
            UnityEngine.Object.DontDestroyOnLoad(host);
            Host = host.AddComponent<HostBehaviour>();

            harmony.PatchAll(typeof(PauseMenuMainPagePatches));
        }

        // Active only with the toggle on, and not when the standalone PauseMenuScroll.dll is installed.
        private static bool? s_standaloneLoaded;

        internal static bool Active
        {
            get
            {
                // Enabled is checked on every read, before the cached scan, so toggling it applies
                // from the next menu open.
                if (!Enabled.Value) return false;
                // The plugin scan runs once, on the first read with Enabled on, and its result is
                // cached. A plugin loaded later isn't noticed, and the warning is logged at most
                // once.
                if (!s_standaloneLoaded.HasValue)
                {
                    s_standaloneLoaded = false;
                    // Detected via the plugin instance type: renaming the DLL isn't enough to dodge this.
                    foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    {
                        if (plugin?.Instance == null) continue;
                        // Compares the plugin's assembly name, not its file name, against
                        // "PauseMenuScroll". Entries with no instance were skipped above.
                        if (plugin.Instance.GetType().Assembly.GetName().Name == Section)
                        {
                            s_standaloneLoaded = true;
                            Plugin.Log.LogWarning($"[{Section}] The standalone {Section}.dll is installed, so SomeTweaks' {Section} is disabled (remove the standalone mod to use the SomeTweaks version).");
                            break;
                        }
                    }
                }
                return !s_standaloneLoaded.Value;
            }
        }

        private sealed class HostBehaviour : MonoBehaviour { }
    }
}
