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
            syncer.sinceLastPackageUpdate = 1f;
            return new RemotePlayer { Character = character, Syncer = syncer, Hip = parts[0].Rig, Arm = parts[1].Rig, Camera = cam.transform };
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

            Assert.True(r.Hip.isKinematic && r.Arm.isKinematic);
            Assert.Equal(RigidbodyInterpolation.None, r.Arm.interpolation);
            Assert.Equal(Remote.hipLocation, r.Hip.position);
            Assert.Equal(Remote.hipLocation, r.Hip.transform.position);
            Assert.True(r.Character.data.isGrounded);
            Assert.Equal(Remote.groundPos, r.Character.data.groundPos);
            Assert.Equal(Remote.averageVelocity, r.Character.data.avarageVelocity);
            Assert.Equal(r.Character.refs.items.GetItemHoldPos(item, false), item.transform.position);
            Assert.Equal(RigidbodyInterpolation.None, item.rig.interpolation);

            r.Camera.position = new Vector3(0, 0, 45);
            EngineLoop.Step(2);
            Assert.False(r.Hip.isKinematic || r.Arm.isKinematic);
            Assert.Equal(RigidbodyInterpolation.Interpolate, r.Arm.interpolation);
            Assert.Equal(RigidbodyInterpolation.Interpolate, item.rig.interpolation);
            Assert.Equal(Remote.averageVelocity, r.Arm.linearVelocity);
        }

        [Fact]
        public void PlayersThatMustKeepPhysicsAreReleasedOrNeverFrozen()
        {
            var enabled = _plugin.Entry<bool>("MyBananaSupport", "Enabled");
            var r = Build();
            r.Character.data.dead = true;
            EngineLoop.Step(3);
            Assert.False(r.Hip.isKinematic);
            r.Character.data.dead = false;
            EngineLoop.Step(3);
            Assert.True(r.Hip.isKinematic);

            new GameObject("Peel").AddComponent<BananaPeel>().RPCA_TriggerBanana(r.Character.photonView.ViewID);
            Assert.False(r.Hip.isKinematic);

            r.Character.data.currentRagdollControll = 1f;
            EngineLoop.Step(3);
            Assert.True(r.Hip.isKinematic);
            try
            {
                enabled.Value = false;
                EngineLoop.Step(3);
                Assert.False(r.Hip.isKinematic);
            }
            finally { enabled.Value = true; }
        }

        [BepInPlugin("my.calvarix.MyBananaDontHurtMe", "MyBananaDontHurtMe", "1.0.0")]
        private sealed class MyBananaDontHurtMe : BaseUnityPlugin
        {
            private void Awake() => Config.Bind("General", "Ragdoll Update Distance (Close)", 20f, "");
        }

        [Fact]
        public void WithMyBananaDontHurtMePlayersNearItsCloseDistanceAreLeftToIt()
        {
            var resolved = typeof(SomeTweaks.Features.MyBananaSupport).GetField("s_bananaResolved", BindingFlags.NonPublic | BindingFlags.Static);
            var r = Build();
            var banana = new GameObject("Banana").AddComponent<MyBananaDontHurtMe>();
            Chainloader.PluginInfos[banana.Info.Metadata.GUID] = banana.Info;
            resolved.SetValue(null, false);
            try
            {
                r.Camera.position = new Vector3(0, 0, 35);
                EngineLoop.Step(3);
                Assert.True(r.Hip.isKinematic);
                Assert.Contains("[MyBananaSupport] MyBananaDontHurtMe found. Ragdolls are handed over to it near its full-speed update distance.", _plugin.Log);

                r.Camera.position = new Vector3(0, 0, 30.5f);
                EngineLoop.Step(3);
                Assert.False(r.Hip.isKinematic);
                r.Camera.position = new Vector3(0, 0, 31.5f);
                EngineLoop.Step(3);
                Assert.False(r.Hip.isKinematic);
            }
            finally
            {
                Chainloader.PluginInfos.Remove(banana.Info.Metadata.GUID);
                resolved.SetValue(null, false);
                typeof(SomeTweaks.Features.MyBananaSupport).GetField("s_bananaClose", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
