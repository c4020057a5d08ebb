/*
 * Adds two Harmony postfixes to FloatSettingUI. For ModConfig's float cells only, they show values
 * with up to three decimals in invariant culture and rewire the input field to accept typed
 * decimals. The enabled flag is read on every postfix call, so changing it affects only cells
 * formatted or set up after the change.
 */
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace SomeTweaks.Features
{
    // Fixes ModConfig's float settings so their fields accept and display decimal input.
    internal static class ModConfigFloatFix
    {
        /// <summary>
        /// This stays null until Init binds it. IsTarget dereferences it, so binding must come
        /// before the patches below are applied.
        /// </summary>
        private static ConfigEntry<bool> s_enabled;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            ModConfigFloatFix.s_enabled = config.Bind("ModConfigFloatFix", "Enabled", true,
                "Lets ModConfig's decimal fields accept and display decimals (applies to the decimal settings of every mod).");
            harmony.Patch(
                original: AccessTools.Method(typeof(FloatSettingUI), "Setup"),
                postfix: new HarmonyMethod(typeof(ModConfigFloatFix), nameof(SetupPostfix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(FloatSettingUI), nameof(FloatSettingUI.GetFormattedString)),
                postfix: new HarmonyMethod(typeof(ModConfigFloatFix), nameof(FormatPostfix)));
        }

        /// <summary>
        /// This is compared with the exact runtime type name, so subclasses or renamed cell types
        /// are not matched.
        /// </summary>
        private const string ModConfigCellType = "BepInExFloat_SettingUI";

        // The UI component sits on a shared prefab, so we identify ModConfig's *float*
        // cells by type name.
        private static bool IsTarget(FloatSettingUI ui)
        {
            return ModConfigFloatFix.s_enabled.Value && ui != null && ui.GetType().Name == ModConfigCellType;
        }

        /// <summary>
        /// For example, 1.23456f gives "1.235", 2f gives "2", and 0.5f gives "0.5". Invariant
        /// culture always uses a dot.
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void FormatPostfix(FloatSettingUI __instance, float value, ref string __result)
        {
            // Results ending in "%" are left untouched, so percentage displays keep the original
            // formatting.
            if (ModConfigFloatFix.IsTarget(__instance) && __result != null && !__result.EndsWith("%"))
            {
                __result = ModConfigFloatFix.Format(value);
            }
        }

        private static void SetupPostfix(FloatSettingUI __instance, Setting setting, ISettingHandler settingHandler)
        {
            FloatSetting floatSetting;
            if (!ModConfigFloatFix.IsTarget(__instance) || (floatSetting = (setting as FloatSetting)) == null
                || floatSetting.GetDisplayType() != FloatSetting.DisplayType.Normal)
            {
                return;
            }

            var input = __instance.inputField;
            var slider = __instance.slider;

            input.SetTextWithoutNotify(ModConfigFloatFix.Format(floatSetting.Value));
            // This drops the runtime listeners that the original Setup attached, so only the
            // handler below writes to the setting.
            input.onValueChanged.RemoveAllListeners();
            input.onValueChanged.AddListener(str =>
            {
                // Text that fails to parse, such as "-", is ignored, and the slider and setting
                // keep their last valid value.
                if (ModConfigFloatFix.TryParse(str, out float value))
                {
                    slider.SetValueWithoutNotify(value);
                    floatSetting.SetValue(value, settingHandler, true);
                }
            });
            input.onEndEdit.RemoveAllListeners();
            // When editing ends, the field is redrawn from the stored value, so rejected or oddly
            // written text snaps back to the canonical form.
            input.onEndEdit.AddListener(_ => input.SetTextWithoutNotify(ModConfigFloatFix.Format(floatSetting.Value)));
        }

        private static bool TryParse(string str, out float value)
        {
            // "0,25" becomes "0.25", which parses to 0.25f. Null becomes an empty string, which
            // fails to parse.
            str = (str ?? "").Replace(',', '.').Trim();
            return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
