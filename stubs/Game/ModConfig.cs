// Stand-in for another plugin's (ModConfig's) float cell, a FloatSettingUI that keeps the base Setup and
// GetFormattedString.
namespace Zorro.Settings.UI
{
    public class BepInExFloat_SettingUI : FloatSettingUI { }
}
