/*
 * Tests RootsFix against hand-built spore emitters, a spore screen effect and a jungle vine.
 * SporeCloudMode decides how wind-affected spore clouds are thinned or turned into a sphere,
 * whether Vanilla puts back every original value, and how strong the spore warning gets.
 * SimplifyFarVines swaps distant vines for a tube proxy and restores them as the local character
 * comes close. Each test loads a fresh scene, builds objects, steps or runs the engine loop, and
 * restores the shared config entries and static characters in finally.
 */
using System.Linq;
using SomeTweaks.Features;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class RootsFixTests
    {
        private readonly PluginFixture _plugin;
        public RootsFixTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Builds a particle system under parent with the given emission rate and a renderer whose
        /// material is named after it, with a 0.8 max particle size.
        /// </summary>
        private static ParticleSystemRenderer System(Transform parent, string material, float rate)
        {
            var go = new GameObject(material);
            go.transform.SetParent(parent);
            var emission = go.AddComponent<ParticleSystem>().emission;
            emission.rateOverTimeMultiplier = rate;
            var r = go.AddComponent<ParticleSystemRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = material };
            r.maxParticleSize = 0.8f;
            return r;
        }

        [Fact]
        public void SporeCloudModesChangeWindEmittersAndVanillaRestores()
        {
            var mode = _plugin.Entry<RootsFix.SporeCloudMode>("RootsFix", "SporeCloudMode");
            EngineLoop.LoadScene("Issue7");
            // The simplified material needs this shader to exist; it is created here when the
            // scene lacks it.
            if (Shader.Find("SmokeParticleSimple") == null) Shader.Create("SmokeParticleSimple");
            var emitter = new GameObject("Emitter").AddComponent<WindAffectedStatusEmitter>();
            (emitter.radius, emitter.outerFade) = (5f, 1f);
            var cloud = System(emitter.transform, "SporeCloud", 20f);
            var orig = cloud.sharedMaterial;
            var dots = System(emitter.transform, "SporeDots", 8f);
            // The dots system is inactive, but its emission is still changed and restored.
            dots.gameObject.SetActive(false);
            // A plain StatusEmitter, not wind-affected, whose cloud must stay untouched.
            var plain = new GameObject("Plain").AddComponent<StatusEmitter>();
            var other = System(plain.transform, "SporeCloud", 20f);
            try
            {
                // In the default Light mode the cloud's rate falls from 20 to 10 and its size from
                // 0.8 to 0.5. It gets a renamed copy of its material on the simple shader and
                // stops writing motion vectors, and the dots stop emitting.
                EngineLoop.Step(1);
                var cps = cloud.GetComponent<ParticleSystem>();
                Assert.Equal(10f, cps.emission.rateOverTimeMultiplier);
                Assert.Equal(0.5f, cloud.maxParticleSize);
                Assert.Equal("SporeCloud (SomeTweaks Simple)", cloud.sharedMaterial.name);
                Assert.Equal("SmokeParticleSimple", cloud.sharedMaterial.shader.name);
                Assert.Equal(MotionVectorGenerationMode.ForceNoMotion, cloud.motionVectorGenerationMode);
                Assert.Equal(0f, dots.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier);
                // The sphere child is created under the wind-affected emitter but stays hidden
                // outside UltraLight.
                var sphere = emitter.transform.Find("SomeTweaks SporeSphere").gameObject;
                Assert.False(sphere.activeSelf);
                Assert.Equal(20f, other.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier);
                Assert.Equal("SporeCloud", other.sharedMaterial.name);
                Assert.Null(plain.transform.Find("SomeTweaks SporeSphere"));

                // Particles are emitted before switching, so the next check shows UltraLight
                // clears live particles as well as stopping emission.
                cps.Emit(5);
                mode.Value = RootsFix.SporeCloudMode.UltraLight;
                EngineLoop.Step(1);
                Assert.Equal(0f, cps.emission.rateOverTimeMultiplier);
                Assert.Equal(0, cps.particleCount);
                Assert.True(sphere.activeSelf);
                Assert.Equal(12f, sphere.transform.lossyScale.x, 3);

                // Vanilla must bring back the exact values saved before any change: rate 20, size
                // 0.8, the same material instance, Object motion vectors and the dots' rate of 8.
                mode.Value = RootsFix.SporeCloudMode.Vanilla;
                EngineLoop.Step(1);
                Assert.Equal(20f, cps.emission.rateOverTimeMultiplier);
                Assert.Equal(0.8f, cloud.maxParticleSize);
                Assert.Same(orig, cloud.sharedMaterial);
                Assert.Equal(MotionVectorGenerationMode.Object, cloud.motionVectorGenerationMode);
                Assert.Equal(8f, dots.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier);
                Assert.False(sphere.activeSelf);
            }
            finally { mode.Value = RootsFix.SporeCloudMode.Light; }
        }

        [Fact]
        public void SporeWarningFadesToStrongerTargetOutsideVanilla()
        {
            var mode = _plugin.Entry<RootsFix.SporeCloudMode>("RootsFix", "SporeCloudMode");
            EngineLoop.LoadScene("Issue7");
            var gui = new GameObject("GUI").AddComponent<GUIManager>();
            var vfx = new GameObject("Spores").AddComponent<ScreenVFX>();
            vfx.renderer = vfx.gameObject.AddComponent<MeshRenderer>();
            vfx.renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            // The effect object starts inactive; StartFX must activate it.
            vfx.gameObject.SetActive(false);
            gui.sporesWarning = vfx;
            try
            {
                vfx.StartFX(0.5f);
                Assert.True(vfx.gameObject.activeSelf);
                // Running past the effect's duration lets the intensity settle: 1.5 outside
                // Vanilla.
                EngineLoop.RunFor(vfx.duration + 0.1f);
                Assert.Equal(1.5f, vfx.renderer.material.GetFloat("_Intensity"));

                mode.Value = RootsFix.SporeCloudMode.Vanilla;
                // Switching to Vanilla sets the intensity back to 1 at once, before any frame
                // runs.
                Assert.Equal(1f, vfx.renderer.material.GetFloat("_Intensity"));
                vfx.StartFX(0.5f);
                EngineLoop.RunFor(vfx.duration + 0.1f);
                Assert.Equal(1f, vfx.renderer.material.GetFloat("_Intensity"));
            }
            finally { mode.Value = RootsFix.SporeCloudMode.Light; }
        }

        [Fact]
        public void FarVineIsDrawnAsTubeAndRestoredWithinDistanceLessFive()
        {
            var simplify = _plugin.Entry<bool>("RootsFix", "SimplifyFarVines");
            // The static local and observed characters are saved here and put back in finally,
            // since other code reads them.
            var (local, observed) = (Character.localCharacter, Character.observedCharacter);
            EngineLoop.LoadScene("Issue7");
            // A body shader with _Opacity and _BaseColor, used for the character's skin material.
            var body = Shader.Create("Issue7/Body", ("_Opacity", ShaderPropertyType.Float), ("_BaseColor", ShaderPropertyType.Color));
            var character = new GameObject("Me").AddComponent<Character>();
            character.refs.customization = character.gameObject.AddComponent<CharacterCustomization>();
            var skin = new GameObject("Skin").AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterial = new Material(body) { name = "Body" };
            character.refs.customization.refs.AllRenderers = new Renderer[] { skin };
            Character.localCharacter = character;
            Character.observedCharacter = null;

            var vine = new GameObject("Vine").AddComponent<JungleVine>();
            var mesh = new GameObject("Mesh").AddComponent<MeshRenderer>();
            mesh.transform.SetParent(vine.transform);
            vine.colliderRoot = new GameObject("Colliders").transform;
            vine.colliderRoot.SetParent(vine.transform);
            // Three collider points at z = 200 place the vine about 200 m from the character, who
            // starts at the origin.
            for (int i = 0; i < 3; i++)
            {
                var p = new GameObject("P" + i).transform;
                p.SetParent(vine.colliderRoot);
                p.position = new Vector3(0, 10 * i, 200);
            }
            try
            {
                // At about 200 m the vine mesh is forced off and a proxy named "SomeTweaks
                // FarVine" is shown; three points give a 15-vertex tube.
                EngineLoop.RunFor(0.5f);
                var proxy = vine.transform.Find("SomeTweaks FarVine").gameObject;
                Assert.True(mesh.forceRenderingOff);
                Assert.True(proxy.activeSelf);
                Assert.Equal(15, proxy.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
                Assert.StartsWith("SomeTweaks FarVine ", proxy.GetComponent<MeshRenderer>().sharedMaterial.name);

                character.transform.position = new Vector3(0, 0, 103);   // 97 m away: stays simplified
                EngineLoop.RunFor(0.5f);
                Assert.True(mesh.forceRenderingOff);
                // At z = 110 the nearest point is 90 m away, close enough for the real mesh to
                // come back and the proxy to hide.
                character.transform.position = new Vector3(0, 0, 110);
                EngineLoop.RunFor(0.5f);
                Assert.False(mesh.forceRenderingOff);
                Assert.False(proxy.activeSelf);

                character.transform.position = Vector3.zero;
                // Back at 200 m, turning the option off keeps the real mesh drawn.
                simplify.Value = false;
                EngineLoop.RunFor(0.5f);
                Assert.False(mesh.forceRenderingOff);
            }
            finally
            {
                simplify.Value = true;
                (Character.localCharacter, Character.observedCharacter) = (local, observed);
            }
        }
    }
}
