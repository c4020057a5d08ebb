using BepInEx.Configuration;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace SomeTweaks.Features;

/// Changes how the star layer on the Anti-zooka barrel is drawn. Its material projects the stars
/// from three directions (`_Triplanar2On`), which makes them appear to show through the barrel.
/// This switches the flag back to normal projection, or removes the layer by swapping its
/// `_Texture2` for a black texture. Vanilla restores the values the material had.
internal static class AntiZookaFix
{
    const string Section = "AntiZookaFix";
    const string MaterialName = "M_Scout_Star_Antizooka";
    public enum StarMode { Vanilla, UVProjection, RemoveStars }

    static ConfigEntry<StarMode> s_mode = null!;

    static readonly int Triplanar2On = Shader.PropertyToID("_Triplanar2On");
    static readonly int Texture2 = Shader.PropertyToID("_Texture2");

    static Material? s_material;
    static float s_origTriplanar;
    static Texture? s_origTexture;

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_mode = config.Bind(Section, "StarLayer", StarMode.UVProjection,
            "How the star layer on the Anti-zooka barrel is drawn.\n" +
            "Vanilla: unchanged (the stars are projected from 3 directions and appear to show through the barrel).\n" +
            "UVProjection: only the projection is changed back to normal (the stars become a pattern on the barrel).\n" +
            "RemoveStars: removes the star layer.\n" +
            "Can be changed while the game is running.");
        // Apply does nothing until a material has been captured, so a change made before any
        // Anti-zooka is enabled takes effect on the first OnEnable.
        s_mode.SettingChanged += (_, _) => Apply();
        harmony.Patch(AccessTools.Method(typeof(Action_Antizooka), nameof(Action_Antizooka.OnEnable)),
            postfix: new HarmonyMethod(typeof(AntiZookaFix), nameof(OnEnablePostfix)));
    }

    static void OnEnablePostfix(Action_Antizooka __instance)
    {
        // Only the first enabled Anti-zooka captures the material, so the recorded originals are
        // those of the untouched material and later instances never overwrite them.
        if (s_material != null) return;
        // true includes inactive child renderers.
        foreach (var rend in __instance.GetComponentsInChildren<Renderer>(true))
        {
            // Instancing renames the material ("(Instance)"), so match the base name.
            foreach (var mat in rend.sharedMaterials)
            {
                if (mat == null || !mat.name.StartsWith(MaterialName) || !mat.HasProperty(Triplanar2On)) continue;
                // This is a shared material, so every change below reaches all renderers using it,
                // not only this instance.
                s_material = mat;
                s_origTriplanar = mat.GetFloat(Triplanar2On);
                // null is recorded when the material has no _Texture2; Vanilla and UVProjection
                // then set that null back.
                s_origTexture = mat.HasProperty(Texture2) ? mat.GetTexture(Texture2) : null;
                Apply();
                return;
            }
        }
    }

    static void Apply()
    {
        if (s_material == null) return;
        switch (s_mode.Value)
        {
            case StarMode.Vanilla:
                s_material.SetFloat(Triplanar2On, s_origTriplanar);
                s_material.SetTexture(Texture2, s_origTexture);
                break;
            case StarMode.UVProjection:
                // 0 turns the three-direction projection off; RemoveStars also turns it off before
                // swapping the texture.
                s_material.SetFloat(Triplanar2On, 0f);
                s_material.SetTexture(Texture2, s_origTexture);
                break;
            case StarMode.RemoveStars:
                s_material.SetFloat(Triplanar2On, 0f);
                s_material.SetTexture(Texture2, Texture2D.blackTexture);
                break;
        }
    }
}
