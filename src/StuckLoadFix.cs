/*
 * One void prefix runs before both load entry points of LoadingScreenHandler; because it never
 * returns false, the requested load always runs after it. It acts only when the static loading
 * flag is still set but the handler no longer has an active loading screen. In that case it stops
 * the handler's coroutines, clears the flag and switches Photon's message queue back on before the
 * original method starts.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Fixes a vanilla bug that can leave the game unable to load any level.
    ///
    /// If the loading screen is destroyed before its load finishes (e.g. when the connection to
    /// the room is lost during a load), the loading state can stay set forever, and every later
    /// Load/LoadWithoutDisablingQueue call does nothing.
    ///
    /// When a new load is requested while loading is true but _lastActiveLoadingScreen is
    /// already null, the stale state is reset first so the new load can run.
    /// </summary>
    internal static class StuckLoadFix
    {
        private const string Section = "StuckLoadFix";

        private static ConfigEntry<bool> s_enabled;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "Fixes a vanilla bug: if the loading screen is closed while a load is still " +
                "running (e.g. when you lose the connection to the room during a loading screen), " +
                "the game keeps thinking that load is running and ignores every later load. When a " +
                "new load is requested in that state, the stale load is cleared first.");

            // One HarmonyMethod instance is shared by both patches, so both entry points get the
            // same check.
            HarmonyMethod prefix = new HarmonyMethod(typeof(StuckLoadFix), nameof(LoadPrefix));
            harmony.Patch(
                AccessTools.Method(typeof(LoadingScreenHandler), nameof(LoadingScreenHandler.Load)),
                prefix: prefix);
            harmony.Patch(
                AccessTools.Method(typeof(LoadingScreenHandler), nameof(LoadingScreenHandler.LoadWithoutDisablingQueue)),
                prefix: prefix);
        }

        private static void LoadPrefix(LoadingScreenHandler __instance)
        {
            // Normal case: when no load is marked as running, the prefix does nothing.
            if (!s_enabled.Value || !LoadingScreenHandler._loading)
            {
                return;
            }

            // A load that is still on screen is legitimate; leave it alone.
            if (__instance._lastActiveLoadingScreen != null)
            {
                return;
            }

            // Stop the abandoned load coroutine and reopen the message queue.
            __instance.StopAllCoroutines();
            LoadingScreenHandler._loading = false;
            // While IsMessageQueueRunning is false, Photon does not dispatch incoming messages; it
            // is switched back on here so the new load starts with messages flowing.
            PhotonNetwork.IsMessageQueueRunning = true;
            Plugin.Log.LogWarning(
                "[StuckLoadFix] The previous loading screen was destroyed before it finished. Reset the loading state so this load can run.");
        }
    }
}
