/*
 * Adds postfixes to the pause menu main page's OnEnable and Start, which call PauseScrollBuilder
 * only while PauseMenuScroll.Active is true. Both call EnsureScrollWrapper before any other
 * builder call.
 */
using System;
using HarmonyLib;

namespace SomeTweaks.Features;

/// <summary>
/// Hooks the pause menu's main page so the scroll wrapper is built and kept
/// up to date whenever the page opens.
/// </summary>
[HarmonyPatch]
internal static class PauseMenuMainPagePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
    private static void OnEnable_Postfix(PauseMenuMainPage __instance)
    {
        // Any exception is logged instead of propagating out of the game's OnEnable.
        try
        {
            if (!PauseMenuScroll.Active)
            {
                return;
            }

            // OnEnable runs every time the page opens, so these calls repeat on each opening.
            PauseScrollBuilder.EnsureScrollWrapper(__instance);
            PauseScrollBuilder.OnMenuOpened(__instance);
            PauseScrollBuilder.ScheduleDeferredRefresh(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[PauseMenuScroll] OnEnable hook failed: {ex}");
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
    private static void Start_Postfix(PauseMenuMainPage __instance)
    {
        try
        {
            if (!PauseMenuScroll.Active)
            {
                return;
            }

            // Start runs once per page object, before its first frame update, and refreshes the
            // scroll state directly instead of deferring it.
            PauseScrollBuilder.EnsureScrollWrapper(__instance);
            PauseScrollBuilder.RefreshScrollState(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[PauseMenuScroll] Start hook failed: {ex}");
        }
    }
}
