/*
 * Tests a HUD gauge that fills as the local character falls toward a landing that would hurt.
 * Scene builds flat ground, a GUIManager holding the game's item-use gauge, and a character whose
 * only body part, the hip, falls under FallingPart's own gravity. The tests step frames and find
 * the indicator's Fill image by name under the GUI root. They check when the gauge appears and how
 * its colour, fill and time label change. They also check that it is a separate copy that leaves
 * the game's gauge untouched, and the cases where it must stay hidden.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SomeTweaks.Features;
using Xunit;

namespace SomeTweaks.Tests
{
    /// <summary>Moves a ragdoll part as the physics step would under the character's gravity (-20 m/s²).</summary>
    public class FallingPart : MonoBehaviour
    {
        /// <summary>
        /// Velocity is updated before position, so each tick moves the part with the velocity it
        /// has just gained. Rigidbody gravity is switched off in Scene, so this is the only
        /// acceleration.
        /// </summary>
        private void FixedUpdate()
        {
            var rb = GetComponent<Rigidbody>();
            rb.linearVelocity += new Vector3(0f, -20f * Time.fixedDeltaTime, 0f);
            rb.position += rb.linearVelocity * Time.fixedDeltaTime;
        }
    }

    [Collection("Plugin")]
    public class FallDamageIndicatorTests
    {
        private readonly PluginFixture _plugin;
        public FallDamageIndicatorTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Holds the game gauge's own fill image, so the tests can prove the indicator neither
        /// reused nor changed it.
        /// </summary>
        private static Image s_gameFill;
        /// <summary>
        /// The GUI root under which the indicator's copy of the gauge is looked up.
        /// </summary>
        private static Transform s_gui;

        /// <summary>A HUD with the item-use gauge, flat ground at y 0, and the local character at rest at the height.</summary>
        private static Character Scene(float height)
        {
            EngineLoop.LoadScene("Test");
            // The box is 1 m thick and centred at y -0.5, so its top surface is at y 0.
            var ground = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Terrain") };
            ground.GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);

            var gui = new GameObject("GUIManager", typeof(RectTransform), typeof(GUIManager));
            s_gui = gui.transform;
            var gauge = new GameObject("UseItem", typeof(RectTransform), typeof(UI_UseItemProgress)).GetComponent<UI_UseItemProgress>();
            gauge.transform.SetParent(gui.transform, false);
            Image Part(string name)
            {
                var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                img.transform.SetParent(gauge.transform, false);
                img.rectTransform.sizeDelta = new Vector2(100f, 100f);
                return img;
            }
            gauge.empty = Part("Empty");
            gauge.fill = s_gameFill = Part("Fill");

            var go = new GameObject("Me");
            go.AddComponent<PhotonView>().OwnerActorNr = 1;
            var c = go.AddComponent<Character>();
            var m = c.refs.movement = go.AddComponent<CharacterMovement>();
            m.drag = 1f;
            // This is the same -20 used by FallingPart, so the fall the feature expects matches
            // the fall that is simulated.
            m.maxGravity = -20f;
            m.jumpGravityCurve = new AnimationCurve(new Keyframe(0f, 1f));
            c.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
            var hip = new GameObject("Hip", typeof(Rigidbody), typeof(SphereCollider), typeof(FallingPart)).AddComponent<Bodypart>();
            hip.transform.SetParent(go.transform, false);
            hip.transform.position = new Vector3(0f, height, 0f);
            // Without this, Unity gravity would add to FallingPart's and the fall times used in
            // the tests would not hold.
            hip.GetComponent<Rigidbody>().useGravity = false;
            hip.colliders.Add(new BodypartCollider { col = hip.GetComponent<SphereCollider>() });
            c.refs.ragdoll.partList.Add(hip);
            c.refs.hip = hip;
            c.data.sinceJump = 10f;
            c.data.lastBouncedTime = -100f;
            return c;
        }

        /// <summary>
        /// The result is null until the indicator has created its copy; the null-conditional covers
        /// frames before that.
        /// </summary>
        private static Image Fill => s_gui.Find("SomeTweaks_FallDamageIndicator")?.Find("Fill").GetComponent<Image>();

        /// <summary>Runs frames until the gauge shows (true) or the character lands (false).</summary>
        private static bool FallUntilShown(Character c)
        {
            // This loop only ends once the character is grounded, which the ground built in Scene
            // ensures.
            while (!c.data.isGrounded)
            {
                EngineLoop.Step(1);
                if (Fill != null && Fill.enabled) return true;
            }
            return false;
        }

        [Fact]
        public void GaugeFillsTowardADamagingLandingAndHidesOnLanding()
        {
            var enabled = _plugin.Entry<bool>("FallDamageIndicator", "Enabled");
            var label = _plugin.Entry<FallDamageIndicator.LabelMode>("FallDamageIndicator", "Label");
            enabled.Value = true;
            label.Value = FallDamageIndicator.LabelMode.TimeToImpact;
            try
            {
                // From 62.5 m at -20 m/s² the fall lasts 2.5 s; the gauge shows 2 s (LeadTime) before the landing.
                var c = Scene(62.5f);
                // The fall takes 2.5 s (62.5 = 0.5 × 20 × 2.5²) and the gauge shows 2 s before
                // landing, so it appears about 0.5 s in. The 0.4–0.6 window allows for frame
                // steps.
                float start = Time.time;
                Assert.True(FallUntilShown(c));
                Assert.InRange(Time.time - start, 0.4f, 0.6f);
                var root = Fill.transform.parent;
                // The copy carries no UI_UseItemProgress component.
                Assert.Null(root.GetComponent<UI_UseItemProgress>());
                Assert.Equal(new Color(1f, 0.12f, 0.12f, 1f), Fill.color);
                // The game's fill is still at 1 and is a different Image from the indicator's
                // fill.
                Assert.True(s_gameFill.fillAmount == 1f && Fill != s_gameFill);
                // The gauge has only just appeared, so its fill starts near empty.
                Assert.InRange(Fill.fillAmount, 0f, 0.05f);

                // One second after it appeared, 1 s of the 2 s lead is left, so the fill is about
                // half.
                EngineLoop.RunFor(1f);
                Assert.Equal(Vector3.one, root.localScale);
                Assert.InRange(Fill.fillAmount, 0.45f, 0.55f);
                var text = root.GetComponentInChildren<TextMeshProUGUI>();
                Assert.True(text.enabled);
                // The TimeToImpact label shows the remaining seconds followed by " s". It is
                // parsed with the invariant culture and should read about 1 s here.
                Assert.InRange(float.Parse(text.text.Replace(" s", ""), System.Globalization.CultureInfo.InvariantCulture), 0.9f, 1.1f);

                float before = 0f;
                // Keeps the fill value of the last frame before touchdown; that value should be
                // almost full. After landing, both the fill and the label are hidden.
                while (!c.data.isGrounded) { before = Fill.fillAmount; EngineLoop.Step(1); }
                Assert.InRange(before, 0.95f, 1f);
                Assert.False(Fill.enabled || text.enabled);
            }
            finally { enabled.Value = false; label.Value = FallDamageIndicator.LabelMode.None; }
        }

        [Fact]
        public void NothingShowsWhenOffForShortFallsOrSafeLandingsAndItHidesWhenDead()
        {
            var enabled = _plugin.Entry<bool>("FallDamageIndicator", "Enabled");
            // Enabled is still false here, so even a damaging 2.5 s fall shows nothing.
            Assert.False(FallUntilShown(Scene(62.5f)));
            enabled.Value = true;
            try
            {
                // 1.8 s of falling would hurt, but is shorter than MinFallTime (2 s).
                Assert.False(FallUntilShown(Scene(32.4f)));
                var c = Scene(62.5f);
                // The 2.5 s fall is below this 3 s threshold, so the landing counts as safe and no
                // gauge appears.
                c.refs.movement.fallDamageTime = 3f;
                Assert.False(FallUntilShown(c));

                c = Scene(62.5f);
                Assert.True(FallUntilShown(c));
                // Death hides the gauge within one frame.
                c.data.dead = true;
                EngineLoop.Step(1);
                Assert.False(Fill.enabled);
            }
            finally { enabled.Value = false; }
        }
    }
}
