/*
 * Tests BalloonPop, which gives balloons tied to the local character a Pop interaction. Scene
 * builds a main camera and a local character (actor 1) at z -5 with balloons and an Interaction.
 * Balloon places a tied balloon with a collider at z 1, with a chosen owner and layer.
 * Interaction.DoInteractableRaycasts shows which interactible the character would target. The
 * Enabled and LowPriority entries are switched and restored in finally, so the shared plugin keeps
 * them on.
 */
using Photon.Pun;
using SomeTweaks.Features;
using UnityEngine;
using Xunit;

namespace SomeTweaks.Tests
{
    /// <summary>
    /// An interactible that does nothing, placed on the ray behind a balloon to compete for the
    /// hit.
    /// </summary>
    public class Lever : MonoBehaviour, IInteractible
    {
        public bool IsInteractible(Character interactor) => true;
        public void Interact(Character interactor) { }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => "";
        public string GetName() => "";
    }

    [Collection("Plugin")]
    public class BalloonPopTests
    {
        private readonly PluginFixture _plugin;
        public BalloonPopTests(PluginFixture plugin) { _plugin = plugin; }

        /// <summary>
        /// Creates an object on the z axis; an owner above 0 adds a PhotonView with that actor
        /// number, while 0 leaves it without one.
        /// </summary>
        private static T Make<T>(string name, int owner, float z) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0, 0, z);
            if (owner > 0) go.AddComponent<PhotonView>().OwnerActorNr = owner;
            return go.AddComponent<T>();
        }

        private static (Character me, Interaction look) Scene()
        {
            EngineLoop.LoadScene("Test");
            new GameObject("Camera").AddComponent<MainCamera>();
            var me = Make<Character>("Me", 1, -5);
            me.refs.balloons = me.gameObject.AddComponent<CharacterBalloons>();
            return (me, me.gameObject.AddComponent<Interaction>());
        }

        private static TiedBalloon Balloon(Character me, int owner, int layer)
        {
            var b = Make<TiedBalloon>("Balloon", owner, 1);
            b.gameObject.AddComponent<BoxCollider>();
            b.gameObject.layer = layer;
            // Ties the balloon to the character's view; the test expects BalloonPop to be added
            // here for a local owner and not for a remote one.
            b.RPC_Init(me.photonView.ViewID);
            return b;
        }

        [Fact]
        public void OwnBalloonGetsOnePopThatPopsOnFinishedHold()
        {
            var (me, look) = Scene();
            var remote = Balloon(me, 2, 0);
            Assert.Null(remote.GetComponent<BalloonPop>());
            var b = Balloon(me, 1, 0);
            // A second init on the same balloon must not add a second component.
            b.RPC_Init(me.photonView.ViewID);
            Assert.Single(b.GetComponents<BalloonPop>());
            // The remote balloon sits at the same spot, so it is hidden to let the ray reach only
            // the local one.
            remote.gameObject.SetActive(false);

            IInteractible hit = null;
            look.DoInteractableRaycasts(ref hit, 0f, false);
            var pop = Assert.IsType<BalloonPop>(hit);
            Assert.Equal("Pop", pop.GetInteractionText());
            Assert.Equal("Balloon", pop.GetName());

            var enabled = _plugin.Entry<bool>("BalloonPop", "Enabled");
            // While off, the pop is neither targeted nor acted on when a hold finishes.
            enabled.Value = false;
            try
            {
                look.DoInteractableRaycasts(ref hit, 0f, false);
                Assert.Null(hit);
                pop.Interact_CastFinished(me);
                // One step lets any deferred destroy happen before the check.
                EngineLoop.Step();
                Assert.True(b != null);
            }
            finally { enabled.Value = true; }

            pop.Interact_CastFinished(me);
            EngineLoop.Step();
            // Back on, a finished hold destroys the balloon and takes it out of the character's
            // tied list.
            Assert.True(b == null);
            Assert.DoesNotContain(b, me.refs.balloons.tiedBalloons);
        }

        [Fact]
        public void LowPriorityPrefersWhatLiesBehindOwnBalloons()
        {
            var (me, look) = Scene();
            // The balloon at z 1 on layer 5 and the lever at z 2 behind it both lie on the ray
            // from z -5.
            var b = Balloon(me, 1, 5);
            var lever = Make<Lever>("Lever", 0, 2);
            lever.gameObject.AddComponent<BoxCollider>();

            IInteractible hit = null;
            look.DoInteractableRaycasts(ref hit, 0f, false);
            // With LowPriority on, the lever behind the balloon wins, and the balloon's layer
            // stays as it was set.
            Assert.Same(lever, hit);
            Assert.Equal(5, b.gameObject.layer);

            var low = _plugin.Entry<bool>("BalloonPop", "LowPriority");
            low.Value = false;
            try
            {
                // With LowPriority off, the nearer balloon is hit first.
                look.DoInteractableRaycasts(ref hit, 0f, false);
                Assert.IsType<BalloonPop>(hit);
            }
            finally { low.Value = true; }

            lever.gameObject.SetActive(false);
            // With nothing behind it, the balloon is still targeted under LowPriority.
            look.DoInteractableRaycasts(ref hit, 0f, false);
            Assert.IsType<BalloonPop>(hit);
            Assert.Equal(5, b.gameObject.layer);
        }
    }
}
