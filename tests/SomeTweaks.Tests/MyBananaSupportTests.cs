/*
 * Tests a feature that freezes the ragdolls of far-off remote players, posing them from their sync
 * data, and gives them physics back when the camera comes near. A frozen ragdoll has kinematic
 * rigidbodies with no interpolation. Build creates a main camera at the origin and a remote
 * character with a hip and a left arm, whose syncer holds the Remote packet. FrozenWithCameraAt
 * moves the camera and reports whether the hip is kinematic. The tests cover the switch between
 * far and near, hip placement between packets, players who must keep physics, the clamping of
 * NearDistance, and the hand-over to the MyBananaDontHurtMe plugin when it is registered.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class MyBananaSupportTests
    {
        private readonly PluginFixture _plugin;
        public MyBananaSupportTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// The packet puts the hip at z 50, moving 1 m/s along x, on ground at y -1.
        /// </summary>
        private static readonly CharacterSyncData Remote = new CharacterSyncData
        {
            hipLocation = new Vector3(0, 0, 50), averageVelocity = new Vector3(1, 0, 0),
            isGrounded = true, groundNormal = Vector3.up, groundPos = new Vector3(0, -1, 50),
        };

        private sealed class RemotePlayer
        {
            public Character Character;
            public CharacterSyncer Syncer;
            public Rigidbody Hip, Arm;
            public Transform Camera;
        }

        /// <summary>Another player's character 48 m from the camera, with synced data.</summary>
        private static RemotePlayer Build()
        {
            EngineLoop.LoadScene("Test");
            var cam = new GameObject("Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<MainCamera>();
            var go = new GameObject("Remote");
            go.transform.position = new Vector3(0, 0, 48);
            go.AddComponent<PhotonView>().OwnerActorNr = 2;
            var character = go.AddComponent<Character>();
            var parts = new List<Bodypart>();
            foreach (var type in new[] { BodypartType.Hip, BodypartType.Arm_L })
            {
                var p = new GameObject(type.ToString());
                p.transform.SetParent(go.transform, false);
                // Interpolation starts on so the tests can see it turned off while frozen and
                // restored afterwards.
                p.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
                var part = p.AddComponent<Bodypart>();
                part.partType = type;
                parts.Add(part);
            }
            character.refs.hip = parts[0];
            character.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
            character.refs.ragdoll.partList = parts;
            character.refs.items = go.AddComponent<CharacterItems>();
            go.AddComponent<CharacterMovement>();
            var syncer = go.AddComponent<CharacterSyncer>();
            syncer.RemoteValue = Optionable<CharacterSyncData>.Some(Remote);
            syncer.lastPosition = Optionable<Vector3>.Some(new Vector3(0, 0, 48));
            // With one second since the last packet, the hip is placed at the packet position
            // itself. The factor since × 10 is clamped at 1, so Lerp(48, 50, ...) gives 50.
            syncer.sinceLastPackageUpdate = 1f;
            return new RemotePlayer { Character = character, Syncer = syncer, Hip = parts[0].Rig, Arm = parts[1].Rig, Camera = cam.transform };
        }

        /// <summary>Moves the camera, runs three frames and tells whether the player's ragdoll is frozen.</summary>
        private static bool FrozenWithCameraAt(RemotePlayer r, float z)
        {
            r.Camera.position = new Vector3(0, 0, z);
            EngineLoop.Step(3);
            return r.Hip.isKinematic;
        }

        [Fact]
        public void AFarRemotePlayerIsPosedFromSyncDataAndGetsPhysicsBackWhenNear()
        {
            var r = Build();
            var item = new GameObject("Item").AddComponent<Item>();
            item.rig = item.gameObject.AddComponent<Rigidbody>();
            item.rig.interpolation = RigidbodyInterpolation.Interpolate;
            item.itemState = ItemState.Held;
            item.holderCharacter = r.Character;
            r.Character.data.currentItem = item;
            EngineLoop.Step(4);

            // With the camera at z 0 the hip is 50 m away, so the ragdoll is frozen and posed from
            // the packet. The held item sits at its hold position with interpolation off.
            Assert.True(r.Hip.isKinematic && r.Arm.isKinematic);
            Assert.Equal(RigidbodyInterpolation.None, r.Arm.interpolation);
            Assert.Equal(Remote.hipLocation, r.Hip.position);
            Assert.Equal(Remote.hipLocation, r.Hip.transform.position);
            Assert.True(r.Character.data.isGrounded);
            Assert.Equal(Remote.groundPos, r.Character.data.groundPos);
            Assert.Equal(Remote.averageVelocity, r.Character.data.avarageVelocity);
            Assert.Equal(r.Character.refs.items.GetItemHoldPos(item, false), item.transform.position);
            Assert.Equal(RigidbodyInterpolation.None, item.rig.interpolation);

            // At z 45 the hip is 5 m away, closer than the default NearDistance of 10. Physics and
            // interpolation come back, and the arm takes the packet's velocity.
            r.Camera.position = new Vector3(0, 0, 45);
            EngineLoop.Step(2);
            Assert.False(r.Hip.isKinematic || r.Arm.isKinematic);
            Assert.Equal(RigidbodyInterpolation.Interpolate, r.Arm.interpolation);
            Assert.Equal(RigidbodyInterpolation.Interpolate, item.rig.interpolation);
            Assert.Equal(Remote.averageVelocity, r.Arm.linearVelocity);
        }

        [Fact]
        public void BetweenPacketsTheHipIsPlacedFromSyncDataInsteadOfTheGamesFixedUpdate()
        {
            var r = Build();
            // Resetting the time to 0 makes the hip move from lastPosition z 48 toward z 50 over
            // 0.1 s.
            r.Syncer.sinceLastPackageUpdate = 0f;
            r.Hip.linearVelocity = Vector3.one; // the game's FixedUpdate would set it every tick
            // Each tick places the hip by the time since the packet; each frame draws it between the last two ticks.
            float prev = 0f, cur = 0f;
            int ticks = 0;
            for (int i = 0; i < 6; i++)
            {
                float since = r.Syncer.sinceLastPackageUpdate, fixedTime = Time.fixedTime;
                EngineLoop.Step();
                if (Time.fixedTime != fixedTime)
                {
                    // The tick position is Lerp(48, 50, since × 10); for example, since 0.05 gives
                    // z 49. On the first tick, prev and cur are the same.
                    prev = ticks++ == 0 ? Mathf.Lerp(48f, 50f, since * 10f) : cur;
                    cur = Mathf.Lerp(48f, 50f, since * 10f);
                }
                if (ticks == 0) continue;
                // The drawn position lies between the last two tick positions, by the fraction of
                // a fixed step that has passed since the last tick. It is checked to three
                // decimals.
                Assert.Equal(Mathf.Lerp(prev, cur, (Time.time - Time.fixedTime) / Time.fixedDeltaTime), r.Hip.position.z, 3);
            }
            // A value of 49 to 49.9 means the last tick came 0.05 to 0.095 s after the packet.
            Assert.InRange(cur, 49f, 49.9f);
            Assert.Equal(Vector3.one, r.Hip.linearVelocity);
        }

        [Fact]
        public void PlayersThatMustKeepPhysicsAreReleasedOrNeverFrozen()
        {
            var enabled = _plugin.Entry<bool>("MyBananaSupport", "Enabled");
            var r = Build();
            // A character owned by the local player is never frozen.
            r.Character.photonView.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            EngineLoop.Step(3);
            Assert.False(r.Hip.isKinematic);
            r.Character.photonView.OwnerActorNr = 2;
            // With no remote data the ragdoll stays unfrozen.
            r.Syncer.RemoteValue = Optionable<CharacterSyncData>.None;
            EngineLoop.Step(3);
            Assert.False(r.Hip.isKinematic);
            r.Syncer.RemoteValue = Optionable<CharacterSyncData>.Some(Remote);
            // A dead player stays unfrozen, and is frozen again once alive.
            r.Character.data.dead = true;
            EngineLoop.Step(3);
            Assert.False(r.Hip.isKinematic);
            r.Character.data.dead = false;
            EngineLoop.Step(3);
            Assert.True(r.Hip.isKinematic);

            // A banana peel trigger releases the ragdoll at once, without a frame step.
            new GameObject("Peel").AddComponent<BananaPeel>().RPCA_TriggerBanana(r.Character.photonView.ViewID);
            Assert.False(r.Hip.isKinematic);

            // With full ragdoll control the ragdoll can be frozen again.
            r.Character.data.currentRagdollControll = 1f;
            EngineLoop.Step(3);
            Assert.True(r.Hip.isKinematic);
            try
            {
                // Turning the feature off releases the ragdoll.
                enabled.Value = false;
                EngineLoop.Step(3);
                Assert.False(r.Hip.isKinematic);
            }
            finally { enabled.Value = true; }
        }

        [Fact]
        public void ANearDistanceNotBelowFarDistanceWarnsAndFarDistanceLessOneIsUsed()
        {
            var near = _plugin.Entry<float>("MyBananaSupport", "NearDistance");
            var r = Build();
            EngineLoop.Step(3);
            try
            {
                // 15 is not below FarDistance 12, so 11 is used. With the hip at z 50, a camera at
                // 38.5 is 11.5 m away, so the hip stays frozen; at 39.5 it is 10.5 m away and
                // released.
                near.Value = 15f;
                Assert.Contains("[MyBananaSupport] NearDistance (15) is not smaller than FarDistance (12). Using 11 instead.", _plugin.Log);
                Assert.True(FrozenWithCameraAt(r, 38.5f));
                Assert.False(FrozenWithCameraAt(r, 39.5f));
            }
            finally { near.Value = 10f; }
        }

        /// <summary>
        /// Registers under the GUID of MyBananaDontHurtMe and binds its close ragdoll distance
        /// entry at 20.
        /// </summary>
        [BepInPlugin("my.calvarix.MyBananaDontHurtMe", "MyBananaDontHurtMe", "1.0.0")]
        private sealed class MyBananaDontHurtMe : BaseUnityPlugin
        {
            private void Awake() => Config.Bind("General", "Ragdoll Update Distance (Close)", 20f, "");
        }

        [Fact]
        public void WithMyBananaDontHurtMePlayersNearItsCloseDistanceAreLeftToIt()
        {
            // The private static flag is cleared so the feature looks for the plugin again.
            var resolved = typeof(SomeTweaks.Features.MyBananaSupport).GetField("s_bananaResolved", BindingFlags.NonPublic | BindingFlags.Static);
            var r = Build();
            var banana = new GameObject("Banana").AddComponent<MyBananaDontHurtMe>();
            // Adding the plugin to Chainloader.PluginInfos lets the lookup find it.
            Chainloader.PluginInfos[banana.Info.Metadata.GUID] = banana.Info;
            resolved.SetValue(null, false);
            try
            {
                // At z 35 the hip is 15 m away and stays frozen. The log shows that the plugin was
                // found.
                Assert.True(FrozenWithCameraAt(r, 35));
                Assert.Contains("[MyBananaSupport] MyBananaDontHurtMe found. Ragdolls are handed over to it near its full-speed update distance.", _plugin.Log);

                // At z 30.5 and 31.5 the hip is 19.5 m and 18.5 m away, close to the plugin's 20
                // m, and the ragdoll is left unfrozen.
                Assert.False(FrozenWithCameraAt(r, 30.5f));
                Assert.False(FrozenWithCameraAt(r, 31.5f));
            }
            finally
            {
                // Unregisters the plugin, clears the lookup flag and empties the cached close
                // distance, so later tests do not see the plugin.
                Chainloader.PluginInfos.Remove(banana.Info.Metadata.GUID);
                resolved.SetValue(null, false);
                typeof(SomeTweaks.Features.MyBananaSupport).GetField("s_bananaClose", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
