/*
 * Tests an overlay that fades a pair of eyes onto the screen while a condor locks on to or carries
 * the local character. Scene creates a local character and a condor, and returns the character's
 * view id for the condor's state RPC. The helpers find the GazeOfCondor object even when it is
 * inactive, its RawImage, and whether its Canvas is enabled. The tests drive the condor through
 * state RPCs and config entries, step frames, and check the following: fade-in and fade-out
 * timing, texture size and colour, the preview, style and carried options, and that the component
 * disables itself once nothing is shown.
 */
using System.Linq;
using Photon.Pun;
using SomeTweaks.Features;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class GazeOfCondorTests
    {
        private readonly PluginFixture _plugin;
        public GazeOfCondorTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Inactive objects are included because the overlay may have been disabled after hiding.
        /// </summary>
        private static GazeOfCondor Gaze => Object.FindAnyObjectByType<GazeOfCondor>(FindObjectsInactive.Include);
        private static RawImage Eye => Gaze.GetComponentInChildren<RawImage>(true);
        private static bool Shown => Gaze.GetComponentInChildren<Canvas>(true) is Canvas c && c.enabled;

        private static (Condor, int) Scene()
        {
            EngineLoop.LoadScene("Test");
            var me = new GameObject("Me");
            me.AddComponent<PhotonView>().OwnerActorNr = 1;
            me.AddComponent<Character>();
            return (new GameObject("Condor", typeof(PhotonView), typeof(Condor)).GetComponent<Condor>(), me.GetComponent<PhotonView>().ViewID);
        }

        /// <summary>
        /// Blits the texture into a RenderTexture and reads it back into a new Texture2D. This lets
        /// the alpha channel be read whether or not the source texture is readable. The result
        /// holds one alpha byte per pixel.
        /// </summary>
        private static byte[] Alphas(Texture t)
        {
            var rt = new RenderTexture(t.width, t.height, 0);
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(t.width, t.height);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            // Resets the active render target after the read.
            RenderTexture.active = null;
            return copy.GetPixels32().Select(p => p.a).ToArray();
        }

        [Fact]
        public void LockOnFadesTheEyesInUntilTheCondorLetsGoOrIsDestroyed()
        {
            var (condor, me) = Scene();
            condor.RPCA_CondorAction((int)Condor.CondorState.LockOn, me);
            // After three frames the eyes are partway through the fade. After another 0.2 s they
            // are fully shown in black at alpha 0.9, with a 220 × 110 texture, which is half as
            // high as it is wide.
            EngineLoop.Step(3);
            Assert.InRange(Eye.color.a, 0.1f, 0.8f);
            EngineLoop.RunFor(0.2f);
            Assert.True(Shown);
            Assert.Equal((220, 110), (Eye.texture.width, Eye.texture.height));
            Assert.Equal(new Color(0f, 0f, 0f, 0.9f), Eye.color);

            // Circling with target -1 releases the lock. The eyes fade out within 0.5 s and the
            // component disables itself.
            condor.RPCA_CondorAction((int)Condor.CondorState.Circling, -1);
            EngineLoop.Step(3);
            Assert.InRange(Eye.color.a, 0.1f, 0.89f);
            EngineLoop.RunFor(0.5f);
            Assert.False(Shown);
            Assert.False(Gaze.enabled);

            condor.RPCA_CondorAction((int)Condor.CondorState.LockOn, me);
            EngineLoop.RunFor(0.2f);
            Assert.True(Shown);
            // Destroying the condor while it is locked on also fades the eyes out and disables the
            // component.
            Object.Destroy(condor.gameObject);
            EngineLoop.RunFor(0.5f);
            Assert.False(Shown);
            Assert.False(Gaze.enabled);
        }

        [Fact]
        public void PreviewStyleColorCarryingAndEnabledRules()
        {
            var (condor, me) = Scene();
            var preview = _plugin.Entry<bool>("GazeOfCondor", "Preview");
            var color = _plugin.Entry<string>("GazeOfCondor", "Color");
            var size = _plugin.Entry<float>("GazeOfCondor", "Size");
            var style = _plugin.Entry<GazeOfCondor.EyeStyle>("GazeOfCondor", "Style");
            var carried = _plugin.Entry<bool>("GazeOfCondor", "ShowWhileCarried");
            var enabled = _plugin.Entry<bool>("GazeOfCondor", "Enabled");
            try
            {
                preview.Value = true;
                color.Value = "#FF0000";
                size.Value = 100f;
                EngineLoop.RunFor(0.2f);
                Assert.Equal(new Color(1f, 0f, 0f, 0.9f), Eye.color);
                // A Size of 100 gives a 100 × 50 texture, and the red colour keeps the 0.9 alpha.
                Assert.Equal((100, 50), (Eye.texture.width, Eye.texture.height));
                var condorEye = Eye.texture;
                var drawn = Alphas(condorEye);
                // The drawn eyes have both fully opaque and fully transparent pixels.
                Assert.Contains((byte)255, drawn);
                Assert.Contains((byte)0, drawn);

                // A colour string that cannot be parsed falls back to black. The Human style draws
                // a different alpha mask.
                color.Value = "not a colour";
                style.Value = GazeOfCondor.EyeStyle.Human;
                EngineLoop.Step(1);
                Assert.Equal(new Color(0f, 0f, 0f, 0.9f), Eye.color);
                Assert.NotEqual(drawn, Alphas(Eye.texture));
                // Unity's == null is true for a destroyed object, so this shows the old texture
                // was destroyed when the style changed.
                Assert.True(condorEye == null);

                preview.Value = false;
                EngineLoop.RunFor(0.5f);
                Assert.False(Shown);

                // Being carried shows nothing until ShowWhileCarried is on. The state is sent
                // again after the option is turned on.
                condor.RPCA_CondorAction((int)Condor.CondorState.Carrying, me);
                EngineLoop.RunFor(0.2f);
                Assert.False(Shown);
                carried.Value = true;
                condor.RPCA_CondorAction((int)Condor.CondorState.Carrying, me);
                EngineLoop.RunFor(0.2f);
                Assert.True(Shown);

                // Turning the feature off hides the eyes and makes a later lock-on show nothing.
                enabled.Value = false;
                EngineLoop.RunFor(0.5f);
                Assert.False(Shown);
                condor.RPCA_CondorAction((int)Condor.CondorState.LockOn, me);
                EngineLoop.RunFor(0.2f);
                Assert.False(Shown);
            }
            finally
            {
                // Puts every entry back to the values the other test depends on, such as Size 220.
                // It destroys the condor and runs 0.5 s so the overlay has faded out before the
                // next test.
                preview.Value = false;
                color.Value = "#000000";
                size.Value = 220f;
                style.Value = GazeOfCondor.EyeStyle.Condor;
                carried.Value = false;
                enabled.Value = true;
                Object.Destroy(condor.gameObject);
                EngineLoop.RunFor(0.5f);
            }
        }
    }
}
