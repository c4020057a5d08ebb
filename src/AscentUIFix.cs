/*
 * Forces every AscentUI in the scene to rebuild its text by invoking its private Start through
 * reflection. This happens after the ascent sync RPC and again after serialized run settings are
 * applied. Both Harmony postfixes funnel into Refresh. Refresh runs only when Enabled is on, Start
 * was found, and the matching option of the plugin with GUID TinyTweaksGuid is off. That plugin's
 * config entry is looked up once and cached, but its value is read fresh on every refresh.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Keeps the ascent display on the HUD in sync with the host's ascent after joining.
    ///
    /// Runs after RPC_SyncAscent and after ApplySerializedRunSettings and re-runs each ascent element's
    /// Start, so the game's own text is written with the current values.
    /// </summary>
    internal static class AscentUIFix
    {
        /// <summary>
        /// Section and key of the other plugin's ascent-text entry, matched against that plugin's
        /// own ConfigFile.
        /// </summary>
        private static readonly ConfigDefinition TinyFixAscent = new ConfigDefinition("Ascent", "Fix Ascent Text");

        private const string Section = "AscentUIFix";
        private const string TinyTweaksGuid = "DalriRo.TinyTweaks";
        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<bool> s_debugLog;
        private static MethodInfo s_start;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "Refreshes the ascent display on the HUD after the host sends the ascent and run settings, so it no longer shows a wrong ascent when you join a game in progress. Does nothing while TinyTweaks' \"Fix Ascent Text\" is on, so its own ascent text is used instead.");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs when the ascent display is refreshed.");

            // Looked up once. If AscentUI has no Start method, s_start stays null and Refresh
            // always returns early.
            s_start = AccessTools.Method(typeof(AscentUI), "Start");
            harmony.Patch(AccessTools.Method(typeof(GameUtils), nameof(GameUtils.RPC_SyncAscent)),
                postfix: new HarmonyMethod(typeof(AscentUIFix), nameof(SyncAscentPostfix)));
            harmony.Patch(AccessTools.Method(typeof(GameUtils), nameof(GameUtils.ApplySerializedRunSettings)),
                postfix: new HarmonyMethod(typeof(AscentUIFix), nameof(RunSettingsPostfix)));
        }

        private static void SyncAscentPostfix()
        {
            Refresh("ascent synced");
        }

        private static void RunSettingsPostfix()
        {
            Refresh("run settings applied");
        }

        private static bool s_tinyResolved;
        private static ConfigEntry<bool> s_tinyFixAscent;

        /// <summary>
        /// True while TinyTweaks' own "Fix Ascent Text" feature is on, in which case its ascent text is used
        /// and this fix stays out of the way.
        /// </summary>
        private static bool TinyTweaksFixesAscent()
        {
            // The lookup runs only once, on the first refresh. If the plugin isn't loaded or has
            // no such entry, s_tinyFixAscent stays null and this always returns false. The entry's
            // Value is read on each call, so toggling it later still takes effect.
            if (!s_tinyResolved)
            {
                s_tinyResolved = true;
                if (Chainloader.PluginInfos.TryGetValue(TinyTweaksGuid, out PluginInfo info) && info.Instance != null)
                    info.Instance.Config.TryGetEntry(TinyFixAscent, out s_tinyFixAscent);
                if (s_tinyFixAscent != null)
                    Plugin.Log.LogInfo("[AscentUIFix] TinyTweaks' Fix Ascent Text found. While it is on, its ascent text is used instead.");
            }
            return s_tinyFixAscent != null && s_tinyFixAscent.Value;
        }

        private static void Refresh(string reason)
        {
            if (!s_enabled.Value || s_start == null)
                return;
            if (TinyTweaksFixesAscent())
            {
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo("[AscentUIFix] Skipped (" + reason + "): TinyTweaks' Fix Ascent Text is on");
                return;
            }
            // Includes inactive objects, so HUD elements that are hidden at the time are refreshed
            // too. Elements with no text assigned are skipped.
            AscentUI[] all = UnityEngine.Object.FindObjectsByType<AscentUI>(FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            int count = 0;
            foreach (AscentUI ui in all)
            {
                if (ui == null || ui.text == null)
                    continue;
                try
                {
                    // Reflection wraps exceptions thrown inside Start in a
                    // TargetInvocationException, so the warning logs the inner exception when
                    // there is one. A failure on one element doesn't stop the others from
                    // refreshing.
                    s_start.Invoke(ui, null);
                    count++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[AscentUIFix] Failed to refresh the ascent display: " +
                                          (e.InnerException ?? e));
                }
            }
            if (s_debugLog.Value && count > 0)
                Plugin.Log.LogInfo($"[AscentUIFix] Refreshed {count} ascent display(s) ({reason}): ascent " +
                                   $"{Ascents._currentAscent}, custom run {RunSettings.IsCustomRun}");
        }
    }
}
