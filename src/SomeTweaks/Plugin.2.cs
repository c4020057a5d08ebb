/*
 * BepInEx entry point: it creates a Harmony instance keyed by the plugin GUID, lets each feature
 * bind its settings and install its patches, then applies all attribute-based patches in the
 * assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SomeTweaks.Features;

namespace SomeTweaks;

[BepInPlugin("SomeTweaks", "SomeTweaks", "1.0.1")]
public class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        Logger.LogInfo($"Plugin {GetType().FullName} is loaded!");
        Harmony harmony = new Harmony(Info.Metadata.GUID);
        GuidebookFix.Init(Config, harmony);
        GazeOfCondor.Init(Config, harmony);
        GloomFix.Init(Config, harmony);
        harmony.PatchAll();
    }
}
