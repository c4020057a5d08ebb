/*
 * Tests five features against the game's character code: GloomFix water states, EmoteTweaks
 * play-dead handling and wheel tint, BackflipItemFix re-holding an item after a backflip,
 * HeldItemSeeThrough fading the held item near the camera, and RPCFloodFix skipping empty RPCs.
 * MakeCharacter, Part and HeldItem assemble a character with animator, items, ragdoll parts and a
 * held item. Each test loads a fresh scene, drives frames with EngineLoop and reads results from
 * game state or from the RPCs recorded by OfflineRoom. Settings changed through plugin entries are
 * put back in finally blocks so other tests sharing the plugin see them as before.
 */
using System.Linq;
using BepInEx;
using Peak.Afflictions;
using Photon.Pun;
using SomeTweaks.Features;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = WaterZone.InWaterState;

namespace SomeTweaks.Tests
{
    /// <summary>GloomFix, EmoteTweaks, BackflipItemFix, HeldItemSeeThrough and RPCFloodFix.</summary>
    [Collection("Plugin")]
    public class CharacterTweaksTests
    {
        private const string Flip = "A_Scout_Emote_BackFlip", Dead = "A_Scout_Emote_PlayDead";
        private readonly PluginFixture _plugin;
        public CharacterTweaksTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Owner actor 1 makes the character local and 2 remote, which several features use to tell
        /// them apart; CharacterAnimations is found later through GetComponent.
        /// </summary>
        private static Character MakeCharacter(bool local = true)
        {
            var go = new GameObject("Scout");
            go.AddComponent<PhotonView>().OwnerActorNr = local ? 1 : 2;
            var c = go.AddComponent<Character>();
            c.refs.animator = go.AddComponent<Animator>();
            c.refs.items = go.AddComponent<CharacterItems>();
            c.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
            go.AddComponent<CharacterAnimations>();
            return c;
        }

        /// <summary>
        /// Adds a ragdoll part with its own Rigidbody at an offset from the character and registers
        /// it in partList, where code walking the ragdoll can find it.
        /// </summary>
        private static Bodypart Part(Character c, BodypartType type, Vector3 local)
        {
            var go = new GameObject(type.ToString(), typeof(Rigidbody));
            go.transform.SetParent(c.transform, false);
            go.transform.localPosition = local;
            var p = go.AddComponent<Bodypart>();
            p.partType = type;
            c.refs.ragdoll.partList.Add(p);
            return p;
        }

        /// <summary>
        /// Sets the item as both the current and the attached item, as when the character holds it;
        /// the given component types are added to the item's object.
        /// </summary>
        private static Item HeldItem(Character c, params System.Type[] parts)
        {
            var item = new GameObject("Frog", parts).AddComponent<Item>();
            c.data.currentItem = c.refs.items.attachedItem = item;
            return item;
        }

        // ---- GloomFix ----

        /// <summary>The local character 1 m tall (chest 0.5, head 1.2 above its centre), the zone y -1..1, tracked after another.</summary>
        private static State Gloom(float y, bool grounded, State before, bool track = true)
        {
            var me = MakeCharacter();
            Part(me, BodypartType.Chest, new Vector3(0, 0.5f, 0));
            Part(me, BodypartType.Head, new Vector3(0, 1.2f, 0));
            me.transform.position = new Vector3(0, y, 0);
            me.data.isGrounded = grounded;
            var zone = new GameObject("Water").AddComponent<WaterZone>();
            zone.zoneBounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            // A remote character goes in first, so it is the one the game's own update reaches and
            // the local one is left to the feature.
            zone.trackedCharacters[MakeCharacter(false)] = State.Air;
            if (track) zone.trackedCharacters[me] = before;
            zone.UpdateCharacters(); // the game checks the other character this call
            // Returns -1 when the character is no longer tracked, a value no real state uses, so
            // the untracked case can be told apart.
            return zone.trackedCharacters.TryGetValue(me, out var s) ? s : (State)(-1);
        }

