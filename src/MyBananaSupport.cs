/*
 * Runs each remote player in one of two modes, tracked per Character in s_states. On every physics
 * tick, SyncerFixedUpdatePrefix decides whether a player is engaged or released. Engaged means a
 * kinematic ragdoll with the hip placed from synced positions; released means normal physics. The
 * choice rests on camera distance, with a gap between NearDistance and FarDistance so players at
 * the edge do not keep switching. While a player is engaged, the other patches take over the
 * per-frame hip position, the held item, the ground state and the average velocity, and each
 * checks TryGetActive first. Engage and Release save and restore the rigidbody settings they
 * change.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SomeTweaks.Features;

/// <summary>
/// Takes far-away remote players out of the physics simulation: their ragdoll
/// goes kinematic and the hip follows the synced position, interpolated per
/// tick and per frame. Players closer than NearDistance, or who are dead,
/// warping, carried, carrying someone, losing ragdoll control or lacking sync
/// data keep full physics. Held items are moved to the hand, and the ground
/// state and average velocity come from the owner's synced data.
///
/// When MyBananaDontHurtMe is installed, players near its close ragdoll update
/// distance are left to it. A player who slips on a banana peel is released.
/// </summary>
[HarmonyPatch]
public static class MyBananaSupport
{
    private const string Section = "MyBananaSupport";

    /// <summary>
    /// Used only by ResolveBanana to find the other plugin, by GUID, and its close-distance
    /// setting, by section and key.
    /// </summary>
    private const string BananaGuid = "my.calvarix.MyBananaDontHurtMe";
    private const string BananaSection = "General";
    private const string BananaCloseKey = "Ragdoll Update Distance (Close)";
    /// <summary>
    /// The two margins form a gap below that plugin's close distance. With a close distance of 20,
    /// an engaged player is released at 19 or more, and a released one is engaged only under 18;
    /// between 18 and 19 nothing changes.
    /// </summary>
    private const float BananaReleaseMargin = 1f;
    private const float BananaEngageMargin = 2f;

    private static ConfigEntry<bool> s_enabled;
    private static ConfigEntry<float> s_farDistance;
    private static ConfigEntry<float> s_nearDistance;
    private static ConfigEntry<float> s_ragdollControlThreshold;
    private static ConfigEntry<bool> s_debugLog;

    /// <summary>
    /// Set on the first enabled tick and never reset, so the lookup runs only once. A plugin that
    /// appears later is not picked up.
    /// </summary>
    private static bool s_bananaResolved;
    private static ConfigEntry<float> s_bananaClose;
    /// <summary>
    /// Cleared by CheckDistances, so the range warning can appear again after FarDistance or
    /// NearDistance changes.
    /// </summary>
    private static bool s_warnedBananaRange;

    /// <summary>
    /// Keyed by object identity. An entry is created on a player's first engage and removed only
    /// when that Character is destroyed.
    /// </summary>
    private static readonly Dictionary<Character, State> s_states =
        new Dictionary<Character, State>(RefComparer.Instance);

    private sealed class State
    {
        public Character character;
        public CharacterSyncer syncer;

        public bool active;
        /// <summary>
        /// Each ragdoll part's interpolation mode from before Engage, stored by its index in the
        /// part list and restored by Release.
        /// </summary>
        public RigidbodyInterpolation[] interpolation;

        /// <summary>
        /// prevHip and curHip are the hip goals of the last two ticks. hasHip stays false until one
        /// tick has run since Engage, so that first tick sets both to the same point.
        /// </summary>
        public bool hasHip;
        public Vector3 prevHip;
        public Vector3 curHip;

        // Held item moved by MovementFixedUpdatePostfix.
        public Item item;
        public Vector3 itemPos;
    }

    private sealed class RefComparer : IEqualityComparer<Character>
    {
        /// <summary>
        /// ReferenceEquals and RuntimeHelpers.GetHashCode make the match independent of any Equals
        /// or GetHashCode override on Character.
        /// </summary>
        public static readonly RefComparer Instance = new RefComparer();
        public bool Equals(Character a, Character b) => ReferenceEquals(a, b);
        public int GetHashCode(Character c) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(c);
    }

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true,
            "Reduces CPU load by taking far-away players' ragdolls out of the physics simulation and posing them directly from their animation. Only affects what you see; nothing is sent to others. Players who are falling, knocked out, carried, carrying someone or dead keep full physics.");
        s_farDistance = config.Bind(Section, "FarDistance", 12f,
            new ConfigDescription("Players farther than this (meters) stop using physics.", new AcceptableValueRange<float>(2f, 1000f)));
        s_nearDistance = config.Bind(Section, "NearDistance", 10f,
            new ConfigDescription("Players closer than this (meters) use physics again. Must be smaller than FarDistance; otherwise FarDistance - 1 is used.", new AcceptableValueRange<float>(1f, 1000f)));
        s_ragdollControlThreshold = config.Bind(Section, "RagdollControlThreshold", 0.99f,
            new ConfigDescription("Players whose ragdoll control is below this (falling, stumbling, passed out) use physics.", new AcceptableValueRange<float>(0f, 1f)));
        s_debugLog = config.Bind(Section, "DebugLog", false, "Logs every switch (player, distance, reason).");

        // Runs now and again whenever either distance changes, to warn about a bad pair and to
        // re-arm the banana range warning.
        CheckDistances();
        s_farDistance.SettingChanged += (_, _) => CheckDistances();
        s_nearDistance.SettingChanged += (_, _) => CheckDistances();

        harmony.PatchAll(typeof(MyBananaSupport));
    }

    private static void CheckDistances()
    {
        if (s_nearDistance.Value >= s_farDistance.Value)
        {
            Plugin.Log.LogWarning($"[MyBananaSupport] NearDistance ({s_nearDistance.Value}) is not smaller than FarDistance ({s_farDistance.Value}). Using {NearDistance} instead.");
        }

        s_warnedBananaRange = false;
    }

    /// <summary>
    /// Falls back to FarDistance minus one when the configured value is not smaller: near 10 with
    /// far 12 gives 10, and near 15 with far 12 gives 11. Players between this distance and
    /// FarDistance keep their current mode.
    /// </summary>
    private static float NearDistance => s_nearDistance.Value < s_farDistance.Value ? s_nearDistance.Value : s_farDistance.Value - 1f;

    /// <summary>
    /// Looks up MyBananaDontHurtMe's close ragdoll update distance, if that
    /// plugin is installed.
    /// </summary>
    private static void ResolveBanana()
    {
        // Marked as resolved before the lookup, so a missing plugin or setting is never searched
        // for again.
        s_bananaResolved = true;

        // Needs the plugin to be loaded, its instance created and a float entry under exactly this
        // section and key. Otherwise s_bananaClose stays null and no handover takes place.
        if (Chainloader.PluginInfos.TryGetValue(BananaGuid, out PluginInfo info)
            && info.Instance != null
            && info.Instance.Config.TryGetEntry(BananaSection, BananaCloseKey, out ConfigEntry<float> close))
        {
            s_bananaClose = close;
            Plugin.Log.LogInfo("[MyBananaSupport] MyBananaDontHurtMe found. Ragdolls are handed over to it near its full-speed update distance.");
        }
    }

    private static void DebugLog(Character character, string message)
    {
        if (s_debugLog.Value)
        {
            Plugin.Log.LogInfo($"[MyBananaSupport] {character.characterName}: {message}");
        }
    }

    /// <summary>Why this player must keep physics, or null when it may be frozen.</summary>
    private static string BlockReason(Character character, CharacterSyncer syncer)
    {
        // The checks run in this order and the first match is returned. The text only goes into
        // the log; any non-null result means the player keeps physics.
        CharacterData data = character.data;
        if (data.dead) return "dead";
        if (character.warping) return "warping";
        if (data.carrier != null) return "carried";
        if (data.carriedPlayer != null) return "carrying";
        if (data.currentRagdollControll < s_ragdollControlThreshold.Value) return "ragdoll";

        // The per-tick placement reads both lastPosition and RemoteValue, so a player missing
        // either one keeps physics.
        if (syncer.RemoteValue.IsNone || syncer.lastPosition.IsNone)
        {
            return "no sync data";
        }

        return null;
    }

    /// <summary>
    /// Replaces CharacterSyncer.FixedUpdate for far resting players: the hip is
    /// placed between the last two synced positions by the time since the last
    /// packet.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.FixedUpdate))]
    [HarmonyPrefix]
    private static bool SyncerFixedUpdatePrefix(CharacterSyncer __instance)
    {
        // Returning true lets the game's FixedUpdate run, so the local player's own syncer is
        // never changed.
        if (__instance.photonView.IsMine)
        {
            return true;
        }

        Character character = __instance.m_character;
        if (character == null || character.isBot || character.isZombie)
        {
            return true;
        }

        s_states.TryGetValue(character, out State state);

        // Turning the feature off releases each engaged player on its next tick instead of leaving
        // it kinematic.
        if (!s_enabled.Value)
        {
            if (state != null && state.active)
            {
                Release(state, "disabled");
            }

            return true;
        }

        Bodypart hip = character.refs.hip;
        // Prefers the game's MainCamera and falls back to Camera.main. With neither, no distance
        // can be measured, and the game's update runs.
        Transform cam = MainCamera.instance != null ? MainCamera.instance.transform :
                        Camera.main != null ? Camera.main.transform : null;
        if (hip == null || cam == null)
        {
            return true;
        }

        if (!s_bananaResolved)
        {
            ResolveBanana();
        }

        bool wasActive = state != null && state.active;
        float dist = Vector3.Distance(cam.position, hip.Rig.position);

        string blockReason = BlockReason(character, __instance);

        bool bananaFar = false;   // near MyBananaDontHurtMe's close distance
        bool engageWindow = true; // far enough inside it to take the player over

        if (s_bananaClose != null)
        {
            float bananaNear = s_bananaClose.Value;
            // Engaging needs the hip distance above FarDistance and the banana distance below the
            // close distance minus 2. With a close distance this low, the two rarely or never hold
            // together, so this warns once.
            if (!s_warnedBananaRange && bananaNear - BananaEngageMargin <= s_farDistance.Value)
            {
                s_warnedBananaRange = true;
                Plugin.Log.LogWarning($"[MyBananaSupport] MyBananaDontHurtMe's \"{BananaCloseKey}\" ({bananaNear}) is too close to FarDistance ({s_farDistance.Value}); ragdolls are left to MyBananaDontHurtMe.");
            }

            // Measured like MyBananaDontHurtMe does: from Camera.main to the
            // character's center.
            Camera bananaCam = Camera.main;
            // Without Camera.main, the hip distance is used instead.
            float bananaDist = bananaCam != null ? Vector3.Distance(character.Center, bananaCam.transform.position) : dist;
            bananaFar = bananaDist >= bananaNear - BananaReleaseMargin;
            engageWindow = bananaDist < bananaNear - BananaEngageMargin;
        }

        if (wasActive)
        {
            // Each of the three conditions releases the player; the order only decides which
            // reason is logged.
            if (blockReason != null)
            {
                Release(state, $"{blockReason} ({dist:F1}m)");
            }
            else if (dist < NearDistance)
            {
                Release(state, $"near ({dist:F1}m)");
            }
            else if (bananaFar)
            {
                Release(state, $"handed over to MyBananaDontHurtMe ({dist:F1}m)");
            }
        }
        else if (blockReason == null && dist > s_farDistance.Value && engageWindow)
        {
            if (state == null)
            {
                // A State is created once per character and reused for every later engage.
                state = new State { character = character, syncer = __instance };
                s_states[character] = state;
            }

            Engage(state, $"far ({dist:F1}m)");
        }

        if (state == null || !state.active)
        {
            return true;
        }

        // Ragdoll parts may have left kinematic mode since Engage.
        if (!hip.Rig.isKinematic)
        {
            SetKinematic(character, true);
        }

        // t is the fraction of one send interval that has passed since the last packet. At a
        // SerializationRate of 10 with 0.05 s since the packet, t is 0.5, and the hip sits halfway
        // from lastPosition to the new hip location. Vector3.Lerp clamps t, so after a late packet
        // the hip stays at the newest position.
        float t = __instance.sinceLastPackageUpdate * PhotonNetwork.SerializationRate;
        Vector3 goal = Vector3.Lerp(__instance.lastPosition.Value, __instance.RemoteValue.Value.hipLocation, t);

        hip.Rig.position = goal;
        hip.transform.position = goal;

        // Kept for SyncerUpdatePostfix, which interpolates between ticks.
        state.prevHip = state.hasHip ? state.curHip : goal;
        state.curHip = goal;
        state.hasHip = true;
        // Returning false skips the game's CharacterSyncer.FixedUpdate for this player while it is
        // engaged.
        return false;
    }

    private static bool TryGetActive(Character character, out State state)
    {
        // An entry alone is not enough, because released players keep their State; active must be
        // checked too.
        return s_states.TryGetValue(character, out state) && state.active;
    }

    /// <summary>
    /// Frozen ragdolls run without rigidbody interpolation, so the hip is
    /// interpolated between the last two ticks here every frame.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.Update))]
    [HarmonyPostfix]
    private static void SyncerUpdatePostfix(CharacterSyncer __instance)
    {
        Character character = __instance.m_character;
        if (character == null || !TryGetActive(character, out State state) || !state.hasHip)
        {
            return;
        }

        Bodypart hip = character.refs.hip;
        if (hip == null)
        {
            return;
        }

        // The fraction of a fixed step since the last physics tick. With fixedDeltaTime 0.02 and
        // 0.01 s elapsed, alpha is 0.5 and the hip is drawn halfway from prevHip to curHip.
        // Clamp01 keeps the hip between the two ticks.
        float alpha = Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);
        Vector3 pos = Vector3.Lerp(state.prevHip, state.curHip, alpha);
        hip.transform.position = pos;

        // Move a held item along with the hip.
        if (state.item != null && ReferenceEquals(state.item, character.data.currentItem))
        {
            // The item gets the same offset from curHip as the hip, and only while it is still the
            // character's current item.
            state.item.transform.position = state.itemPos + (pos - state.curHip);
        }
    }

    /// <summary>
    /// For far resting players, moves a held item to its hold position every
    /// tick, without rigidbody interpolation.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.FixedUpdate))]
    [HarmonyPostfix]
    private static void MovementFixedUpdatePostfix(CharacterMovement __instance)
    {
        Character character = __instance.character;
        if (character == null || !TryGetActive(character, out State state))
        {
            return;
        }

        Item item = character.data.currentItem;
        // Clearing state.item stops SyncerUpdatePostfix from moving an item this character no
        // longer holds.
        if (item == null || item.rig == null || item.itemState != ItemState.Held || !ReferenceEquals(item.holderCharacter, character))
        {
            state.item = null;
            return;
        }

        CharacterItems items = character.refs.items;

        Vector3 targetPos = items.GetItemHoldPos(item, false);

        // Interpolation fights the explicit moves.
        if (item.rig.interpolation != RigidbodyInterpolation.None)
        {
            item.rig.interpolation = RigidbodyInterpolation.None;
        }

        // Places the item at the hold position and rotation that CharacterItems gives for it, on
        // every fixed tick while the player is engaged.
        item.Move(targetPos, items.GetItemHoldRotation(item));
        items.UpdateAttachedItem();

        // Saved as the base position that SyncerUpdatePostfix offsets on each frame.
        state.item = item;
        state.itemPos = targetPos;
    }

    /// <summary>
    /// For far resting players, takes the ground state from the owner's synced
    /// data instead of the local ground check.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), "EvaluateGroundChecks")]
    [HarmonyPostfix]
    private static void EvaluateGroundChecksPostfix(CharacterMovement __instance)
    {
        Character character = __instance.character;
        // Runs after the game's local ground checks and overwrites their result for engaged
        // players.
        if (character == null || !TryGetActive(character, out State state) || state.syncer.RemoteValue.IsNone)
        {
            return;
        }

        CharacterSyncData remote = state.syncer.RemoteValue.Value;
        CharacterData data = character.data;

        if (remote.isGrounded)
        {
            // Land is called only when the state changes from not grounded to grounded, not on
            // every grounded tick.
            if (!data.isGrounded)
            {
                __instance.Land();
            }

            data.isGrounded = true;
            data.isJumping = false;
            data.groundNormal = remote.groundNormal;
            data.groundPos = remote.groundPos;
        }
        else
        {
            // While airborne, only isGrounded is cleared; groundNormal and groundPos keep their
            // last values.
            data.isGrounded = false;
        }
    }

    /// <summary>
    /// For far resting players, takes the average velocity from the owner's
    /// synced data.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), "UpdateVariables")]
    [HarmonyPostfix]
    private static void UpdateVariablesPostfix(CharacterMovement __instance)
    {
        Character character = __instance.character;
        if (character == null || !TryGetActive(character, out State state) || state.syncer.RemoteValue.IsNone)
        {
            return;
        }

        // Overwrites the locally computed value after the game's UpdateVariables has run.
        character.data.avarageVelocity = state.syncer.RemoteValue.Value.averageVelocity;
    }

    /// <summary>A player slipping on a banana peel gets physics back first.</summary>
    [HarmonyPatch(typeof(BananaPeel), "RPCA_TriggerBanana")]
    [HarmonyPrefix]
    private static void TriggerBananaPrefix(int viewID)
    {
        // With no tracked players there is nothing to release, so the PhotonView lookup is
        // skipped.
        if (s_states.Count == 0)
        {
            return;
        }

        // As a prefix, this runs before the game handles the slip, so the ragdoll already has
        // physics when it does.
        PhotonView view = PhotonView.Find(viewID);
        if (view != null && view.TryGetComponent(out Character character) && TryGetActive(character, out State state))
        {
            Release(state, "slipped on a banana peel");
        }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    [HarmonyPostfix]
    private static void CharacterOnDestroyPostfix(Character __instance)
    {
        // This is the only place entries leave s_states; without it, destroyed characters would
        // stay as keys.
        s_states.Remove(__instance);
    }

    private static void Engage(State state, string reason)
    {
        state.active = true;

        List<Bodypart> parts = state.character.refs.ragdoll.partList;
        // The array is reused while the part count matches, and it is overwritten on every engage
        // with the parts' current modes.
        if (state.interpolation == null || state.interpolation.Length != parts.Count)
        {
            state.interpolation = new RigidbodyInterpolation[parts.Count];
        }

        for (int i = 0; i < parts.Count; i++)
        {
            Rigidbody rig = parts[i].Rig;
            if (rig != null)
            {
                state.interpolation[i] = rig.interpolation;
                // Interpolation is turned off because the hip is moved by hand on every tick and
                // every frame.
                rig.interpolation = RigidbodyInterpolation.None;
            }
        }

        SetKinematic(state.character, true);
        DebugLog(state.character, "physics off: " + reason);
    }

    private static void Release(State state, string reason)
    {
        state.active = false;
        Character character = state.character;
        SetKinematic(character, false);
        // Reset so the next engage starts its interpolation from its first new goal instead of a
        // stale position.
        state.hasHip = false;

        if (state.item != null && state.item.rig != null && state.item.itemState == ItemState.Held)
        {
            // The held item gets Interpolate back, not its earlier mode, which was never saved.
            state.item.rig.interpolation = RigidbodyInterpolation.Interpolate;
        }

        state.item = null;

        // Continue with the owner's average velocity.
        Vector3 velocity = state.syncer.RemoteValue.Value.averageVelocity;
        List<Bodypart> parts = character.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            Rigidbody rig = parts[i].Rig;
            if (rig != null)
            {
                rig.linearVelocity = velocity;
                rig.angularVelocity = Vector3.zero;
                // Saved modes are restored only for indexes the array covers; parts beyond it keep
                // their current mode.
                if (state.interpolation != null && i < state.interpolation.Length)
                {
                    rig.interpolation = state.interpolation[i];
                }
            }
        }

        DebugLog(character, "physics on: " + reason);
    }

    /// <summary>
    /// Skips parts without a rigidbody. Engage, Release and the per-tick re-apply all use this.
    /// </summary>
    private static void SetKinematic(Character character, bool kinematic)
    {
        List<Bodypart> parts = character.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            Rigidbody rig = parts[i].Rig;
            if (rig != null)
            {
                rig.isKinematic = kinematic;
            }
        }
    }
}
