/*
 * In the Airport scene, adds a second mode to the Anti-zooka. A component attached when the item
 * is enabled lets the local holder's secondary press toggle the mode and recolors the item. In
 * that mode Harmony prefixes replace the firing path, so the shot spawns a local, non-networked
 * copy of the sphere that, for the shooter only, destroys ground items, stuck items and placed
 * objects inside its final radius before shrinking away. Photon raised events carry the shot and
 * the mode to other mod users, who replay the sphere without destroying anything. Init must run
 * first: it binds config, applies the patches, creates the persistent Runner that runs every
 * coroutine, and hooks scene loads. The static state shared across calls is the config entries,
 * the Runner, the sphere prefab captured from an enabled Anti-zooka, and a flag that keeps the
 * event handler from being added twice.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using DG.Tweening;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Airport only: Right-click while holding the Anti-zooka to toggle into Vacuuka mode.
    /// In Vacuuka mode, the shot disappears upon reaching maximum size. If there are
    /// items in that area, they are destroyed.
    ///
    /// The sphere is only spawned locally; the firing effects can be broadcast as in vanilla.
    /// Other SomeTweaks users see the sphere too (only the shooter destroys items).
    /// Players without this mod only see and hear the firing effects.
    /// </summary>
    [HarmonyPatch]
    public static class Vacuuka
    {
        /// <summary>
        /// Config section name, also passed to ItemNet and PlacedNet as a label when destroying.
        /// </summary>
        private const string Section = "Vacuuka";
        /// <summary>
        /// Every feature is gated on this scene name: InLobby compares it with the active scene,
        /// and the sceneLoaded handler compares it with the loaded scene.
        /// </summary>
        private const string LobbyScene = "Airport";

        /// <summary>
        /// Photon custom event code for shots; receivers also check the tag in the payload's first
        /// slot before trusting the data.
        /// </summary>
        private const byte ShotEventCode = 174;
        private const string ShotEventTag = "SomeTweaks.VacuukaShot";

        /// <summary>
        /// Config entries are assigned in Init and read through .Value at each use, so changing a
        /// setting applies to the next shot or event without a reload.
        /// </summary>
        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<float> s_shrinkTime;
        private static ConfigEntry<bool> s_syncEffect;
        private static ConfigEntry<bool> s_broadcastShoot;
        private static ConfigEntry<bool> s_debugLog;
        private static ConfigEntry<bool> s_destroyPlaced;
        private static ConfigEntry<bool> s_destroyStuck;
        private static ConfigEntry<bool> s_giveOnJoin;

        /// <summary>
        /// The only MonoBehaviour this static class owns; static code starts its coroutines (the
        /// give routine and every sphere burst) on it.
        /// </summary>
        private static Runner s_runner;
        /// <summary>
        /// Taken from the first enabled Anti-zooka's raycast-spawn component. It is the fallback
        /// when the shooter's own prefab is null and the default for received shots; while it is
        /// null, Play logs a warning and spawns nothing.
        /// </summary>
        private static GameObject s_spherePrefab;
        /// <summary>
        /// Keeps OnPhotonEvent from being added to EventReceived more than once across repeated
        /// Airport loads.
        /// </summary>
        private static bool s_eventHooked;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "In the Airport, right-click while holding the Anti-zooka to switch to Vacuuka mode (destroys items where the shot lands).");
            // Values are limited to 0.05–3 seconds; the same value drives both the scale tween and
            // the audio fade in Burst.
            s_shrinkTime = config.Bind(Section, "ShrinkTime", 0.4f,
                new ConfigDescription("Time (seconds) for the sphere to shrink and disappear after it reaches full size.",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            s_broadcastShoot = config.Bind(Section, "BroadcastShootEffect", true,
                "When firing in Vacuuka mode, only the firing effects (recoil, sound, muzzle flash) are sent to everyone as in vanilla (visible even to players without the mod). The sphere is not sent, so players without the mod won't see it. Turn off to not send the firing effects either.");
            s_syncEffect = config.Bind(Section, "SyncEffect", true,
                "SomeTweaks users can see each other's Vacuuka-mode shot effect and which mode a bazooka is in (its color) (applies to both sending and receiving).");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs shots, received events, destroyed items, etc.");
            s_destroyPlaced = config.Bind(Section, "DestroyPlacedObjects", true,
                "In Vacuuka mode, also destroys placed objects (pitons, ropes, vines, built objects, etc.) in addition to items. Objects that are part of the scene from the start (such as the rope hanging in the Airport) are not destroyed.");
            s_destroyStuck = config.Bind(Section, "DestroyStuckItems", true,
                "In Vacuuka mode, also destroys items stuck to someone's body (cactus balls, etc.).");

            // Applies every [HarmonyPatch] method declared in this class, both prefixes and
            // postfixes.
            harmony.PatchAll(typeof(Vacuuka));

            // The host object survives scene loads and is hidden and never saved, so the Runner
            // and its running coroutines outlive the Airport scene.
            GameObject runnerHost = new GameObject("SomeTweaks.Vacuuka");
            Object.DontDestroyOnLoad(runnerHost);
            runnerHost.hideFlags = HideFlags.HideAndDontSave;
            s_runner = runnerHost.AddComponent<Runner>();

            s_giveOnJoin = config.Bind(Section, "GiveOnJoin", true,
                "When you enter the Airport without an Anti-zooka, puts one into an empty item slot (does nothing if there is no empty slot).");

            // Runs on every scene load but acts only for the Airport. Other scenes leave the event
            // hook in place, and OnPhotonEvent filters them out with InLobby.
            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (scene.name == LobbyScene)
                {
                    // Hooked here rather than in Init because NetworkingClient may still be null
                    // at startup. HookEvents returns early once it has succeeded, so repeated
                    // loads add a single handler.
                    HookEvents();
                    if (s_enabled.Value && s_giveOnJoin.Value)
                        s_runner.StartCoroutine(GiveAntizookaRoutine());
                }
            };
        }

        /// <summary>
        /// Gives the local player an Anti-zooka once per Airport load. It waits until the
        /// character, the player and the room exist, then inserts the item into the first empty
        /// slot and pushes the whole inventory to the other players.
        /// </summary>
        private static IEnumerator GiveAntizookaRoutine()
        {
            // Wait until the local character and the room are ready, then a little longer.
            float waited = 0f;
            while (Character.localCharacter == null || Player.localPlayer == null || !PhotonNetwork.InRoom)
            {
                // Gives up if the scene changes, or after about 60 seconds of unscaled time, which
                // is about 3600 frames at 60 fps.
                if (!InLobby || waited > 60f)
                    yield break;
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Extra settling delay in scaled time after the game objects appear.
            yield return new WaitForSeconds(2f);

            Character character = Character.localCharacter;
            Player player = Player.localPlayer;
            // Checked again after the wait, because the scene, the local objects or the setting
            // may have changed during the two seconds.
            if (!InLobby || character == null || player == null || !s_giveOnJoin.Value)
                yield break;

            // Resolved on each run, by scanning the item database for the component rather than by
            // a stored id.
            Item prefab = FindAntizookaPrefab();
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Vacuuka] Anti-zooka not found in ItemDatabase");
                yield break;
            }

            // Already have one somewhere (hand or back) → nothing to do.
            if (player.HasInAnySlot(prefab.itemID))
                yield break;

            // Find an empty item slot.
            ItemSlot empty = null;
            // Takes the first slot that is non-null and empty, in itemSlots order; the backpack
            // and temp slots are not considered.
            foreach (ItemSlot slot in player.itemSlots)
            {
                if (slot != null && slot.IsEmpty())
                {
                    empty = slot;
                    break;
                }
            }

            if (empty == null)
            {
                if (s_debugLog.Value) Plugin.Log.LogInfo("[Vacuuka] no empty slot, skip giving Anti-zooka");
                yield break;
            }

            // Fresh instance data with a new Guid is registered with the handler before it is
            // assigned, so the slot holds data the handler knows about.
            ItemInstanceData data = new ItemInstanceData(System.Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            empty.SetItem(prefab, data);

            // Serializes the regular, backpack and temp slots together and sends them only to the
            // other players, since the local slot was already set directly.
            byte[] bytes = IBinarySerializable.ToManagedArray<InventorySyncData>(
                new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
            player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, bytes, true);

            if (s_debugLog.Value)
                Plugin.Log.LogInfo($"[Vacuuka] gave Anti-zooka (slot {empty.itemSlotID})");
        }

        /// <summary>
        /// Returns the first database item carrying Action_Antizooka, in the dictionary's
        /// enumeration order, or null when none does.
        /// </summary>
        private static Item FindAntizookaPrefab()
        {
            foreach (Item candidate in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
            {
                if (candidate != null && candidate.GetComponent<Peak.Action_Antizooka>() != null)
                    return candidate;
            }
            return null;
        }

        private static bool InLobby => SceneManager.GetActiveScene().name == LobbyScene;

        /// <summary>
        /// True only when the item exists, carries a VacuukaState and that state is active. state
        /// is set to null first because an out parameter must be assigned on every path.
        /// </summary>
        private static bool IsVacuum(Item item, out VacuukaState state)
        {
            state = null;
            return item != null && item.TryGetComponent(out state) && state.Active;
        }

        // Attach the mode component to the Anti-zooka and remember the sphere prefab it spawns.
        [HarmonyPatch(typeof(Peak.Action_Antizooka), nameof(Peak.Action_Antizooka.OnEnable))]
        [HarmonyPostfix]
        private static void AntizookaOnEnablePostfix(Peak.Action_Antizooka __instance)
        {
            // The VacuukaState check makes repeated OnEnable calls a no-op, so the component and
            // its Toggle subscription are added once per item.
            Item item = __instance.item;
            if (!s_enabled.Value || item == null || !InLobby || item.GetComponent<VacuukaState>() != null) return;

            // Remembers the spawned sphere for later shots that lack their own prefab, and for
            // received shots.
            if (item.TryGetComponent(out Peak.Action_RaycastSpawnSomething spawn) && spawn.prefabToSpawn != null)
                s_spherePrefab = spawn.prefabToSpawn;

            VacuukaState state = item.gameObject.AddComponent<VacuukaState>();
            state.Setup(item);

            // Remote copies ask the owner for the current mode, since mode events may arrive before this item exists.
            if (item.photonView != null && !item.photonView.IsMine)
                state.QueryOwnerLater();
        }

        // Secondary use only toggles the mode; skip the vanilla continue-use handling.
        [HarmonyPatch(typeof(Item), nameof(Item.ContinueUseSecondary))]
        [HarmonyPrefix]
        private static bool ContinueUseSecondaryPrefix(Item __instance)
        {
            // Returns false, which skips vanilla, for any item that has a VacuukaState, whether
            // active or not; secondary use on such an item only toggles the mode.
            return !__instance.TryGetComponent(out VacuukaState _);
        }

        [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.GetSecondaryInteractPrompt))]
        [HarmonyPostfix]
        private static void SecondaryPromptPostfix(Item item, ref string __result)
        {
            // The prompt names the mode a press switches to: when active it shows the normal-mode
            // label, otherwise the cleaning-mode label.
            if (item != null && item.TryGetComponent(out VacuukaState state))
                __result = Loc.Get(state.Active ? Loc.Key.NormalMode : Loc.Key.CleaningMode);
        }

        [HarmonyPatch(typeof(Peak.Action_Antizooka), nameof(Peak.Action_Antizooka.RunAction))]
        [HarmonyPrefix]
        private static bool AntizookaRunActionPrefix(Peak.Action_Antizooka __instance)
        {
            Item item = __instance.item;
            // Normal mode returns true so vanilla RunAction runs unchanged.
            if (!IsVacuum(item, out _))
                return true;

            // Only the owner plays the firing effects, either for everyone as in vanilla or just locally.
            if (item.photonView.IsMine)
            {
                // The same vanilla RPC either goes to every client or is routed to the local
                // player only; either way the vanilla RunAction is then skipped.
                if (s_broadcastShoot.Value)
                    item.photonView.RPC("RPCA_Shoot", RpcTarget.All);          // Everyone, including players without the mod
                else
                    item.photonView.RPC("RPCA_Shoot", PhotonNetwork.LocalPlayer); // Local player only
            }
            return false;
        }

        [HarmonyPatch(typeof(Peak.Action_RaycastSpawnSomething), nameof(Peak.Action_RaycastSpawnSomething.RunAction))]
        [HarmonyPrefix]
        private static bool RaycastSpawnRunActionPrefix(Peak.Action_RaycastSpawnSomething __instance)
        {
            Item item = __instance.item;
            if (!IsVacuum(item, out _))
                return true;

            // Aim uses the camera's forward. On a hit, the sphere sits backOffFromHitDistance
            // short of the hit point; otherwise it is placed along the camera's forward from
            // rayOrigin. For example, maxDistance 30 and back-off 1 place it 29 units out.
            Vector3 direction = MainCamera.instance.transform.forward;
            Vector3 pos = __instance.hitRecentRaycast
                ? __instance.raycastResult.point - direction * __instance.backOffFromHitDistance
                : __instance.rayOrigin.position + direction * (__instance.maxDistance - __instance.backOffFromHitDistance);

            // Prefers this item's own prefab and falls back to the one remembered at OnEnable.
            GameObject prefab = __instance.prefabToSpawn != null ? __instance.prefabToSpawn : s_spherePrefab;

            if (s_debugLog.Value) Plugin.Log.LogInfo($"[Vacuuka] shoot at {pos}");

            // Only this call passes destroyItems: true, so the shooter alone destroys items and
            // every receiver plays the visual only.
            s_runner.Play(prefab, pos, destroyItems: true);
            SendShot(item, pos);
            // Skipping vanilla spawning means no networked sphere is created, so players without
            // the mod never see one.
            return false;
        }

        // Don't consume uses in Vacuuka mode.
        [HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.RunAction))]
        [HarmonyPrefix]
        private static bool ReduceUsesRunActionPrefix(Action_ReduceUses __instance)
        {
            // Returns false only in Vacuuka mode, so normal shots still use up charges.
            return !IsVacuum(__instance.item, out _);
        }

        // ---------------------------------------------------------------- Network

        private static void HookEvents()
        {
            // If the client is not ready yet, the flag stays false and the next Airport load tries
            // again.
            if (s_eventHooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            s_eventHooked = true;
        }

        // Sends the shot position, the item's view id and whether the firing effects were broadcast to the other players.
        private static void SendShot(Item item, Vector3 pos)
        {
            // Nothing is sent outside a room or when sync is off, in which case other mod users
            // see only whatever firing effects the RPC produced.
            if (!PhotonNetwork.InRoom || !s_syncEffect.Value) return;
            // -1 marks a missing view; receivers skip the lookup for negative ids and use the
            // remembered prefab.
            int viewId = item.photonView != null ? item.photonView.ViewID : -1;
            // Payload layout is [tag, position, view id, whether firing effects were broadcast].
            // Receivers are Others, so the shooter never replays its own shot.
            PhotonNetwork.RaiseEvent(
                ShotEventCode,
                new object[] { ShotEventTag, pos, viewId, s_broadcastShoot.Value },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Mode announcements and mode queries share this code; the tag in slot 0 tells them apart.
        /// </summary>
        private const byte ModeEventCode = 175;
        private const string ModeEventTag = "SomeTweaks.VacuukaMode";
        private const string ModeQueryTag = "SomeTweaks.VacuukaModeQuery";

        /// <summary>
        /// With a target, the state goes only to that actor, as a reply to a query; without one, it
        /// goes to every other player.
        /// </summary>
        private static void SendMode(Item item, bool active, int? target = null)
        {
            if (!PhotonNetwork.InRoom || !s_syncEffect.Value || item == null || item.photonView == null) return;
            RaiseEventOptions options = target.HasValue
                ? new RaiseEventOptions { TargetActors = new[] { target.Value } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(
                ModeEventCode,
                new object[] { ModeEventTag, item.photonView.ViewID, active },
                options,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Sent only from a remote copy whose owner is known; asks that owner alone for the current
        /// mode, carrying just the tag and the view id.
        /// </summary>
        private static void SendModeQuery(Item item)
        {
            if (!PhotonNetwork.InRoom || !s_syncEffect.Value || item == null || item.photonView == null ||
                item.photonView.Owner == null || item.photonView.IsMine)
                return;

            PhotonNetwork.RaiseEvent(
                ModeEventCode,
                new object[] { ModeQueryTag, item.photonView.ViewID },
                new RaiseEventOptions { TargetActors = new[] { item.photonView.Owner.ActorNumber } },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Looks up the item by view id; events for views that don't exist locally, or that lack a
        /// VacuukaState, are dropped, which is why new remote copies send a query.
        /// </summary>
        private static void OnModeEvent(EventData ev, object[] data)
        {
            if (data.Length < 2 || data[1] is not int viewId)
                return;

            PhotonView view = PhotonView.Find(viewId);
            if (view == null || !view.TryGetComponent(out VacuukaState state))
                return;

            if (data[0] as string == ModeQueryTag)
            {
                // The owner replies only when active. Inactive is every state's starting value, so
                // a silent owner leaves the querying copy correct.
                if (view.IsMine && state.Active)
                    SendMode(view.GetComponent<Item>(), true, ev.Sender);
                return;
            }

            // Announcements need a bool in slot 2; SetMode ignores it if it matches the current
            // mode.
            if (data[0] as string == ModeEventTag && data.Length >= 3 && data[2] is bool active)
            {
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[Vacuuka] received mode from actor {ev.Sender}: view {viewId} → {(active ? "vacuum" : "normal")}");
                state.SetMode(active);
            }
        }

        /// <summary>
        /// Receives every Photon event in the room, so anything other than the two codes returns at
        /// once.
        /// </summary>
        private static void OnPhotonEvent(EventData ev)
        {
            if (ev.Code == ModeEventCode)
            {
                if (s_enabled.Value && s_syncEffect.Value && InLobby
                    && ev.CustomData is object[] customData)
                    OnModeEvent(ev, customData);
                return;
            }

            if (ev.Code != ShotEventCode || !s_enabled.Value || !s_syncEffect.Value || !InLobby) return;
            // Shot payloads are checked field by field. PUN serializes Vector3, so the position
            // arrives as a Vector3 value.
            if (ev.CustomData is not object[] data || data.Length < 3 || data[0] as string != ShotEventTag) return;
            if (data[1] is not Vector3 pos || data[2] is not int viewId) return;

            GameObject prefab = s_spherePrefab;

            // A missing view still plays the sphere at the position with the remembered prefab;
            // only the firing-effect replay and the prefab choice depend on the view.
            PhotonView view = viewId >= 0 ? PhotonView.Find(viewId) : null;
            if (view != null)
            {
                // A missing fourth slot counts as not broadcast, so the firing effects are then
                // replayed locally, but only on an Anti-zooka view.
                bool playedFiringFx = data.Length >= 4 && data[3] is bool played && played;
                if (!playedFiringFx && view.TryGetComponent(out Peak.Action_Antizooka _)) // The sender didn't broadcast the firing effects
                    view.RPC("RPCA_Shoot", PhotonNetwork.LocalPlayer);

                // Uses the sender item's own prefab when the local copy has one, matching what the
                // shooter spawned.
                if (view.TryGetComponent(out Peak.Action_RaycastSpawnSomething spawn) && spawn.prefabToSpawn != null)
                    prefab = spawn.prefabToSpawn;
            }

            if (s_debugLog.Value)
                Plugin.Log.LogInfo($"[Vacuuka] received shot from actor {ev.Sender} at {pos} (view {viewId}, found {view != null})");

            // Receivers never destroy; destruction is done by the shooter and reaches others
            // through the ItemNet and PlacedNet calls.
            s_runner.Play(prefab, pos, destroyItems: false);
        }

        // ---------------------------------------------------------------- Effect runner

        /// <summary>Spawns a local copy of the sphere, strips its AntiSphere and colliders, and destroys items inside it once it reaches full size.</summary>
        private class Runner : MonoBehaviour
        {
            /// <summary>Instantiation data tag that marks transformed critter items.</summary>
            private const string TransformCritterMarker = "ImCritter.Visual";

            /// <summary>
            /// A null prefab means no Anti-zooka has been enabled locally and none was supplied, so
            /// the shot is only logged.
            /// </summary>
            public void Play(GameObject prefab, Vector3 pos, bool destroyItems)
            {
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("[Vacuuka] sphere prefab not found");
                    return;
                }

                StartCoroutine(Burst(prefab, pos, destroyItems));
            }

            /// <summary>
            /// Spawns a prepared copy, waits until it would be at full size, destroys items if
            /// asked, then tweens it out and destroys it. Each call runs as its own coroutine, so
            /// overlapping shots are independent.
            /// </summary>
            private static IEnumerator Burst(GameObject prefab, Vector3 pos, bool destroyItems)
            {
                // Instantiate inactive so the copy's components don't wake up before they are removed.
                bool wasActive = prefab.activeSelf;
                // Deactivating the prefab makes the clone start inactive, so its components don't
                // run before they are stripped. The finally block puts the prefab's original
                // active state back even if Instantiate throws.
                prefab.SetActive(false);
                GameObject go;
                try
                {
                    go = Object.Instantiate(prefab, pos, Quaternion.identity);
                }
                finally
                {
                    prefab.SetActive(wasActive);
                }

                go.name = "Vacuuka Sphere";

                // Fallback radius when the root has no SphereCollider; nested colliders are not
                // read.
                float radius = 0.5f;
                if (go.TryGetComponent(out SphereCollider sphereCollider))
                    radius = sphereCollider.radius;

                // Final radius (scaled) and time when GrowOverTime reaches maximum size.
                float growEndTime = 0.5f;
                Peak.GrowOverTime grow = go.GetComponent<Peak.GrowOverTime>();
                if (grow != null)
                {
                    // The collider radius times the growth end scale gives the final radius; for
                    // example 0.5 times 20 gives 10 m.
                    radius *= grow.endScale;
                    // The last curve key's time marks full size; 0.5 s is used when there is no
                    // GrowOverTime or its curve has no keys.
                    if (grow.scaleCurve != null && grow.scaleCurve.length > 0)
                        growEndTime = grow.scaleCurve.keys[grow.scaleCurve.length - 1].time;
                }

                // Remove the vanilla sphere's AntiSphere
                foreach (Peak.AntiSphere anti in go.GetComponentsInChildren<Peak.AntiSphere>(true))
                    Object.DestroyImmediate(anti);

                // Remove the reverb zone
                foreach (AudioReverbZone zone in go.GetComponentsInChildren<AudioReverbZone>(true))
                    Object.DestroyImmediate(zone);

                // DestroyImmediate is used because a deferred Destroy would only take effect at
                // the end of the frame, after SetActive(true) has already enabled these components
                // on the clone.
                foreach (Collider childCollider in go.GetComponentsInChildren<Collider>(true))
                    Object.DestroyImmediate(childCollider);

                // Remove PhotonViews so the local copy is never networked.
                foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                    Object.DestroyImmediate(view);

                // From here the copy is purely visual: it has no AntiSphere, reverb zone, collider
                // or PhotonView.
                go.SetActive(true); // Enable only after removing components

                // Scaled time, so a slowed timescale delays the destruction as well.
                yield return new WaitForSeconds(growEndTime);

                // Unity's null check catches a copy destroyed meanwhile, for example by a scene
                // unload.
                if (go == null) yield break;

                // Stop growing (hold the maximum size)
                if (grow != null) grow.enabled = false;

                // The colliders were removed, so use the position and the computed radius.
                if (destroyItems)
                    DestroyItemsInside(pos, radius);

                // Shrink and fade out sound
                float time = s_shrinkTime.Value;
                // InCubic starts slowly and finishes fast. The audio fades over the same
                // ShrinkTime.
                go.transform.DOScale(Vector3.zero, time).SetEase(Ease.InCubic);
                foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
                    source.DOFade(0f, time);

                // The object is destroyed 0.05 s after the tween ends, so with the default 0.4 s
                // it is removed at 0.45 s.
                Object.Destroy(go, time + 0.05f);
            }

            /// <summary>
            /// Recognized only by the first instantiation-data entry equalling the marker string; a
            /// null view or empty data returns false.
            /// </summary>
            private static bool IsTransformCritter(PhotonView view)
            {
                object[] data = view != null ? view.InstantiationData : null;
                return data is { Length: > 0 } && data[0] as string == TransformCritterMarker;
            }

            /// <summary>
            /// Three passes share one HashSet, so an item reached by several colliders, or by both
            /// the sphere pass and the stuck pass, is destroyed once.
            /// </summary>
            private static void DestroyItemsInside(Vector3 pos, float radius)
            {
                HashSet<Item> destroyed = new HashSet<Item>();

                // Items lying in the sphere. Transformed critters are force-destroyed, the rest go through the usual destruction.
                foreach (Collider hit in Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore))
                {
                    Item item = null;
                    if (!Item.TryGetItemFromCollider(hit, out item) || item == null) continue;
                    if (item.itemState != ItemState.Ground) continue; // Items held by a player are not destroyed
                    if (!destroyed.Add(item)) continue;               // Prevent double registration with multiple colliders

                    if (IsTransformCritter(item.photonView))
                    {
                        if (s_debugLog.Value)
                            Plugin.Log.LogInfo($"[Vacuuka] destroy transformed {item.GetItemName()} (owner: {item.photonView.Owner?.NickName})");
                        // Transformed critters go straight to the forced path; every other ground
                        // item uses DestroyForEveryone.
                        ItemNet.ForceDestroyForEveryone(item.photonView);
                    }
                    else
                    {
                        ItemNet.DestroyForEveryone(item, s_debugLog.Value, Section);
                    }
                }

                // Items stuck to players (StickyItemComponent) are not on the ground, so the sphere check above skips them.
                int stuckCount = 0;
                if (s_destroyStuck.Value)
                {
                    // Iterates a copy so the loop isn't affected if destruction changes the shared
                    // collection.
                    foreach (var sticky in new List<StickyItemComponent>(StickyItemComponent.ALL_STUCK_ITEMS))
                    {
                        if (sticky == null || sticky.stuckToCharacter == null || sticky.item == null) continue;
                        if (destroyed.Contains(sticky.item)) continue;
                        // Only the sticky component's position is compared with the radius, so an
                        // item whose center is just outside is kept even if part of it overlaps.
                        if (Vector3.Distance(sticky.transform.position, pos) > radius) continue;

                        if (s_debugLog.Value)
                            Plugin.Log.LogInfo($"[Vacuuka] destroy stuck {sticky.item.GetItemName()} on {sticky.stuckToCharacter.characterName}");

                        destroyed.Add(sticky.item);
                        ItemNet.ForceDestroyForEveryone(sticky.item.photonView);
                        stuckCount++;
                    }
                }

                // Placed objects (pitons, ropes, vines, bridges, etc.). Scene-preset objects are not deleted.
                int placedDestroyed = s_destroyPlaced.Value
                    ? PlacedNet.DestroyInside(pos, radius, s_debugLog.Value, Section)
                    : 0;

                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[Vacuuka] radius {radius:F2} m, destroyed {destroyed.Count} item(s) ({stuckCount} stuck to someone), {placedDestroyed} placed object(s)");
            }
        }

        // --------------------------------------------------------- Mode component
        // Added to the Anti-zooka. A right click (secondary start) toggles between the regular and the Vacuuka mode,
        // the HUD prompt shows the mode to switch to, and Vacuuka mode recolors the item.

        private class VacuukaState : MonoBehaviour
        {
            /// <summary>Inverted textures, cached per source texture.</summary>
            private static readonly Dictionary<Texture, Texture2D> s_invertedTextures = new Dictionary<Texture, Texture2D>();

            /// <summary>
            /// Each entry records a renderer with its pre-tint materials and the tinted copies, so
            /// RestoreColor can swap them back and destroy the copies.
            /// </summary>
            private readonly List<(Renderer renderer, Material[] original, Material[] tinted)> _tinted =
                new List<(Renderer, Material[], Material[])>();

            private Item _item;
            /// <summary>
            /// Starts false and changes only through SetMode, both for local toggles and for
            /// received events.
            /// </summary>
            public bool Active { get; private set; }

            /// <summary>
            /// Called once per item from the OnEnable patch. It makes the HUD show the secondary
            /// prompt and routes secondary starts to Toggle.
            /// </summary>
            public void Setup(Item item)
            {
                _item = item;
                item.UIData.hasSecondInteract = true;              // Show the secondary prompt in the HUD
                item.OnSecondaryStarted += Toggle;
            }

            /// <summary>
            /// Unsubscribing stops a destroyed component from being called by the item's secondary
            /// event.
            /// </summary>
            private void OnDestroy()
            {
                if (_item != null) _item.OnSecondaryStarted -= Toggle;
                // Put the original materials back and free the tinted copies.
                RestoreColor();
            }

            private void Toggle()
            {
                // Only the local holder toggles. Remote copies change only through received mode
                // events, which keeps each item's mode driven by one client.
                if (_item == null || _item.holderCharacter == null || !_item.holderCharacter.IsLocal) return;

                SetMode(!Active);
                // Broadcast after the local change, so others receive the new value.
                Vacuuka.SendMode(_item, Active);
                if (s_debugLog.Value) Plugin.Log.LogInfo($"[Vacuuka] mode: {(Active ? "vacuum" : "normal")}");
            }

            public void SetMode(bool active)
            {
                // Setting the same mode does nothing, which avoids repeated tinting from duplicate
                // events.
                if (Active == active) return;
                Active = active;
                if (Active) ApplyColor();
                else RestoreColor();
            }

            /// <summary>
            /// Called for remote copies only; the query is sent one frame later through a coroutine
            /// on this component.
            /// </summary>
            public void QueryOwnerLater()
            {
                StartCoroutine(Query());
            }

            private IEnumerator Query()
            {
                yield return null;
                Vacuuka.SendModeQuery(_item);
            }

            private void ApplyColor()
            {
                // Clearing earlier tints first means repeated calls never tint copies of tinted
                // materials.
                RestoreColor();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;                       // Particles keep their colors
                    if (r.GetComponentInParent<HandVisual>() != null) continue;   // Hand visuals are left alone

                    // The sharedMaterials getter returns a new array, so unwrapping entries in
                    // place does not change the renderer.
                    Material[] original = r.sharedMaterials;

                    // Unwrap see-through materials so the underlying originals are the ones recolored.
                    for (int i = 0; i < original.Length; i++) original[i] = HeldItemSeeThrough.Unwrap(original[i]);

                    Material[] tinted = new Material[original.Length];

                    // If a renderer mixes bright and dark materials, the dark ones become white copies of the first
                    // bright one. Everything else is inverted.
                    Material fullbright = null;
                    // The first non-dark material becomes the white template. For example, [black,
                    // red] gives a white copy of red in the black slot and an inverted red;
                    // [black, black] finds none, so both are inverted.
                    foreach (Material m in original)
                        if (m != null && !IsDark(m)) { fullbright = m; break; }

                    for (int i = 0; i < original.Length; i++)
                    {
                        if (original[i] == null) continue;
                        if (fullbright != null && IsDark(original[i]))
                        {
                            // The copy is made from the bright material so the white slot shares
                            // its shader and settings.
                            tinted[i] = new Material(fullbright) { hideFlags = HideFlags.DontSave, name = original[i].name + " (White)" };
                            MakeWhite(tinted[i]);
                        }
                        else
                        {
                            tinted[i] = new Material(original[i]) { hideFlags = HideFlags.DontSave };
                            Invert(tinted[i]);
                        }
                    }

                    // The renderer now holds only copies, which RestoreColor later destroys.
                    r.sharedMaterials = tinted;
                    _tinted.Add((r, original, tinted));
                }
            }

            /// <summary>Inverts the material's main textures, or its colors if it has none.</summary>
            private static void Invert(Material m)
            {
                Shader shader = m.shader;
                int count = shader.GetPropertyCount();

                // First, invert the main textures.
                bool texInverted = false;
                for (int i = 0; i < count; i++)
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Texture) continue;
                    string name = shader.GetPropertyName(i);
                    if (!IsMainTextureName(name)) continue;

                    Texture tex = m.GetTexture(name);
                    // Only 2D textures are processed; cubemaps, arrays and null slots are skipped.
                    if (tex == null || tex.dimension != UnityEngine.Rendering.TextureDimension.Tex2D) continue;

                    // The inverted texture comes from the shared cache, so materials using the
                    // same source reuse one copy.
                    m.SetTexture(name, GetInverted(tex));
                    texInverted = true;
                    if (s_debugLog.Value)
                        Plugin.Log.LogInfo($"[Vacuuka] invert texture {m.name} ({shader.name}).{name}");
                }

                // With an inverted texture, a dark base color would keep the result dark, so invert the dark colors too.
                if (texInverted)
                {
                    // Uses the same 0.1 threshold as IsDark. For example, a base color of (0.05,
                    // 0.05, 0.05) has luminance 0.05, so its dark color properties are inverted as
                    // well.
                    if (m.HasProperty("_BaseColor") && Luminance(m.GetColor("_BaseColor")) < 0.1f)
                        InvertDarkColors(m);
                    return;
                }

                // Fall back to inverting the color properties if there is no main texture
                for (int i = 0; i < count; i++)
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    string name = shader.GetPropertyName(i);

                    string lower = name.ToLowerInvariant();
                    // Names must contain "color" or "tint", and emission, outline, rim, specular
                    // and fresnel colors are excluded. For example, (0.2, 0.6, 1) becomes (0.8,
                    // 0.4, 0), with alpha unchanged.
                    if (!lower.Contains("color") && !lower.Contains("tint")) continue;
                    if (lower.Contains("emission") || lower.Contains("outline") || lower.Contains("rim") || lower.Contains("spec") || lower.Contains("fresnel")) continue;

                    Color c = m.GetColor(name);
                    m.SetColor(name, new Color(1f - c.r, 1f - c.g, 1f - c.b, c.a));
                    if (s_debugLog.Value)
                        Plugin.Log.LogInfo($"[Vacuuka] invert color {m.name} ({shader.name}).{name}");
                }
            }

            /// <summary>
            /// A material with no _BaseColor property is never treated as dark.
            /// </summary>
            private static bool IsDark(Material m) => m.HasProperty("_BaseColor") && Luminance(m.GetColor("_BaseColor")) < 0.1f;

            /// <summary>Makes a material plain white: white colors and main textures, black emission, no hue shift or scrolling.</summary>
            private static void MakeWhite(Material m)
            {
                Shader shader = m.shader;
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string name = shader.GetPropertyName(i);
                    string lower = name.ToLowerInvariant();
                    switch (shader.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            // Emission becomes black; other color or tint properties become white
                            // unless their names mention spec, status or shadow.
                            if (lower.Contains("emission")) m.SetColor(name, Color.black);
                            else if (lower.Contains("color") || lower.Contains("tint"))
                                if (!lower.Contains("spec") && !lower.Contains("status") && !lower.Contains("shadow")) m.SetColor(name, Color.white);
                            break;
                        case ShaderPropertyType.Texture:
                            if (IsMainTextureName(name)) m.SetTexture(name, Texture2D.whiteTexture);
                            break;
                    }

                    // Hue shift and scrolling would tint the white.
                    if (lower.Contains("hueshift") || lower.Contains("movement") || lower.Contains("scroll")) m.SetVector(name, Vector4.zero);
                }
                if (s_debugLog.Value) Plugin.Log.LogInfo($"[Vacuuka] painted white: {m.name}");
            }

            /// <summary>
            /// Weighted sum that counts green most and blue least: white gives 1 and pure green
            /// gives 0.7152.
            /// </summary>
            private static float Luminance(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

            /// <summary>Inverts the dark color properties only; bright and HDR colors are kept.</summary>
            private static void InvertDarkColors(Material m)
            {
                Shader shader = m.shader;
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    string name = shader.GetPropertyName(i);
                    string lower = name.ToLowerInvariant();
                    if (!lower.Contains("color")) continue;
                    if (name == "_Color") continue;                                          // The _Color tint is kept
                    if (lower.Contains("emission") || lower.Contains("spec") || lower.Contains("status") || lower.Contains("skin") || lower.Contains("outline") || lower.Contains("rim")) continue;

                    Color c = m.GetColor(name);
                    // For example, (0.1, 0.1, 0.1) has luminance 0.1, below 0.3, and becomes (0.9,
                    // 0.9, 0.9); (0.5, 0.5, 0.5) is kept.
                    if (c.maxColorComponent > 1f || Luminance(c) >= 0.3f) continue; // HDR and bright colors are exempt

                    m.SetColor(name, new Color(1f - c.r, 1f - c.g, 1f - c.b, c.a));
                    if (s_debugLog.Value)
                        Plugin.Log.LogInfo($"[Vacuuka] invert dark color {m.name} ({shader.name}).{name}");
                }
            }

            /// <summary>
            /// Case-insensitive substring match, so "_MainTex" and "_BaseMap" qualify; "_texture"
            /// has to match exactly.
            /// </summary>
            private static bool IsMainTextureName(string name)
            {
                string lower = name.ToLowerInvariant();
                return lower.Contains("maintex") || lower.Contains("basemap") || lower.Contains("basetex") ||
                       lower.Contains("albedo") || lower.Contains("diffuse") || lower == "_texture";
            }

            /// <summary>
            /// Results are cached per source texture for the life of the process; an entry is
            /// rebuilt only if the cached texture has been destroyed.
            /// </summary>
            private static Texture2D GetInverted(Texture src)
            {
                if (s_invertedTextures.TryGetValue(src, out Texture2D cached) && cached != null)
                    return cached;

                int w = src.width, h = src.height;
                // Blitting into a temporary render texture lets the pixels be read back even when
                // the source texture is not CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture prev = RenderTexture.active;

                Graphics.Blit(src, rt);
                RenderTexture.active = rt;

                var result = new Texture2D(w, h, TextureFormat.RGBA32, true)
                {
                    wrapMode = src.wrapMode,
                    filterMode = src.filterMode,
                    anisoLevel = src.anisoLevel,
                    hideFlags = HideFlags.DontSave,
                    name = src.name + " (Inverted)",
                };
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // The previous active render texture is put back and the temporary one released,
                // so other rendering isn't disturbed.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    // Each RGB channel becomes 255 minus itself and alpha is kept; (200, 50, 0,
                    // 128) becomes (55, 205, 255, 128).
                    pixels[i] = new Color32((byte)(255 - p.r), (byte)(255 - p.g), (byte)(255 - p.b), p.a);
                }
                result.SetPixels32(pixels);
                // Uploads the pixels, regenerates mipmaps and drops the CPU-side copy, so the
                // result can't be read again later.
                result.Apply(true, true);

                s_invertedTextures[src] = result;
                return result;
            }

            /// <summary>
            /// Called when the mode turns off, before each re-tint and on destroy; an empty list
            /// does nothing.
            /// </summary>
            private void RestoreColor()
            {
                foreach (var (renderer, original, tinted) in _tinted)
                {
                    if (renderer != null)
                    {
                        Material[] current = renderer.sharedMaterials;
                        // Bounded by both lengths in case the renderer's material count changed
                        // after tinting.
                        for (int i = 0; i < current.Length && i < tinted.Length; i++)
                        {
                            // The tinted material may be wrapped by HeldItemSeeThrough; only slots that still
                            // hold our tinted material get the original back.
                            if (current[i] != null && tinted[i] != null && HeldItemSeeThrough.Unwrap(current[i]) == tinted[i])
                                current[i] = original[i];
                        }
                        // Slots whose material no longer holds a tinted copy keep whatever
                        // material they have now.
                        renderer.sharedMaterials = current;
                    }

                    // Only the material copies are destroyed here; the inverted textures stay in
                    // the shared cache.
                    foreach (Material m in tinted)
                        if (m != null) Destroy(m);
                }
                _tinted.Clear();
            }
        }
    }
}