        [Fact]
        public void GloomFixChecksTheLocalCharacterEveryPhysicsStep()
        {
            EngineLoop.LoadScene("Test");
            var me = MakeCharacter();
            var zone = new GameObject("Water").AddComponent<WaterZone>();
            zone.zoneBounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            // Three remote characters come before the local one in the tracked set.
            for (int i = 0; i < 3; i++) zone.trackedCharacters[MakeCharacter(false)] = State.Air;
            zone.trackedCharacters[me] = State.Air;
            // Chest and head one metre up, at the zone's top at y 1.
            Part(me, BodypartType.Chest, Vector3.up);
            Part(me, BodypartType.Head, Vector3.up);
            EngineLoop.Step(2); // at most two steps: the game reaches only the first two others
            // The game's pass never reached the local character, so Swimming can only come from
            // the feature.
            Assert.Equal(State.Swimming, zone.trackedCharacters[me]);
        }

        [Fact]
        public void GloomFixRules()
        {
            EngineLoop.LoadScene("Test");
            // At y 0 the chest (0.5) is inside and the head (1.2) is above the top at 1, which
            // gives Swimming.
            Assert.Equal(State.Swimming, Gloom(0f, false, State.Air));
            // At y -1.4 the chest is at -0.9 and the head at -0.2, both under water.
            Assert.Equal(State.DeepWater, Gloom(-1.4f, false, State.Air)); // chest in
            // At y -2 the chest is at -1.5, below the zone, while the head at -0.8 is inside.
            Assert.Equal(State.DeepWater, Gloom(-2f, false, State.Air)); // only the head in
            // At y 5 both parts are out: grounded, Swimming goes to Air, while airborne DeepWater
            // is kept.
            Assert.Equal(State.Air, Gloom(5f, true, State.Swimming));
            Assert.Equal(State.DeepWater, Gloom(5f, false, State.DeepWater));
            // A character that was not tracked is not added by the feature.
            Assert.Equal((State)(-1), Gloom(0f, false, State.Air, track: false));
            var enabled = _plugin.Entry<bool>("GloomFix", "Enabled");
            enabled.Value = false;
            // Disabled, the Swimming case above keeps the Air state it came in with.
            try { Assert.Equal(State.Air, Gloom(0f, false, State.Air)); }
            finally { enabled.Value = true; }
        }

        // ---- EmoteTweaks ----

        [Fact]
        public void PlayDeadDuringAnEmoteBecomesABackflipWithANotice()
        {
            EngineLoop.LoadScene("Test");
            var duration = _plugin.Entry<float>("EmoteTweaks", "CancelNoticeDuration");
            // A 1 s notice so the fade can be checked at fixed times; finally sets it back to 2 s.
            duration.Value = 1f;
            try
            {
                var c = MakeCharacter();
                var anims = c.GetComponent<CharacterAnimations>();
                anims.emoting = true;
                // Play Dead while already emoting is played as a backflip.
                anims.PlayEmote(Dead);
                Assert.True(c.refs.animator.GetCurrentAnimatorStateInfo(0).IsName(Flip));
                // The notice object is found by name, including inactive objects.
                var text = Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .First(g => g.name == "SomeTweaks.EmoteNotice").GetComponentInChildren<TextMeshProUGUI>(true);
                Assert.True(text.enabled);
                Assert.Equal(Loc.Get(Loc.Key.PlayDeadCanceled), text.text);
                Assert.Equal(1f, text.alpha);
                EngineLoop.RunFor(0.75f);
                // 0.75 s into the 1 s notice the alpha is about half, and by 1.05 s the text is
                // switched off.
                Assert.Equal(0.5f, text.alpha, 0.05f);
                EngineLoop.RunFor(0.3f);
                Assert.False(text.enabled);
            }
            finally { duration.Value = 2f; }
        }

