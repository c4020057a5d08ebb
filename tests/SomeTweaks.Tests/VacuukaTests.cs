/*
 * Tests a plugin feature that gives the anti-zooka item a vacuum mode, using a simulated engine
 * loop and an offline Photon room that records sent RPCs and events. Zooka assembles a held
 * anti-zooka with its spawn, reduce-uses and antizooka actions and a two-material body, and keeps
 * that body and its materials in static fields. Airport loads the Airport scene with a camera and
 * builds the local character's zooka inside the load callback. Each test calls Clean before and
 * after itself to reset shared scene and network state, and tests that change the Enabled setting
 * restore it in finally.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;
using static SomeTweaks.Tests.TrashBinTests;

namespace SomeTweaks.Tests;

[Collection("Plugin")]
public class VacuukaTests
{
    /// <summary>
    /// Shared through the "Plugin" collection; it supplies config entries such as Vacuuka/Enabled.
    /// </summary>
    private readonly PluginFixture _plugin;
    public VacuukaTests(PluginFixture plugin) { _plugin = plugin; }

    /// <summary>
    /// Each Zooka call overwrites these, so assertions always see the most recently built zooka,
    /// which is the remote one in the events test.
    /// </summary>
    private static Material s_bright, s_dark;
    private static MeshRenderer s_body;

    /// <summary>An Anti-zooka held by the holder, aiming along +z from (0,1,0), with a textured and a dark material.</summary>
    private static Item Zooka(int owner, Character holder)
    {
        // The item sits at (0,1,0), is owned by actor owner and is held.
        var item = Item(V(0, 1, 0), owner, ItemState.Held);
        var go = item.gameObject;
        Object.DestroyImmediate(go.GetComponent<Collider>()); // not in its own aim
        item.holderCharacter = holder;
        item.usesLeft = 3;
        // The prefab is kept inactive so only spawned clones, named "Sphere(Clone)", appear in the
        // scene; the tests look for that name to tell whether a normal shot fired.
        var sphere = new GameObject("Sphere", typeof(SphereCollider), typeof(PhotonView), typeof(Peak.AntiSphere), typeof(AudioSource));
        sphere.SetActive(false);
        sphere.AddComponent<Peak.GrowOverTime>().endScale = 6f; // radius 3 m after 0.5 s
        var spawn = go.AddComponent<Peak.Action_RaycastSpawnSomething>();
        spawn.prefabToSpawn = sphere;
        spawn.rayOrigin = go.transform;
        go.AddComponent<Action_ReduceUses>();
        s_body = new GameObject("Body").AddComponent<MeshRenderer>();
        s_body.transform.SetParent(go.transform, false);
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        var tex = new Texture2D(1, 1);
        // One pixel (200,10,10,128); after the toggle the test expects (55,245,245,128), which is
        // each colour channel subtracted from 255 with alpha kept.
        tex.SetPixels32(new[] { new Color32(200, 10, 10, 128) });
        tex.Apply();
        s_bright = new Material(shader) { mainTexture = tex, color = Color.white };
        s_dark = new Material(shader) { color = new Color(0.05f, 0.05f, 0.05f) };
        // Bright comes before dark; the second toggle must restore exactly this array in this
        // order.
        s_body.sharedMaterials = new[] { s_bright, s_dark };
        go.AddComponent<Peak.Action_Antizooka>();
        return item;
    }

    /// <summary>
    /// Reads back a texture's single pixel. ReadPixels reads from the active render texture, so the
    /// blit target is made active first and cleared afterwards.
    /// </summary>
    private static Color32 Pixel(Texture t)
    {
        var read = new Texture2D(1, 1);
        Graphics.Blit(t, RenderTexture.active = new RenderTexture(1, 1, 0));
        read.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
        RenderTexture.active = null;
        return read.GetPixel(0, 0);
    }

    /// <summary>The game uses the item: each of its actions runs.</summary>
    private static void Use(Item zooka)
    {
        // In vacuum mode the test expects the two later actions to leave usesLeft at 3 and spawn
        // no sphere.
        zooka.GetComponent<Peak.Action_Antizooka>().RunAction();
        zooka.GetComponent<Peak.Action_RaycastSpawnSomething>().RunAction();
        zooka.GetComponent<Action_ReduceUses>().RunAction();
    }

    /// <summary>
    /// A new GUIManager is created on every call, so each prompt is read fresh.
    /// </summary>
    private static string Prompt(Item item) => new GameObject("GUI").AddComponent<GUIManager>().GetSecondaryInteractPrompt(item);

    /// <summary>
    /// Callers use the returned item at once, so the load callback has to have filled zooka by
    /// then.
    /// </summary>
    private static Item Airport(Action extra = null)
    {
        Item zooka = null;
        EngineLoop.LoadScene("Airport", () =>
        {
            new GameObject("Camera").AddComponent<MainCamera>();
            // Actor 1's character holds the zooka owned by actor 1, which makes the local player
            // its holder.
            zooka = Zooka(1, Character(1));
            extra?.Invoke();
        });
        return zooka;
    }

    [Fact]
    public void JoiningTheAirportPutsAnAntizookaInTheFirstEmptySlot()
    {
        Clean();
        EngineLoop.RunFor(2.1f); // lets give routines of earlier Airport loads end
        var enabled = _plugin.Entry<bool>("Vacuuka", "Enabled");
        var prefab = new GameObject("Prefabs");
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        // Both Items sit on an inactive object that survives scene loads. other fills slot 0, and
        // the zooka is registered in the item lookup under id 77, which finally removes again.
        var other = prefab.AddComponent<Item>();
        var zooka = prefab.AddComponent<Item>();
        zooka.itemID = 77;
        prefab.AddComponent<Peak.Action_Antizooka>();
        var lookup = SingletonAsset<ItemDatabase>.Instance.itemLookup;
        lookup[77] = zooka;
        // Loads the Airport with a player owned by actor 1 whose slot 0 is filled, optionally puts
        // the zooka in slot 2, then waits 2.1 s.
        Player Join(bool holding)
        {
            Player player = null;
            EngineLoop.LoadScene("Airport", () =>
            {
                Character(1);
                var go = new GameObject("Player");
                go.AddComponent<PhotonView>().OwnerActorNr = 1;
                player = go.AddComponent<Player>();
                player.itemSlots[0].SetItem(other, null);
                if (holding) player.itemSlots[2].SetItem(zooka, null);
            });
            EngineLoop.RunFor(2.1f);
            return player;
        }
        try
        {
            // Slot 0 is taken, so slot 1 is the first empty slot.
            var slot = Join(false).itemSlots[1];
            Assert.Same(zooka, slot.prefab);
            Assert.True(ItemInstanceDataHandler.TryGetInstanceData(slot.data.guid, out var data) && data == slot.data);
            var rpc = Assert.Single(OfflineRoom.SentRpcs);
            Assert.Equal(("SyncInventoryRPC", RpcTarget.Others, true), (rpc.MethodName, rpc.Target.Value, (bool)rpc.Parameters[1]));
            Assert.Equal(77, BitConverter.ToUInt16((byte[])rpc.Parameters[0], 1 + 18)); // slot 1's item id

            // A player who already carries a zooka gets no second one, and with the setting off
            // nobody gets one; the RPC count stays at one through both joins.
            Assert.True(Join(true).itemSlots[1].IsEmpty());
            enabled.Value = false;
            Assert.True(Join(false).itemSlots[1].IsEmpty());
            Assert.Single(OfflineRoom.SentRpcs);
        }
        finally
        {
            enabled.Value = true;
            lookup.Remove(77);
            Object.DestroyImmediate(prefab);
            Clean();
        }
    }

    [Fact]
    public void SecondaryUseTogglesVacuumModeWithInvertedMaterials()
    {
        Clean();
        var zooka = Airport();
        Assert.True(zooka.UIData.hasSecondInteract);
        Assert.Equal("Vacuuka", Prompt(zooka));

        // The first toggle swaps in tinted material copies, turns the dark material white and
        // flips the prompt.
        zooka.OnSecondaryStarted();
        var tinted = s_body.sharedMaterials;
        Assert.Equal(new Color32(55, 245, 245, 128), Pixel(tinted[0].GetTexture("_BaseMap")));
        Assert.Equal(Color.white, tinted[1].GetColor("_BaseColor"));
        Assert.Equal("Normal zooka", Prompt(zooka));
        // Code 175 goes to the other players and carries the name, the view ID and the new mode.
        var sent = Assert.Single(OfflineRoom.SentEvents);
        Assert.Equal((175, ReceiverGroup.Others), ((int)sent.Code, sent.Options.Receivers));
        Assert.Equal(new object[] { "SomeTweaks.VacuukaMode", zooka.photonView.ViewID, true }, (object[])sent.Content);

        zooka.OnSecondaryStarted();
        // Destroy takes effect only at the end of a frame, so a step is needed before the tinted
        // copies read as null under Unity's overloaded ==.
        EngineLoop.Step();
        Assert.Equal(new[] { s_bright, s_dark }, s_body.sharedMaterials);
        Assert.True(tinted[0] == null && tinted[1] == null);
        Assert.Equal("Vacuuka", Prompt(zooka));
        Assert.Equal(false, ((object[])OfflineRoom.SentEvents[1].Content)[2]);
        Clean();
    }

    [Fact]
    public void VacuumShotDestroysWhatLiesInsideTheGrownSphereInsteadOfShooting()
    {
        Clean();
        Item mine = null, held = null, far = null, stuck = null;
        PhotonView placed = null, scenePlaced = null;
        var zooka = Airport(() =>
        {
            // Sphere centre (0,1,9) with radius 3 m. mine (1.5 m away), stuck (about 1.41 m) and
            // the runtime anchor (1 m) lie inside. held is excluded because it is held, far is 5 m
            // away, and scenePlaced is not runtime-instantiated.
            Box("Wall", V(0, 1, 10.5f)); // the aim hits it at z 10; the sphere lands 1 m before
            mine = Item(V(1.5f, 1, 9), 1);
            held = Item(V(-1.5f, 1, 9), 1, ItemState.Held);
            far = Item(V(5, 1, 9), 1);
            stuck = Item(V(1, 0, 9), 2, ItemState.Held);
            stuck.GetComponent<Collider>().enabled = false;
            stuck.gameObject.AddComponent<StickyItemComponent>().stuckToCharacter = global::Character.localCharacter;
            placed = Box("Anchor", V(0, 0, 9), 0.2f).AddComponent<PhotonView>();
            placed.isRuntimeInstantiated = true;
            placed.gameObject.AddComponent<RopeAnchor>();
            scenePlaced = Box("Anchor", V(-1, 0, 9), 0.2f).AddComponent<PhotonView>();
            scenePlaced.gameObject.AddComponent<RopeAnchor>();
        });
        zooka.OnSecondaryStarted();
        // Clearing here drops the toggle's event so that only the shot event gets counted.
        OfflineRoom.SentEvents.Clear();
        EngineLoop.Step();
        Use(zooka);

        // In vacuum mode no normal sphere spawns and no use is spent, yet RPCA_Shoot still goes to
        // all.
        Assert.True(zooka.usesLeft == 3 && Find("Sphere(Clone)") == null);
        var rpc = Assert.Single(OfflineRoom.SentRpcs);
        Assert.Equal(("RPCA_Shoot", RpcTarget.All), (rpc.MethodName, rpc.Target.Value));
        var sent = Assert.Single(OfflineRoom.SentEvents);
        var content = (object[])sent.Content;
        // Code 174 carries the name, the sphere position, the view ID and true.
        Assert.Equal(new object[] { (byte)174, "SomeTweaks.VacuukaShot", zooka.photonView.ViewID, true }, new[] { sent.Code, content[0], content[2], content[3] });
        Near(V(0, 1, 9), (Vector3)content[1]);
        var sphere = Find("Vacuuka Sphere");
        Near(V(0, 1, 9), sphere.transform.position);
        Assert.Null(sphere.GetComponent<Collider>());

        // The sphere reaches full size at 0.5 s, so by 0.55 s the items inside are gone; by 1.0 s
        // in total the sphere itself is gone.
        EngineLoop.RunFor(0.55f);
        Assert.True(mine == null && stuck == null && placed == null);
        Assert.True(held != null && far != null && scenePlaced != null && sphere != null);
        EngineLoop.RunFor(0.45f);
        Assert.True(sphere == null);
        Clean();
    }

    [Fact]
    public void EventsFromOthersShowTheSphereAndSetTheirZookasMode()
    {
        Clean();
        Item remote = null, item = null;
        Airport(() =>
        {
            remote = Zooka(2, Character(2));
            item = Item(V(0, 0, 5), 1);
        });
        // One step after loading, the local client asks only actor 2, the remote zooka's owner,
        // for that zooka's mode.
        EngineLoop.Step();
        var query = Assert.Single(OfflineRoom.SentEvents);
        Assert.Equal(new object[] { "SomeTweaks.VacuukaModeQuery", remote.photonView.ViewID }, (object[])query.Content);
        Assert.Equal(new[] { 2 }, query.Options.TargetActors);

        // A mode event from the owner changes the remote zooka's prompt and tint and sends no
        // reply.
        OfflineRoom.Receive(175, new object[] { "SomeTweaks.VacuukaMode", remote.photonView.ViewID, true }, 2);
        Assert.Equal("Normal zooka", Prompt(remote));
        Assert.NotSame(s_bright, s_body.sharedMaterials[0]);
        Assert.Single(OfflineRoom.SentEvents);

        // A received shot shows the sphere at the given point and sends RPCA_Shoot to the local
        // player only; the item at the sphere's centre still exists afterwards.
        OfflineRoom.Receive(174, new object[] { "SomeTweaks.VacuukaShot", V(0, 0, 5), remote.photonView.ViewID, false }, 2);
        Near(V(0, 0, 5), Find("Vacuuka Sphere").transform.position);
        var rpc = Assert.Single(OfflineRoom.SentRpcs);
        Assert.Equal(("RPCA_Shoot", PhotonNetwork.LocalPlayer), (rpc.MethodName, rpc.TargetPlayer));
        EngineLoop.RunFor(0.6f);
        Assert.True(item != null);
        Clean();
    }

    [Fact]
    public void OutsideVacuumModeTheGameRunsAndOnlyTheLocalHolderToggles()
    {
        Clean();
        var enabled = _plugin.Entry<bool>("Vacuuka", "Enabled");
        try
        {
            var zooka = Airport();
            // Outside vacuum mode, holding secondary use builds no progress, and a normal use
            // spends one of 3 uses and spawns a sphere.
            zooka.ContinueUseSecondary();
            Assert.Equal(0f, zooka.progress);
            Use(zooka);
            Assert.True(zooka.usesLeft == 2 && Find("Sphere(Clone)") != null);

            // With another actor's character as holder, the toggle changes nothing and sends
            // nothing.
            zooka.holderCharacter = Character(2);
            zooka.OnSecondaryStarted();
            Assert.Equal("Vacuuka", Prompt(zooka));
            Assert.Empty(OfflineRoom.SentEvents);

            enabled.Value = false;
            // A second interact is offered only while the setting is on and the zooka has a
            // holder.
            Assert.False(Airport().UIData.hasSecondInteract);
            enabled.Value = true;
            Clean();
            Assert.False(Zooka(1, null).UIData.hasSecondInteract);
        }
        finally
        {
            enabled.Value = true;
            Clean();
        }
    }
}
