/*
 * Changes how the star layer is drawn on two scout materials, with the mode chosen for each
 * material by a config enum. Each Target keeps the first matching material it sees and records
 * that material's original projection flag and star texture. It then writes the configured mode to
 * that material and to every other loaded material whose name starts with the same prefix. Capture
 * happens lazily from Harmony postfixes: the barrel material when an Action_Antizooka is enabled,
 * and the outfit material whenever player customization data or a dummy's costume changes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Peak;
using UnityEngine;
using Zorro.Core;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Fixes the star layer (_Texture2) on the Anti-zooka barrel (and the Starboy Fit), which is seen through
    /// it because it's projected from 3 directions instead of being read like a normal surface.
    ///
    /// UVProjection switches _Triplanar2On off, so the star layer becomes a pattern on the surface.
    /// RemoveStars also replaces the star texture with a black one.
    /// </summary>
    internal static class AntiZookaFix
    {
        public enum StarMode
        {
            Vanilla,
            UVProjection,
            RemoveStars
        }

        /// <summary>
        /// Per-material state. Mode is bound in Init before any patch can fire. The Orig fields are
        /// read once from the captured material and are reused for every copy the prefix matches.
        /// </summary>
        private sealed class Target
        {
            public readonly string MaterialName;
            public ConfigEntry<StarMode> Mode;
            public Material Material;
            public float OrigTriplanar;
            public Texture OrigTexture;

            public Target(string materialName)
            {
                MaterialName = materialName;
            }

            /// <summary>
            /// Returns false once a material is already held, so only the first match is captured.
            /// The prefix test also matches instanced copies, whose names Unity extends with
            /// "(Instance)". Requiring _Triplanar2On skips materials whose shader has no such
            /// property.
            /// </summary>
            public bool TryCapture(Material m)
            {
                if (Material != null || m == null || !m.name.StartsWith(MaterialName) || !m.HasProperty(Triplanar2On))
                    return false;
                Material = m;
                OrigTriplanar = m.GetFloat(Triplanar2On);
                OrigTexture = m.HasProperty(Texture2) ? m.GetTexture(Texture2) : null;
                Apply();
                return true;
            }

            /// <summary>
            /// Does nothing before capture. After capture it rewrites the captured material, then
            /// scans all loaded materials, including assets and inactive ones, so that copies made
            /// from it get the same mode.
            /// </summary>
            public void Apply()
            {
                if (Material == null)
                    return;
                Set(Material);
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != Material && m.name.StartsWith(MaterialName) && m.HasProperty(Triplanar2On))
                        Set(m);
            }

            /// <summary>
            /// Every mode writes both properties, so switching back to Vanilla puts the captured
            /// material's recorded originals onto every matched copy.
            /// </summary>
            private void Set(Material m)
            {
                switch (Mode.Value)
                {
                    case StarMode.Vanilla:
                        m.SetFloat(Triplanar2On, OrigTriplanar);
                        m.SetTexture(Texture2, OrigTexture);
                        break;
                    case StarMode.UVProjection:
                        m.SetFloat(Triplanar2On, 0f);
                        m.SetTexture(Texture2, OrigTexture);
                        break;
                    case StarMode.RemoveStars:
                        m.SetFloat(Triplanar2On, 0f);
                        m.SetTexture(Texture2, Texture2D.blackTexture);
                        break;
                }
            }
        }

        private const string Section = "AntiZookaFix";
        private static readonly int Triplanar2On = Shader.PropertyToID("_Triplanar2On");
        private static readonly int Texture2 = Shader.PropertyToID("_Texture2");
        private static readonly Target s_antizooka = new Target("M_Scout_Star_Antizooka");
        private static readonly Target s_starboy = new Target("M_Scout_Starboy");

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_antizooka.Mode = config.Bind(Section, "StarLayer", StarMode.UVProjection,
                "How the star layer on the Anti-zooka barrel is drawn.\n" +
                "Vanilla: unchanged (the stars are projected from 3 directions and appear to show through the barrel).\n" +
                "UVProjection: only the projection is changed back to normal (the stars become a pattern on the barrel).\n" +
                "RemoveStars: removes the star layer.\n" +
                "Can be changed while the game is running.");
            // A change only has an effect once the material has been captured; until then the new
            // value is simply used at capture time.
            s_antizooka.Mode.SettingChanged += (_, _) => s_antizooka.Apply();
            s_starboy.Mode = config.Bind(Section, "StarboyFitStarLayer", StarMode.UVProjection,
                "How the star layer on the Starboy Fit outfit is drawn (same options as StarLayer).\n" +
                "Vanilla: unchanged (the stars are projected from 3 directions and appear to show through the outfit).\n" +
                "UVProjection: only the projection is changed back to normal (the stars become a pattern on the outfit).\n" +
                "RemoveStars: removes the star layer.\n" +
                "Can be changed while the game is running.");
            s_starboy.Mode.SettingChanged += (_, _) => s_starboy.Apply();

            harmony.Patch(AccessTools.Method(typeof(Action_Antizooka), "OnEnable"),
                postfix: new HarmonyMethod(typeof(AntiZookaFix), nameof(AntizookaOnEnablePostfix)));
            harmony.Patch(AccessTools.Method(typeof(CharacterCustomization), "OnPlayerDataChange"),
                postfix: new HarmonyMethod(typeof(AntiZookaFix), nameof(CaptureStarboy)));
            harmony.Patch(AccessTools.Method(typeof(PlayerCustomizationDummy), "SetPlayerCostume"),
                postfix: new HarmonyMethod(typeof(AntiZookaFix), nameof(CaptureStarboy)));
        }

        /// <summary>
        /// Searches inactive child renderers as well and stops at the first material that gets
        /// captured. Once the barrel material is held, later enables return at once.
        /// </summary>
        private static void AntizookaOnEnablePostfix(Action_Antizooka __instance)
        {
            if (s_antizooka.Material != null)
                return;
            foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (s_antizooka.TryCapture(m))
                        return;
        }

        /// <summary>
        /// Takes no parameters, so the same postfix serves both patched methods. It scans the
        /// customization singleton's fits for the first fitMaterial whose name matches, skipping
        /// null fits, and returns early if the singleton or its fits list is missing.
        /// </summary>
        private static void CaptureStarboy()
        {
            if (s_starboy.Material != null)
                return;
            Customization customization = Singleton<Customization>.Instance;
            if (customization == null || customization.fits == null)
                return;
            foreach (CustomizationOption fit in customization.fits)
                if (fit != null && s_starboy.TryCapture(fit.fitMaterial))
                    return;
        }
    }
}