        [Fact]
        public void PlayDeadPassesWithTheKeyHeldWhenNotEmotingOrWhenOff()
        {
            EngineLoop.LoadScene("Test");
            var c = MakeCharacter();
            var anims = c.GetComponent<CharacterAnimations>();
            // Plays Play Dead with the given emoting flag and reports whether the animator ended
            // up in that state.
            string Play(bool emoting)
            {
                anims.emoting = emoting;
                anims.PlayEmote(Dead);
                return c.refs.animator.GetCurrentAnimatorStateInfo(0).IsName(Dead) ? Dead : "other";
            }
            var input = UnityInput.Current;
            var keys = new UnityInput.KeyState();
            var on = _plugin.Entry<bool>("EmoteTweaks", "PlayDeadToBackflip");
            try
            {
                // Swaps in a private key state so Z can be held without real input; finally puts
                // the previous one back.
                UnityInput.Current = keys;
                keys.Press(KeyCode.Z);
                // Holding Z lets Play Dead through even while emoting.
                Assert.Equal(Dead, Play(true));
                keys.Release(KeyCode.Z);
                // When not emoting, Play Dead passes with no key held.
                Assert.Equal(Dead, Play(false));
                on.Value = false;
                // With the setting off, Play Dead passes while emoting even with no key held.
                Assert.Equal(Dead, Play(true));
            }
            finally { UnityInput.Current = input; on.Value = true; }
        }

        [Fact]
        public void EmoteWheelTintsThePlayDeadPage()
        {
            EngineLoop.LoadScene("Test");
            var wheel = new GameObject("Wheel").AddComponent<EmoteWheel>();
            var base_ = new Color(0.2f, 0.3f, 0.4f, 0.5f);
            // Two slices, each with an Image on a child Segment, all starting at base_.
            wheel.slices = new EmoteWheelSlice[2];
            var images = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                wheel.slices[i] = new GameObject("Slice").AddComponent<EmoteWheelSlice>();
                var seg = new GameObject("Segment");
                seg.transform.SetParent(wheel.slices[i].transform, false);
                images[i] = seg.AddComponent<Image>();
                images[i].color = base_;
            }
            wheel.data = new EmoteWheelData[10]; // page 0: nulls; page 1: slot 1 holds Play Dead
            wheel.data[8] = new EmoteWheelData { anim = "A_Scout_Emote_Wave" };
            wheel.data[9] = new EmoteWheelData { anim = Dead };
            var tint = _plugin.Entry<bool>("EmoteTweaks", "TintPlayDeadPage");
            try
            {
                wheel.page = 1;
                wheel.InitWheel();
                EngineLoop.Step(1);
                foreach (var img in images)
                {
                    // Red 0.6125 is 0.2 moved three quarters of the way to 0.75, the same 0.75
                    // step green takes from 0.3 toward 0.08, while alpha stays 0.5.
                    Assert.Equal(0.6125f, img.color.r, 4);
                    Assert.Equal(Mathf.Lerp(0.3f, 0.08f, 0.75f), img.color.g, 4);
                    Assert.Equal(0.5f, img.color.a);
                }
                wheel.page = 0;
                wheel.InitWheel();
                EngineLoop.Step(1);
                // Page 0 holds no Play Dead, so the colours go back to base.
                Assert.Equal(base_, images[0].color);
                wheel.page = 1;
                wheel.InitWheel();
                EngineLoop.Step(1);
                // Returning to page 1 tints again.
                Assert.NotEqual(base_, images[1].color);
                tint.Value = false;
                EngineLoop.Step(1);
                // Turning the setting off restores the base colour on the next frame without
                // reopening the wheel.
                Assert.Equal(base_, images[1].color);
            }
            finally { tint.Value = true; }
        }

        // ---- BackflipItemFix ----

        private static (Character c, CharacterAnimations anims, Item item) Flipper(bool local = true)
        {
            var c = MakeCharacter(local);
            var item = HeldItem(c, typeof(Rigidbody), typeof(BoxCollider));
            // A 0.2 m box, held from y 1.1 to 1.3 as the terrain test notes.
            item.GetComponent<BoxCollider>().size = Vector3.one * 0.2f;
            // Layer 3 is the item's own mask, so it can be told from -1, which excludes every
            // layer.
            item.rig.excludeLayers = 1 << 3;
            return (c, c.GetComponent<CharacterAnimations>(), item);
        }

        /// <summary>
        /// Clears the emoting flag and puts the animator in Idle; the fix waits for both.
        /// </summary>
        private static void EndEmote(CharacterAnimations anims)
        {
            anims.emoting = false;
            anims.character.refs.animator.SetState(0, "Idle");
        }

