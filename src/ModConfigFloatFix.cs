/*
 * Patches the game's FloatSettingUI so that ModConfig's float cells show and accept decimal
 * values. Init binds an on/off setting and adds two postfixes. SetupPostfix replaces the input
 * field's handlers after the game has set up a cell, and FormatPostfix rewrites the text the game
 * formats for a value. Both act only on cells whose runtime type name matches ModConfigCellType,
 * and they read the switch on every call.
 */
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace SomeTweaks.Features;

/// <summary>
/// ModConfig shows a decimal setting in an integer field: the float's decimals
/// are cut off and typed decimals are rounded away. This fixes it for every
/// decimal setting of every plugin (it can't be changed per mod). Percent
/// settings keep the percent display.
/// </summary>
internal static class ModConfigFloatFix
{
    /// <summary>
    /// Cells are recognized by this runtime type name alone. Any other FloatSettingUI, including
    /// the game's own settings, is left untouched.
    /// </summary>
    private const string ModConfigCellType = "BepInExFloat_SettingUI";

    private static ConfigEntry<bool> s_enabled;

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(
            "ModConfigFloatFix",
            "Enabled",
            true,
            "Lets ModConfig's decimal fields accept and display decimals (applies to the decimal settings of every mod).");

        harmony.Patch(
            original: AccessTools.Method(typeof(FloatSettingUI), nameof(FloatSettingUI.Setup)),
            postfix: new HarmonyMethod(typeof(ModConfigFloatFix), nameof(SetupPostfix)));

        harmony.Patch(
            original: AccessTools.Method(typeof(FloatSettingUI), "GetFormattedString"),
            postfix: new HarmonyMethod(typeof(ModConfigFloatFix), nameof(FormatPostfix)));
    }

    private static bool IsTarget(FloatSettingUI ui)
    {
        return s_enabled.Value && ui != null && ui.GetType().Name == ModConfigCellType;
    }

    private static string Format(float value)
    {
        // Writes up to three decimals with trailing zeros dropped and a dot in every locale: 2.5
        // gives "2.5", 3 gives "3", and 0.12345 gives "0.123".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static void FormatPostfix(FloatSettingUI __instance, float value, ref string __result)
    {
        // A result ending in % is a percent display and keeps the game's text.
        if (IsTarget(__instance) && __result is not null && !__result.EndsWith("%"))
        {
            __result = Format(value);
        }
    }

    private static void SetupPostfix(FloatSettingUI __instance, Setting setting, ISettingHandler settingHandler)
    {
        if (!IsTarget(__instance) || setting is not FloatSetting floatSetting)
        {
            return;
        }

        if (floatSetting.GetDisplayType() != FloatSetting.DisplayType.Default)
        {
            return; // a % field keeps the game path
        }

        TMPro.TMP_InputField input = __instance.inputField;
        UnityEngine.UI.Slider slider = __instance.slider;

        input.SetTextWithoutNotify(Format(floatSetting.Value));

        // The game's own listeners are removed first, so typed text is parsed only here.
        input.onValueChanged.RemoveAllListeners();
        input.onValueChanged.AddListener(str =>
        {
            if (TryParse(str, out float value))
            {
                slider.SetValueWithoutNotify(value);
                floatSetting.SetValue(value, settingHandler, true);
            }
        });

        input.onEndEdit.RemoveAllListeners();
        // When editing ends, the field shows the stored value again, so unparsable text reverts
        // and long decimals are cut to Format's three places.
        input.onEndEdit.AddListener(_ => input.SetTextWithoutNotify(Format(floatSetting.Value)));
    }

    private static bool TryParse(string str, out float value)
    {
        // A comma is read as the decimal mark: "1,5" becomes 1.5, while "1,000" becomes "1.000",
        // which parses as 1. Null becomes empty text, which fails to parse and leaves the setting
        // unchanged.
        str = (str ?? "").Replace(',', '.').Trim();
        return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
