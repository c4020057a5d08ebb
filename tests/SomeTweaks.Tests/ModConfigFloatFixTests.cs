/*
 * Tests BepInExFloat_SettingUI, a float setting cell that shows decimals and accepts a comma or a
 * dot as the separator. Cell builds a cell of the given type with its own input field and a
 * slider. The first test checks formatting, live parsing and the revert on invalid text. The
 * second shows that a Percent setting, the game's own FloatSettingUI and the mod cell with the
 * feature off all keep the game's format, in which 2.5 reads as "3".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class ModConfigFloatFixTests
    {
        private class PercentSetting : FloatSetting
        {
            /// <summary>
            /// A setting that reports the Percent display type, used to check that such cells keep
            /// the percent format.
            /// </summary>
            public override DisplayType GetDisplayType() => DisplayType.Percent;
        }

        private readonly PluginFixture _plugin;
        public ModConfigFloatFixTests(PluginFixture plugin) { _plugin = plugin; }

        private static T Cell<T>() where T : FloatSettingUI
        {
            var ui = new GameObject("Cell").AddComponent<T>();
            ui.inputField = new GameObject("Input").AddComponent<TMP_InputField>();
            ui.slider = new GameObject("Slider").AddComponent<Slider>();
            // A Unity Slider's maximum is 1 by default; raising it to 10 keeps values like 1.5
            // from being clamped.
            ui.slider.maxValue = 10f;
            return ui;
        }

        [Fact]
        public void ModConfigCellShowsAndTakesDecimals()
        {
            EngineLoop.LoadScene("Test");
            var ui = Cell<BepInExFloat_SettingUI>();
            Assert.Equal("2.5", ui.GetFormattedString(2.5f));
            var setting = new FloatSetting { Value = 2.25f };
            ui.Setup(setting, null);
            Assert.Equal("2.25", ui.inputField.text);
            // A comma is accepted as the decimal separator, and the setting and slider take the
            // value as soon as it is typed.
            ui.inputField.text = "1,5";
            Assert.Equal(1.5f, setting.Value);
            Assert.Equal(1.5f, ui.slider.value);
            // Text that is not a number is dropped when the field loses focus, and the field shows
            // the last valid value again.
            ui.inputField.text = "abc";
            ui.inputField.DeactivateInputField();
            Assert.Equal("1.5", ui.inputField.text);
            Assert.Equal(1.5f, setting.Value);
        }

        [Fact]
        public void PercentGameAndSwitchedOffCellsKeepTheGameFormat()
        {
            EngineLoop.LoadScene("Test");
            var percent = Cell<BepInExFloat_SettingUI>();
            percent.Setup(new PercentSetting { Value = 0.5f }, null);
            Assert.Equal("50%", percent.inputField.text);
            Assert.Equal("25%", percent.GetFormattedString(0.25f));
            // The game's own cell shows 2.5 as "3".
            Assert.Equal("3", Cell<FloatSettingUI>().GetFormattedString(2.5f));

            var enabled = _plugin.Entry<bool>("ModConfigFloatFix", "Enabled");
            enabled.Value = false;
            try { Assert.Equal("3", Cell<BepInExFloat_SettingUI>().GetFormattedString(2.5f)); }
            finally { enabled.Value = true; }
        }
    }
}