        [Fact]
        public void BackflipItemFixReHoldsTheItemOnceSettled()
        {
            EngineLoop.LoadScene("Test");
            var (c, anims, item) = Flipper();
            var hip = c.refs.hip = Part(c, BodypartType.Hip, Vector3.zero);
            var arm = Part(c, BodypartType.Hand_R, Vector3.right);
            var chest = Part(c, BodypartType.Chest, Vector3.up);
            // The hip moves right while arm and chest move up at 5, so the result shows which
            // parts the re-hold changes.
            hip.Rig.linearVelocity = Vector3.right;
            arm.Rig.linearVelocity = chest.Rig.linearVelocity = Vector3.up * 5f;
            item.transform.position = new Vector3(3f, 0f, 0f);

            anims.RPCA_PlayRemove(Flip, true);
            // Starting the backflip excludes every layer from the item's rigidbody.
            Assert.Equal(-1, (int)item.rig.excludeLayers);
            c.refs.animator.SetState(0, "Idle");
            EngineLoop.RunFor(1f); // still emoting
            // While still emoting, the item is not moved.
            Assert.Equal(new Vector3(3f, 0f, 0f), item.transform.position);
            anims.emoting = false;
            c.refs.animator.SetState(0, "Idle", inTransition: true);
            EngineLoop.RunFor(0.4f); // the animator still blending
            Assert.Equal(new Vector3(3f, 0f, 0f), item.transform.position);

            EndEmote(anims);
            EngineLoop.RunFor(0.4f);
            // Once settled, the item is at its hold position.
            Assert.Equal(c.refs.items.GetItemHoldPos(item, false), item.transform.position);
            // The arm has taken the hip's velocity, while the chest keeps its own.
            Assert.Equal(Vector3.right, arm.Rig.linearVelocity);
            Assert.Equal(Vector3.up * 5f, chest.Rig.linearVelocity);
            Assert.True(item.colliders[0].enabled);
            // The colliders are back on and the original mask is restored.
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
        }

        [Fact]
        public void BackflipItemFixKeepsCollisionsOffWhileInTerrain()
        {
            EngineLoop.LoadScene("Test");
            var (c, anims, item) = Flipper();
            var rock = new GameObject("Rock", typeof(BoxCollider)); // item held at y 1.1..1.3
            rock.layer = LayerMask.NameToLayer("Terrain");
            rock.transform.position = new Vector3(0f, 0.65f, 0f); // top at 1.15: 0.05 m deep
            anims.RPCA_PlayRemove(Flip, true);
            EndEmote(anims);
            // The item is held in place, but the mask stays all-excluded while it overlaps terrain
            // by 0.05 m.
            EngineLoop.RunFor(1.5f);
            Assert.Equal(c.refs.items.GetItemHoldPos(item, false), item.transform.position);
            Assert.Equal(-1, (int)item.rig.excludeLayers);
            rock.transform.position = new Vector3(0f, 0.61f, 0f); // 0.01 m deep
            EngineLoop.RunFor(0.2f);
            // At 0.01 m deep the original mask comes back.
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
        }

        [Fact]
        public void ABackflipDuringTheReAttachGivesTheItemBackItsCollidersAndAttachment()
        {
            EngineLoop.LoadScene("Test");
            var (c, anims, item) = Flipper();
            anims.RPCA_PlayRemove(Flip, true);
            EndEmote(anims);
            // Steps until the re-attach turns the colliders off, for at most 120 steps.
            for (int i = 0; i < 120 && item.colliders[0].enabled; i++) EngineLoop.Step();
            Assert.False(item.colliders[0].enabled); // the re-attach is under way
            anims.RPCA_PlayRemove(Flip, true); // still emoting: the new fix gives up after 8 s
            EngineLoop.RunFor(9f);
            Assert.True(item.colliders[0].enabled);
            // After the second backflip times out, the item is attached again with its mask back.
            Assert.Same(item, c.refs.items.attachedItem);
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
        }

