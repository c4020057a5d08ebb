/*
 * Tests that the AntiZookaFix star modes change the star layer of one captured material and of its
 * instance copies. Each test builds a material with the star layer on, puts it where the game code
 * under test will find it, and passes it to Check. Check moves the mode entry through RemoveStars,
 * UVProjection and Vanilla around a single capture call. Every material made by Star shares one
 * static texture, so Assert.Same can tell whether the feature swapped it.
 */
using Peak;
using SomeTweaks.Features;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class AntiZookaFixTests
    {
        private readonly PluginFixture _plugin;
        public AntiZookaFixTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Shared by every material Star builds, so the assertions can compare textures by
        /// reference.
        /// </summary>
        private static readonly Texture Stars = new Texture2D(2, 2) { name = "Stars" };

        /// <summary>
        /// Finds the test shader or creates it with the two properties the tests read, then returns
        /// a material with the star layer on: _Triplanar2On at 1 and _Texture2 set to Stars.
        /// </summary>
        private static Material Star(string name)
        {
            var shader = Shader.Find("Issue7/Scout") ?? Shader.Create("Issue7/Scout", ("_Triplanar2On", ShaderPropertyType.Float), ("_Texture2", ShaderPropertyType.Texture));
            var m = new Material(shader) { name = name };
            m.SetFloat("_Triplanar2On", 1f);
            m.SetTexture("_Texture2", Stars);
            return m;
        }

        private static void AssertStars(float triplanar, Texture tex, params Material[] ms)
        {
            foreach (var m in ms)
            {
                Assert.Equal(triplanar, m.GetFloat("_Triplanar2On"));
                Assert.Same(tex, m.GetTexture("_Texture2"));
            }
        }

        // Each capture is the feature's one per process until its material is destroyed.
        private void Check(string key, Material mat, System.Action capture)
        {
            var mode = _plugin.Entry<AntiZookaFix.StarMode>("AntiZookaFix", key);
            // A clone named the way the engine names instances, to show the setting reaches copies
            // as well as the captured material.
            var copy = new Material(mat) { name = mat.name + " (Instance)" };
            var other = Star("M_Scout_Other");
            try
            {
                mode.Value = AntiZookaFix.StarMode.RemoveStars;
                // Nothing has been captured yet, so RemoveStars leaves both materials with the
                // star layer on.
                AssertStars(1f, Stars, mat, copy);
                mode.Value = AntiZookaFix.StarMode.UVProjection;
                capture();
                // UVProjection turns the triplanar flag off but keeps the star texture.
                AssertStars(0f, Stars, mat, copy);
                mode.Value = AntiZookaFix.StarMode.RemoveStars;
                // RemoveStars also swaps in the black texture, while a material that was never
                // captured keeps its values.
                AssertStars(0f, Texture2D.blackTexture, mat, copy);
                AssertStars(1f, Stars, other);
                mode.Value = AntiZookaFix.StarMode.Vanilla;
                // Vanilla puts back both values the materials were built with.
                AssertStars(1f, Stars, mat, copy);
            }
            finally
            {
                // Leaves the entry on UVProjection and destroys all three materials, which ends
                // the capture so the next test can capture again.
                mode.Value = AntiZookaFix.StarMode.UVProjection;
                foreach (var m in new[] { mat, copy, other }) Object.DestroyImmediate(m);
            }
        }

        [Fact]
        public void BarrelStarLayerFollowsStarLayerSetting()
        {
            EngineLoop.LoadScene("Issue7");
            var mat = Star("M_Scout_Star_Antizooka");
            var gun = new GameObject("Antizooka");
            var barrel = new GameObject("Barrel").AddComponent<MeshRenderer>();
            barrel.transform.SetParent(gun.transform);
            // The star material sits second on an inactive barrel under the gun object, after an
            // unrelated material.
            barrel.sharedMaterials = new[] { Star("M_Other"), mat };
            barrel.gameObject.SetActive(false);
            // Adding Action_Antizooka to the gun is the capture.
            Check("StarLayer", mat, () => gun.AddComponent<Action_Antizooka>());
        }

        [Fact]
        public void StarboyFitStarLayerFollowsItsSetting()
        {
            EngineLoop.LoadScene("Issue7");
            var mat = Star("M_Scout_Starboy");
            var customization = new GameObject("Customization").AddComponent<Customization>();
            // The Starboy fit sits third, after a null slot and a plain fit.
            customization.fits = new[] { null, new CustomizationOption { fitMaterial = Star("M_Scout_Plain") }, new CustomizationOption { fitMaterial = mat } };
            var player = new GameObject("Player").AddComponent<CharacterCustomization>();
            // A data change on a new player is the capture.
            Check("StarboyFitStarLayer", mat, player.OnPlayerDataChange);
        }
    }
}
