/*
 * Runs once when the plugin loads. It stores the logger where every feature can reach it and
 * creates one Harmony instance keyed by the plugin GUID. It then passes the config file to each
 * feature's Init in a fixed sequence, along with the Harmony instance for the features that patch
 * game methods. Each feature binds its own config entries and installs its own patches, so Plugin
 * keeps no other state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SomeTweaks.Features;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SomeTweaks
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SomeTweaks";
        public const string Name = "SomeTweaks";
        public const string Version = "1.1.0";

        /// <summary>
        /// Assigned first in Awake, before any Init call, so features can already log through
        /// Plugin.Log while they initialise.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(Guid);
            BackflipItemFix.Init(Config, _harmony);
            HeldItemSeeThrough.Init(Config, _harmony);
            EmoteTweaks.Init(Config, _harmony);
            GloomFix.Init(Config, _harmony);
            TrashBin.Init(Config);
            Vacuuka.Init(Config, _harmony);
            FallDamageIndicator.Init(Config);
            GazeOfCondor.Init(Config, _harmony);
            BalloonPop.Init(Config, _harmony);
            JoinCodeTweaks.Init(Config, _harmony);
            PauseMenuScroll.Init(Config, _harmony);
            VisibleWaterFall.Init(Config);
            RootsFix.Init(Config, _harmony);
            GuidebookFix.Init(Config, _harmony);
            AntiZookaFix.Init(Config, _harmony);
            RPCFloodFix.Init(Config, _harmony);
            ModConfigFloatFix.Init(Config, _harmony);
            CursorFix.Init(Config);
            AscentUIFix.Init(Config, _harmony);
            SceneSwitchFade.Init(Config, _harmony);
            StuckLoadFix.Init(Config, _harmony);
            MyBananaSupport.Init(Config, _harmony);
            Log.LogInfo($"{Name} {Version} loaded");
        }
    }
}