        [Fact]
        public void BackflipItemFixSkipsOtherCases()
        {
            EngineLoop.LoadScene("Test");
            var (c, anims, item) = Flipper();
            anims.RPCA_PlayRemove(Flip, true);
            EndEmote(anims);
            c.data.currentItem = HeldItem(c);
            EngineLoop.RunFor(1f); // switched during the wait: skipped, mask back
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
            // The skipped item was never moved to the hold position.
            Assert.Equal(Vector3.zero, item.transform.position);

            (c, anims, item) = Flipper();
            // Only the backflip triggers the fix, so a wave leaves the mask alone.
            anims.RPCA_PlayRemove("A_Scout_Emote_Wave", true);
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
            (c, anims, item) = Flipper(local: false);
            // A remote character's backflip is ignored.
            anims.RPCA_PlayRemove(Flip, true);
            Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
            var enabled = _plugin.Entry<bool>("BackflipItemFix", "Enabled");
            enabled.Value = false;
            try
            {
                (c, anims, item) = Flipper();
                anims.RPCA_PlayRemove(Flip, true);
                Assert.Equal(1 << 3, (int)item.rig.excludeLayers);
            }
            finally { enabled.Value = true; }
        }

        // ---- HeldItemSeeThrough ----

        /// <summary>The local character holds a 1 m box with two Lit materials; the camera 2 m away.</summary>
        private static (Character c, MeshRenderer r, Material[] mats, Transform cam) SeeThroughScene()
        {
            EngineLoop.LoadScene("Test");
            var c = MakeCharacter();
            var item = HeldItem(c, typeof(BoxCollider), typeof(MeshRenderer));
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            var mats = new[] { new Material(lit) { name = "Skin" }, new Material(lit) { name = "Eyes" } };
            var r = item.GetComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            // The MainCamera tag makes Camera.main return this camera.
            var cam = new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" }.transform;
            cam.position = new Vector3(2.5f, 0f, 0f);
            return (c, r, mats, cam);
        }

