/*
 * Tests that AscentUIFix rewrites the text of every AscentUI, active or not, when the ascent is
 * synced or run settings are applied. It also tests that the feature does nothing when disabled,
 * or when a TinyTweaks plugin is loaded with its Fix Ascent Text entry on. The second test
 * registers such a plugin in the Chainloader. Before and after, it clears the feature's cached
 * lookup by reflection, because the feature resolves that plugin once per process. Both tests
 * reset the static ascent in finally, and the first also resets the custom-run flag, so later
 * tests start from ascent 0.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

namespace SomeTweaks.Tests
{
    /// <summary>
    /// Registered under the GUID the feature looks up, so its config can carry the Fix Ascent Text
    /// entry.
    /// </summary>
    [BepInPlugin("DalriRo.TinyTweaks", "TinyTweaks", "1.0.0")]
    public class TinyTweaksStandIn : BaseUnityPlugin { }

    [Collection("Plugin")]
    public class AscentUIFixTests
    {
        private readonly PluginFixture _plugin;
        public AscentUIFixTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Builds an AscentUI with its own text component, deactivated if asked, and returns that
        /// text for checking.
        /// </summary>
        private static TextMeshProUGUI Display(bool active)
        {
            var ui = new GameObject("Ascent", typeof(AscentUI)).GetComponent<AscentUI>();
            ui.text = ui.gameObject.AddComponent<TextMeshProUGUI>();
            ui.gameObject.SetActive(active);
            return ui.text;
        }

        [Fact]
        public void SyncAndRunSettingsRewriteEveryAscentDisplay()
        {
            EngineLoop.LoadScene("Test");
            var shown = Display(true);
            // The inactive display shows that the refresh also reaches objects that are not
            // active.
            var hidden = Display(false);
            var utils = new GameObject("GameUtils", typeof(GameUtils)).GetComponent<GameUtils>();
            try
            {
                utils.RPC_SyncAscent(4);
                Assert.Equal("Ascent 4", shown.text);
                Assert.Equal("Ascent 4", hidden.text);
                utils.ApplySerializedRunSettings(true);
                // Applying custom run settings replaces the ascent label with Custom Run.
                Assert.Equal("Custom Run", hidden.text);
            }
            finally { Ascents._currentAscent = 0; RunSettings.IsCustomRun = false; }
        }

        [Fact]
        public void NothingIsRefreshedWhenOffOrWhileTinyTweaksFixesTheText()
        {
            EngineLoop.LoadScene("Test");
            var text = Display(true);
            var utils = new GameObject("GameUtils", typeof(GameUtils)).GetComponent<GameUtils>();
            var enabled = _plugin.Entry<bool>("AscentUIFix", "Enabled");
            // The other plugin is looked up once per process, on the first refresh: forget that lookup.
            var fix = typeof(SomeTweaks.Plugin).Assembly.GetType("SomeTweaks.Features.AscentUIFix");
            void Forget()
            {
                // Resets both cached fields so the next refresh searches the Chainloader again;
                // without this, a lookup made earlier in the process would hide the plugin
                // registered here.
                fix.GetField("s_tinyResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                fix.GetField("s_tinyFixAscent", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            var tiny = new GameObject("TinyTweaks").AddComponent<TinyTweaksStandIn>();
            var tinyFix = tiny.Config.Bind("Ascent", "Fix Ascent Text", true);
            tinyFix.Value = true;
            // Adding its info to Chainloader.PluginInfos is what lets the feature find the plugin;
            // it is removed again in finally.
            Chainloader.PluginInfos[tiny.Info.Metadata.GUID] = tiny.Info;
            Forget();
            try
            {
                enabled.Value = false;
                utils.RPC_SyncAscent(3);
                // With the feature off nothing writes the text, so it stays empty.
                Assert.Equal("", text.text);

                enabled.Value = true;
                utils.RPC_SyncAscent(5);
                // On, but the other plugin's entry is true, so the text is left alone and the
                // feature logs the find.
                Assert.Equal("", text.text);
                Assert.Contains(_plugin.Log, l => l.StartsWith("[AscentUIFix] TinyTweaks' Fix Ascent Text found."));

                // No Forget here, so the cached lookup is kept and only the entry's value changes;
                // the rewrite comes back on the next sync.
                tinyFix.Value = false;
                utils.RPC_SyncAscent(6);
                Assert.Equal("Ascent 6", text.text);
            }
            finally
            {
                enabled.Value = true;
                Chainloader.PluginInfos.Remove(tiny.Info.Metadata.GUID);
                Forget();
                Ascents._currentAscent = 0;
            }
        }
    }
}
