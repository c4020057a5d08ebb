/*
 * On Awake, the plugin stores its logger in the static Log used by the features and creates one
 * Harmony instance named by the plugin GUID. It then calls each feature's Init with the shared
 * config file, and also passes the Harmony instance to the features that patch game methods.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SomeTweaks.Features;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SomeTweaks;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "SomeTweaks";
    public const string Name = "SomeTweaks";
    public const string Version = "1.0.1";
    internal static ManualLogSource Log = null!;

    Harmony _harmony = null!;

    void Awake()
    {
        // This is set before any feature's Init, so every Plugin.Log call made from feature code
        // finds it assigned.
        Log = Logger;
        _harmony = new Harmony(Guid);
        FallDamageIndicator.Init(Config);
        JoinCodeTweaks.Init(Config, _harmony);
        GazeOfCondor.Init(Config, _harmony);
        TrashBin.Init(Config);
        BalloonPop.Init(Config, _harmony);
        Vacuuka.Init(Config, _harmony);
        EmoteTweaks.Init(Config, _harmony);
        GloomFix.Init(Config, _harmony);
        GuidebookFix.Init(Config, _harmony);
        ModConfigFloatFix.Init(Config, _harmony);
        AntiZookaFix.Init(Config, _harmony);
        VisibleWaterFall.Init(Config);
        CursorFix.Init(Config);
        BackflipItemFix.Init(Config, _harmony);
        PauseMenuScroll.Init(Config, _harmony);
        HeldItemSeeThrough.Init(Config, _harmony);
        Log.LogInfo($"{Name} {Version} loaded");
    }
}