        /// <summary>
        /// Reads the alpha from a slot's property block; an empty block means no override and
        /// counts as fully opaque.
        /// </summary>
        private static float Opacity(Renderer r, int slot)
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block, slot);
            return block.isEmpty ? 1f : block.GetColor("_BaseColor").a;
        }

        [Fact]
        public void HeldItemFadesAsTheCameraComesClose()
        {
            var (c, r, mats, cam) = SeeThroughScene();
            EngineLoop.Step(1);
            Assert.Equal(mats, r.sharedMaterials);
            cam.position = new Vector3(0.75f, 0f, 0f); // 0.25 m from the surface
            EngineLoop.Step(1);
            // Near the camera, each slot's material is replaced by a copy with a suffix and queue
            // 3000, and the opacity goes into per-slot property blocks.
            Assert.Equal(new[] { "Skin (SeeThrough)", "Eyes (SeeThrough)" }, r.sharedMaterials.Select(m => m.name));
            Assert.Equal(3000, r.sharedMaterials[0].renderQueue);
            Assert.Equal(0.6f, Opacity(r, 0), 4);
            Assert.Equal(0.6f, Opacity(r, 1), 4);
            cam.position = new Vector3(0.55f, 0f, 0f);
            EngineLoop.Step(1);
            // At 0.05 m from the surface slot 0 drops to 0.2.
            Assert.Equal(0.2f, Opacity(r, 0), 4);

            cam.position = new Vector3(2.5f, 0f, 0f);
            EngineLoop.Step(1);
            // Moving away brings back the original shared materials and clears the blocks.
            Assert.Equal(mats, r.sharedMaterials);
            Assert.Equal(1f, Opacity(r, 0));
            cam.position = new Vector3(0.75f, 0f, 0f);
            EngineLoop.Step(1);
            // Letting go of the item also restores it.
            c.data.currentItem = null;
            EngineLoop.Step(1);
            Assert.Equal(mats, r.sharedMaterials);
            Assert.Equal(1f, Opacity(r, 1));
        }

        [Fact]
        public void HeldItemSeeThroughBackflipOnlyAndOff()
        {
            var (c, r, mats, cam) = SeeThroughScene();
            cam.position = new Vector3(0.75f, 0f, 0f);
            var enabled = _plugin.Entry<bool>("HeldItemSeeThrough", "Enabled");
            // Read as a raw entry and set through its serialized value.
            var trigger = _plugin.Config["HeldItemSeeThrough", "Trigger"];
            try
            {
                EngineLoop.Step(1);
                Assert.NotEqual(mats, r.sharedMaterials);
                enabled.Value = false;
                EngineLoop.Step(1);
                Assert.Equal(mats, r.sharedMaterials);
                Assert.Equal(1f, Opacity(r, 0));
                enabled.Value = true;

                trigger.SetSerializedValue("BackflipOnly");
                EngineLoop.Step(1);
                // With BackflipOnly, a near camera alone changes nothing.
                Assert.Equal(mats, r.sharedMaterials);
                var anims = c.GetComponent<CharacterAnimations>();
                anims.RPCA_PlayRemove(Flip, true);
                EngineLoop.Step(1);
                // During the backflip the fade applies at the same 0.25 m opacity.
                Assert.Equal(0.6f, Opacity(r, 0), 4);
                EndEmote(anims);
                EngineLoop.RunFor(0.6f); // the backflip lasts at least 0.5 s
                Assert.Equal(mats, r.sharedMaterials);
            }
            finally { enabled.Value = true; trigger.SetSerializedValue("Always"); }
        }

        // ---- RPCFloodFix ----

        private class Cold : Affliction { }

        /// <summary>
        /// Counts the recorded RPCs with a method name; each RPC test clears the list before and
        /// after.
        /// </summary>
        private static int Sent(string method) => OfflineRoom.SentRpcs.Count(s => s.MethodName == method);

        [Fact]
        public void RPCFloodFixSkipsZeroForces()
        {
            EngineLoop.LoadScene("Test");
            OfflineRoom.SentRpcs.Clear();
            var c = MakeCharacter();
            var hip = Part(c, BodypartType.Hip, Vector3.zero);
            try
            {
                c.AddForceAtPosition(Vector3.zero, Vector3.zero, 1f);
                // A zero force sends nothing.
                Assert.Equal(0, Sent("RPCA_AddForceAtPosition"));
                // A 1e-7 force is still sent.
                c.AddForceAtPosition(new Vector3(0f, 1e-7f, 0f), Vector3.zero, 1f);
                c.AddForceAtPosition(Vector3.up * 50f, Vector3.zero, 1f);
                Assert.Equal(2, Sent("RPCA_AddForceAtPosition"));
                Assert.Equal(1f, hip.Rig.linearVelocity.y, 4);
            }
            finally { OfflineRoom.SentRpcs.Clear(); }
        }

        [Fact]
        public void RPCFloodFixSkipsPoisonClearsWithNothingToClear()
        {
            EngineLoop.LoadScene("Test");
            OfflineRoom.SentRpcs.Clear();
            var aff = MakeCharacter().gameObject.AddComponent<CharacterAfflictions>();
            try
            {
                // Clearing with no afflictions, and then with only a non-poison one, sends
                // nothing.
                aff.ClearPoisonAfflictions();
                aff.afflictionList.Add(new Cold());
                aff.ClearPoisonAfflictions();
                Assert.Equal(0, Sent("RPCA_SyncAfflictions"));
                aff.afflictionList.Add(new Affliction_PoisonOverTime());
                // Poison over time and zombie bite each lead to a sync: two sends, and only Cold
                // is left.
                aff.ClearPoisonAfflictions();
                aff.afflictionList.Add(new Affliction_ZombieBite());
                aff.ClearPoisonAfflictions();
                Assert.Equal(2, Sent("RPCA_SyncAfflictions"));
                Assert.IsType<Cold>(Assert.Single(aff.afflictionList));
            }
            finally { OfflineRoom.SentRpcs.Clear(); }
        }

        [Fact]
        public void RPCFloodFixSendsEverythingWhenOff()
        {
            EngineLoop.LoadScene("Test");
            OfflineRoom.SentRpcs.Clear();
            var c = MakeCharacter();
            var aff = c.gameObject.AddComponent<CharacterAfflictions>();
            var force = _plugin.Entry<bool>("RPCFloodFix", "SkipZeroForce");
            var poison = _plugin.Entry<bool>("RPCFloodFix", "SkipEmptyPoisonClear");
            force.Value = poison.Value = false;
            try
            {
                // With both skips off, even the zero force and the empty clear are sent.
                c.AddForceAtPosition(Vector3.zero, Vector3.zero, 1f);
                aff.ClearPoisonAfflictions();
                Assert.Equal(1, Sent("RPCA_AddForceAtPosition"));
                Assert.Equal(1, Sent("RPCA_SyncAfflictions"));
            }
            finally { force.Value = poison.Value = true; OfflineRoom.SentRpcs.Clear(); }
        }
    }
}
