/*
 * Covers plugin-wide behaviour: loading writes a config section for each listed feature and logs
 * the version. It also checks that VisibleWaterFall turns on switched-off waterfall renderers in a
 * newly loaded scene, and that Loc picks strings by the game's current language. Config entries
 * and the static language are changed inside try/finally because every test in the collection
 * shares them.
 */
using System.IO;
using SomeTweaks.Features;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class PluginTests
    {
        private readonly PluginFixture _plugin;
        public PluginTests(PluginFixture plugin) { _plugin = plugin; }

        [Fact]
        public void LoadingBindsEverySectionAndLogsLoaded()
        {
            Assert.Contains("SomeTweaks 1.1.0 loaded", _plugin.Log);
            // Section headers are the config file lines that start with "[".
            var sections = File.ReadAllLines(_plugin.Config.ConfigFilePath).Where(l => l.StartsWith("[")).ToArray();
            foreach (var s in new[] { "AntiZookaFix", "AscentUIFix", "BackflipItemFix", "BalloonPop", "BiggerTrashBin", "CursorFix", "EmoteTweaks",
                         "FallDamageIndicator", "GazeOfCondor", "GloomFix", "GuidebookFix", "HeldItemSeeThrough", "JoinCode", "ModConfigFloatFix",
                         "MyBananaSupport", "PauseMenuScroll", "RootsFix", "RPCFloodFix", "SceneSwitchFade", "StuckLoadFix", "TrashBin", "Vacuuka",
                         "VisibleWaterFall" })
                Assert.Contains($"[{s}]", sections);
        }

        [Fact]
        public void VisibleWaterFallShowsSwitchedOffWaterfallsOfALoadedScene()
        {
            MeshRenderer waterfall = null, other = null;
            // The callback builds the scene's objects during the load, so the plugin's
            // scene-loaded handling sees them.
            EngineLoop.LoadScene("Level_1", () =>
            {
                var root = new GameObject("Map");
                waterfall = new GameObject("BigWATERFALL_03").AddComponent<MeshRenderer>();
                waterfall.transform.SetParent(root.transform);
                // The waterfall is switched off three ways: inactive object, disabled renderer and
                // forced rendering off.
                waterfall.gameObject.SetActive(false);
                waterfall.enabled = false;
                waterfall.forceRenderingOff = true;
                // A renderer not named as a waterfall, used to check that other disabled renderers
                // are left alone.
                other = new GameObject("Rock").AddComponent<MeshRenderer>();
                other.transform.SetParent(root.transform);
                other.enabled = false;
            });
            // The renderer is re-enabled and no longer forced off, although its object was left
            // inactive.
            Assert.True(waterfall.enabled);
            Assert.False(waterfall.forceRenderingOff);
            Assert.False(other.enabled);

            var enabled = _plugin.Entry<bool>("VisibleWaterFall", "Enabled");
            // With the feature off, a waterfall in the next loaded scene stays disabled.
            enabled.Value = false;
            try
            {
                EngineLoop.LoadScene("Level_2", () =>
                {
                    waterfall = new GameObject("Waterfall").AddComponent<MeshRenderer>();
                    waterfall.enabled = false;
                });
                Assert.False(waterfall.enabled);
            }
            finally { enabled.Value = true; }
        }

        [Fact]
        public void LocFollowsTheGameLanguageAndFallsBackToTheKeyName()
        {
            try
            {
                // Loc reads the static current language on each call, so switching it changes the
                // result at once.
                LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Japanese;
                Assert.Equal("風船", Loc.Get(Loc.Key.BalloonName));
                Assert.Equal("割る", Loc.Get(Loc.Key.BalloonInteract));
                LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
                Assert.Equal("Balloon", Loc.Get(Loc.Key.BalloonName));
                // A key with no entry falls back to the enum value's name, which for an undefined
                // value such as 99 is the number "99".
                Assert.Equal("99", Loc.Get((Loc.Key)99));
            }
            finally { LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English; }
        }
    }
}
