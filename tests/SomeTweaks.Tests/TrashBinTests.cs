/*
 * Tests TrashBin and BiggerTrashBin in an "Airport" scene built from box colliders. Airport bins
 * grow and spread apart without hitting walls. A finished hold by the local player burns touching
 * ground items, plays a copy of the backpack fuel flame and raises a network event, and a received
 * event plays the flame at a nearby bin. Clean resets the scene and the recorded offline sends
 * before and after each test so sent-event assertions see only that test's traffic.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Bin = SomeTweaks.Features.TrashBin;

namespace SomeTweaks.Tests;

[Collection("Plugin")]
public class TrashBinTests
{
    private readonly PluginFixture _plugin;
    public TrashBinTests(PluginFixture plugin) { _plugin = plugin; }

    internal static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
    /// <summary>
    /// Unity's Vector3 == is an approximate comparison, so small float error passes.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");
    /// <summary>
    /// Searches inactive objects as well and returns the first match by name, or null.
    /// </summary>
    internal static GameObject Find(string name) => Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(g => g.name == name);

    /// <summary>An empty scene and no recorded sends.</summary>
    internal static void Clean()
    {
        EngineLoop.LoadScene("Test");
        // Recorded sends accumulate across tests unless cleared here.
        OfflineRoom.SentEvents.Clear();
        OfflineRoom.SentRpcs.Clear();
    }

    internal static GameObject Box(string name, Vector3 pos, float size = 1f)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        return go;
    }

    /// <summary>
    /// A 0.1 m item box with a PhotonView owned by the given actor number; ground state unless
    /// given.
    /// </summary>
    internal static Item Item(Vector3 pos, int owner, ItemState state = ItemState.Ground)
    {
        var go = Box("Item", pos, 0.1f);
        go.AddComponent<PhotonView>().OwnerActorNr = owner;
        var item = go.AddComponent<Item>();
        item.itemState = state;
        return item;
    }

    internal static Character Character(int owner)
    {
        var go = new GameObject("Character");
        go.AddComponent<PhotonView>().OwnerActorNr = owner;
        return go.AddComponent<Character>();
    }

    /// <summary>A 1 m bin at the origin; the local backpack's flame is inactive, sideways, half size, with an inactive Custom-space child.</summary>
    private static GameObject BinAndFlame()
    {
        // The backpack sits under a character owned by actor 1. Its flame template is left
        // inactive, sideways, half scale, with a Custom-space child, so the tests can see what the
        // burn changes on the copy.
        var backpack = new GameObject("Backpack").AddComponent<CharacterBackpackHandler>();
        backpack.transform.SetParent(Character(1).transform, false);
        backpack.fuelFlameSFX = new SFX_Instance();
        var flame = backpack.fuelFlame = new GameObject("FuelFlame", typeof(ParticleSystem));
        flame.SetActive(false);
        flame.transform.SetParent(backpack.transform, false);
        flame.transform.localRotation = Quaternion.Euler(0, 0, -90);
        flame.transform.localScale = Vector3.one * 0.5f;
        var sparks = new GameObject("Sparks");
        sparks.SetActive(false);
        sparks.transform.SetParent(flame.transform, false);
        var main = sparks.AddComponent<ParticleSystem>().main;
        main.simulationSpace = ParticleSystemSimulationSpace.Custom;
        // The bin's name starts with "Trash", and it is placed last so its 1 m box rests on the
        // ground.
        return Box("TrashBin", V(0, 0.5f, 0));
    }

    [Fact]
    public void AirportTrashCollidersBecomeGrownSpreadClimbableBins()
    {
        Clean();
        GameObject a = null, b = null, c = null, lid = null;
        EngineLoop.LoadScene("Airport", () =>
        {
            a = Box("TrashA", V(0, 0.5f, 0));
            lid = Box("TrashLid", V(0, 1, 0));
            // The lid is a child of bin A and must not become a bin itself.
            lid.transform.SetParent(a.transform, true);
            b = Box("TrashB", V(1, 0.5f, 0));
            c = Box("TrashC", V(10, 0.5f, 0));
            Box("Wall", V(11.055f, 0.5f, 0));
        });
        Assert.True(a.GetComponent<Bin>() != null && lid.GetComponent<Bin>() == null);
        // Grown to 1.2, bins A and B (1 m apart) would overlap by 0.2. Each moves 0.1 m outward
        // and rises 0.1 m so its base stays on the ground.
        Near(Vector3.one * 1.2f, b.transform.localScale);
        Near(V(-0.1f, 0.6f, 0), a.transform.position);
        Near(V(1.1f, 0.6f, 0), b.transform.position);
        // The grown C (shrunk face at 10.58) hits the wall at 10.555: the nearest clear spot is 0.03 m away.
        Near(V(9.97f, 0.6f, 0), c.transform.position);
        // Only the bins move to layer 6; the lid keeps layer 0.
        Assert.Equal((6, 0), (c.layer, lid.layer)); // 6 = "Map"
        Clean();
    }

    [Fact]
    public void FinishedHoldBurnsTouchingGroundItemsWithAFlameAndAnEvent()
    {
        Clean();
        Item mine = null, foreign = null, held = null, far = null;
        GameObject bin = null;
        EngineLoop.LoadScene("Airport", () =>
        {
            bin = BinAndFlame();
            // With the bin grown to 1.2 its face is at x = 0.6, which the items 0.65 m away just
            // touch with their 0.05 m half size.
            mine = Item(V(0.65f, 0.5f, 0), 1);
            foreign = Item(V(0, 0.5f, 0.65f), 2);
            // Held and distant items survive; items owned by others are burned too.
            held = Item(V(-0.65f, 0.5f, 0), 1, ItemState.Held);
            far = Item(V(3, 0.5f, 0), 1);
        });
        bin.GetComponent<IInteractibleConstant>().Interact_CastFinished(global::Character.localCharacter);
        EngineLoop.Step();
        Assert.True(mine == null && foreign == null && held != null && far != null);

        var flame = Find("FuelFlame(Clone)");
        // The flame copy is stood upright above the bin at 0.72 scale, with every child active,
        // playing and hierarchy-scaled.
        Near(V(0, 1.26f, 0), flame.transform.position);
        Near(Vector3.up, flame.transform.up);
        Near(Vector3.one * 0.72f, flame.transform.localScale);
        foreach (var ps in flame.GetComponentsInChildren<ParticleSystem>(true))
            Assert.True(ps.gameObject.activeInHierarchy && ps.isPlaying && ps.main.scalingMode == ParticleSystemScalingMode.Hierarchy);
        // Custom simulation space becomes World, so sparks don't depend on a custom transform.
        Assert.Equal(ParticleSystemSimulationSpace.World, flame.transform.Find("Sparks").GetComponent<ParticleSystem>().main.simulationSpace);
        var sent = Assert.Single(OfflineRoom.SentEvents);
        var content = (object[])sent.Content;
        // A single event 173, tagged "SomeTweaks.TrashBurn", goes to the other players with the
        // bin's centre.
        Assert.Equal((173, "SomeTweaks.TrashBurn", ReceiverGroup.Others), ((int)sent.Code, (string)content[0], sent.Options.Receivers));
        Near(V(0, 0.6f, 0), (Vector3)content[1]);

        // The flame copy is destroyed within five seconds, so Unity's null check is true.
        EngineLoop.RunFor(5f);
        Assert.True(flame == null);
        Clean();
    }

    [Fact]
    public void BurnNeedsTheLocalPlayerATouchingItemAndTheSettings()
    {
        Clean();
        var enabled = _plugin.Entry<bool>("TrashBin", "Enabled");
        var bigger = _plugin.Entry<bool>("BiggerTrashBin", "Enabled");
        var climbable = _plugin.Entry<bool>("BiggerTrashBin", "Climbable");
        try
        {
            // Growing and climbing are off here, so the bin keeps scale 1 and layer 0.
            bigger.Value = climbable.Value = false;
            GameObject bin = null, empty = null;
            Item item = null;
            Interaction interaction = null;
            EngineLoop.LoadScene("Airport", () =>
            {
                bin = BinAndFlame();
                empty = Box("TrashEmpty", V(5, 0.5f, 0));
                item = Item(V(0.65f, 0.5f, 0), 1);
                new GameObject("Camera").AddComponent<MainCamera>().transform.position = V(0, 0.5f, -2);
                interaction = new GameObject("Interaction").AddComponent<Interaction>();
            });
            Near(Vector3.one, bin.transform.localScale);
            Assert.Equal(0, bin.layer);

            // Casts by a non-local character, or on a bin with no items, make no flame and send no
            // event.
            bin.GetComponent<IInteractibleConstant>().Interact_CastFinished(Character(2));
            empty.GetComponent<IInteractibleConstant>().Interact_CastFinished(global::Character.localCharacter);
            EngineLoop.Step();
            Assert.True(item != null && Find("FuelFlame(Clone)") == null);
            Assert.Empty(OfflineRoom.SentEvents);

            IInteractible found = null;
            // With the camera 2 m in front of the bin, the raycast finds the bin's component; once
            // TrashBin is disabled it finds nothing.
            interaction.DoInteractableRaycasts(ref found, 0f, false);
            Assert.Same(bin.GetComponent<Bin>(), found);
            enabled.Value = false;
            interaction.DoInteractableRaycasts(ref found, 0f, false);
            Assert.Null(found);
        }
        finally
        {
            enabled.Value = bigger.Value = climbable.Value = true;
            Clean();
        }
    }

    [Fact]
    public void ReceivedBurnPlaysTheFlameAtTheNearestBinWithinOneMetre()
    {
        Clean();
        var sync = _plugin.Entry<bool>("TrashBin", "SyncEffect");
        // Simulates event 173 from actor 2 with a tag and a position on the x axis at bin height.
        void Receive(string tag, float x) => OfflineRoom.Receive(173, new object[] { tag, V(x, 0.6f, 0) }, 2);
        try
        {
            EngineLoop.LoadScene("Airport", () => BinAndFlame());
            // A wrong tag and a position 1.5 m away both make no flame, and with SyncEffect off
            // even a valid event is ignored.
            Receive("Other.Burn", 0.5f);
            Receive("SomeTweaks.TrashBurn", 1.5f);
            sync.Value = false;
            Receive("SomeTweaks.TrashBurn", 0.5f);
            Assert.Null(Find("FuelFlame(Clone)"));
            sync.Value = true;
            Receive("SomeTweaks.TrashBurn", 0.5f);
            // A valid event 0.5 m away plays the flame at the bin's own spot, not at the received
            // position.
            Near(V(0, 1.26f, 0), Find("FuelFlame(Clone)").transform.position);
        }
        finally
        {
            sync.Value = true;
            Clean();
        }
    }
}
