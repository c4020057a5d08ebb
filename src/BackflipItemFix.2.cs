using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SomeTweaks.Features;

/// Keeps a held item from clipping into the terrain when you backflip holding it.
///
/// When the backflip starts, the item's Rigidbody excludes every layer from collisions. Once the
/// character is ready again and the animator has left the backflip, the item is unattached, moved
/// to its hold position for a few physics frames (snapping the arms or the whole body to the
/// animation pose, as configured) and attached again. Collisions are put back once the item has
/// stayed clear of the terrain for a few frames.
internal static class BackflipItemFix
{
    const string Section = "BackflipItemFix";
    const string BackflipEmote = "A_Scout_Emote_BackFlip";
    /// <summary>
    /// Seconds before readiness is first checked; Timeout is measured from the same start, so these
    /// 0.6 s count toward the 8 s.
    /// </summary>
    const float MinDelay = 0.6f;
    const float Timeout = 8f;
    /// <summary>
    /// IsReady must hold this long without a break; one false frame resets the count.
    /// </summary>
    const float ReadyTime = 0.1f;
    const float CheckDelay = 0.5f;     // logged distance, is it settling back
    const float MaxBlendWait = 1.5f;   // backstop if the emote never leaves its state
    /// <summary>
    /// Frames, not seconds; they count toward MaxBlendWait.
    /// </summary>
    const int MinBlendFrames = 3;
    const int SettleFrames = 5;

    static ConfigEntry<bool> s_enabled = null!;
    static ConfigEntry<SnapMode> s_snap = null!;
    static ConfigEntry<bool> s_debugLog = null!;

    enum SnapMode { None, Arms, Body }

    /// <summary>
    /// Only one routine runs at a time; a new backflip stops the previous one on the host it was
    /// started on.
    /// </summary>
    static Coroutine? s_pending;
    static MonoBehaviour? s_pendingHost;
    /// <summary>
    /// Set while Reattach runs: attaches the item again if still held and turns its colliders back
    /// on. A stopped coroutine runs no more of its code, so a later backflip calls it.
    /// </summary>
    static Action? s_endReattach;

    static Item? s_offItem;
    static int s_originalExclude;
    static int s_appliedExclude;
    /// <summary>
    /// Consecutive physics steps without terrain overlap before collisions return.
    /// </summary>
    const int ClearFrames = 3;
    /// <summary>
    /// Penetration depth in world units; touching less than this does not count as overlapping.
    /// </summary>
    const float PenetrationTolerance = 0.02f;
    /// <summary>
    /// Shared buffer: each box query reports at most 32 colliders and drops the rest.
    /// </summary>
    static readonly Collider[] s_overlapHits = new Collider[32];

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true,
            "While you backflip holding an item, the item's collisions are turned off, and when the backflip ends"
            + " the item and arms are put back into a normal holding pose (also works in mid-air). Only affects your own screen.");
        s_snap = config.Bind(Section, "Snap", SnapMode.Arms,
            "How much of the body is snapped back to the animation pose when the item is re-held.\n"
            + "None: don't snap (only the item and hands are moved; twisted arms may pull it out of place again).\n"
            + "Arms: snap only from the shoulders to the fingertips. Body momentum is kept (you keep running).\n"
            + "Body: snap the whole body (same as switching items). Momentum is reset at that moment, so you briefly stop if you are running.");
        s_debugLog = config.Bind(Section, "DebugLog", false,
            "Logs the backflip conditions when you choose Backflip, when collisions are turned off and back on,"
            + " and the re-holding results (for troubleshooting).");
        harmony.Patch(AccessTools.Method(typeof(CharacterAnimations), nameof(CharacterAnimations.RPCA_PlayRemove)),
            prefix: new HarmonyMethod(typeof(BackflipItemFix), nameof(PlayRemovePrefix)),
            postfix: new HarmonyMethod(typeof(BackflipItemFix), nameof(PlayRemovePostfix)));
    }

    static void PlayRemovePrefix(CharacterAnimations __instance, string emoteName, bool succeeded)
    {
        // The prefix only logs, so it returns at once unless debug logging is on.
        if (!s_debugLog.Value || emoteName != BackflipEmote) return;
        Character? character = __instance.character;
        if (character == null || !character.IsLocal) return;

        CharacterData d = character.data;
        // Computed only for the log line below; it has no effect on the fix.
        bool flipRoutine = !__instance.emoting && d.fallSeconds <= 0f && d.fullyConscious;
        Plugin.Log.LogInfo($"[BackflipItemFix] backflip requested: flipRoutine={flipRoutine} "
            + $"(emoting={__instance.emoting}, fallSeconds={d.fallSeconds:0.00}, fullyConscious={d.fullyConscious}), "
            + $"grounded={d.isGrounded}, sinceGrounded={d.sinceGrounded:0.00}, succeeded={succeeded}, "
            + $"item={(d.currentItem != null ? d.currentItem.name : "none")}");
    }

    static void PlayRemovePostfix(CharacterAnimations __instance, string emoteName)
    {
        if (!s_enabled.Value || emoteName != BackflipEmote) return;
        Character? character = __instance.character;
        if (character == null || !character.IsLocal || character.data.currentItem == null) return;

        MonoBehaviour host = character.refs.items;
        // Stopping the earlier routine leaves its item with collisions off; CollisionsOff restores
        // that item before switching the new one off, and s_endReattach finishes a re-attach it
        // left midway.
        if (s_pending != null && s_pendingHost != null)
            s_pendingHost.StopCoroutine(s_pending);
        s_endReattach?.Invoke();

        CollisionsOff(character.data.currentItem);
        s_pendingHost = host;
        s_pending = host.StartCoroutine(Routine(character, __instance, character.data.currentItem));
    }

    static void CollisionsOff(Item? item)
    {
        // Same item still held off by us: keep the original mask from the first backflip instead
        // of recording -1 as the original.
        if (s_offItem == item && item != null && item.rig != null && (int)item.rig.excludeLayers == s_appliedExclude)
            return;
        CollisionsOn("another backflip");
        if (item == null || item.rig == null) return;
        s_offItem = item;
        s_originalExclude = item.rig.excludeLayers;
        // Every layer, not just the terrain.
        s_appliedExclude = -1;
        // -1 has all 32 bits set (0xFFFFFFFF), one bit per layer.
        item.rig.excludeLayers = s_appliedExclude;
        Log($"collisions off for {item.name} (excludeLayers 0x{s_originalExclude:X} -> 0x{s_appliedExclude:X})");
    }

    static void CollisionsOn(string reason)
    {
        Item? item = s_offItem;
        // Cleared first, so a second call finds nothing to restore.
        s_offItem = null;
        if (item == null || item.rig == null) return;
        // Never overwrite a change the game (or another mod) made while we were holding it off.
        if ((int)item.rig.excludeLayers == s_appliedExclude)
        {
            item.rig.excludeLayers = s_originalExclude;
            Log($"collisions back on ({reason})");
        }
        else Log($"left collisions as they are; the game already changed them ({reason})");
    }

    static IEnumerator Routine(Character c, CharacterAnimations anims, Item item)
    {
        try
        {
            // FixRoutine is stepped inside try/finally, so collisions come back on every exit:
            // yield break, normal end or an exception thrown inside it.
            IEnumerator inner = FixRoutine(c, anims, item);
            while (inner.MoveNext()) yield return inner.Current;
        }
        finally { CollisionsOn("routine ended"); }
    }

    static IEnumerator FixRoutine(Character c, CharacterAnimations anims, Item item)
    {
        float start = Time.time;
        yield return new WaitForSeconds(MinDelay);

        float readyFor = 0f;
        while (true)
        {
            if (!StillHolding(c, item)) { Log("item changed; skipped"); s_pending = null; yield break; }
            if (Time.time - start > Timeout)
            {
                Log($"not ready within {Timeout}s (fallSeconds={c.data.fallSeconds:0.00}, emoting={anims.emoting}, "
                    + $"climbing={c.data.isClimbingAnything}, using={item.progress > 0f}); skipped");
                s_pending = null; yield break;
            }
            // Uses deltaTime because this loop runs on frames; at 60 fps about 6 ready frames in a
            // row reach 0.1 s.
            readyFor = IsReady(c, anims, item) ? readyFor + Time.deltaTime : 0f;
            if (readyFor >= ReadyTime) break;
            yield return null;
        }

        // Only touch the item once the animator has left the backflip.
        Animator animator = c.refs.animator;
        float blendStart = Time.time;
        // Give the exit transition a few frames to begin before checking for it;
        // `MaxBlendWait` is the backstop if no transition is reported.
        for (int i = 0; i < MinBlendFrames; i++) yield return null;
        // Waits while any layer is blending or still in the backflip, for at most 1.5 s counted
        // from blendStart, the 3 frames above included.
        while (Time.time - blendStart < MaxBlendWait && (IsInTransition(animator) || IsInBackflipState(animator)))
            yield return null;
        float blendWait = Time.time - blendStart;
        if (IsInTransition(animator) || IsInBackflipState(animator))
            Log($"  animation still in the backflip after {MaxBlendWait}s; fixing anyway");

        // Continue in the physics step.
        yield return new WaitForFixedUpdate();
        // The player may have switched item, started an emote or begun falling during the wait, so
        // both checks run again.
        if (!StillHolding(c, item) || !IsReady(c, anims, item))
        { Log("state changed while waiting for the animation; skipped"); s_pending = null; yield break; }

        CharacterItems items = c.refs.items;
        // The distances before and after are used only in the log.
        float before = HoldOffset(items, item);
        // The yielded IEnumerator runs as a nested coroutine; FixRoutine continues only after
        // Reattach finishes.
        yield return Reattach(c, items, item);
        if (!StillHolding(c, item)) { s_pending = null; yield break; }
        Log($"re-attached {item.name} after {Time.time - start:0.00}s (waited {blendWait:0.00}s for animation blend), "
            + $"snap={s_snap.Value}, grounded={c.data.isGrounded} "
            + $"(offset from hold position: {before:0.00}m before → {HoldOffset(items, item):0.00}m right after)");

        // Collisions back on for good once the item has stayed clear of the terrain for a few frames.
        float clearStart = Time.time;
        int clearFrames = 0;
        while (clearFrames < ClearFrames)
        {
            yield return new WaitForFixedUpdate();
            if (!StillHolding(c, item)) { s_pending = null; yield break; }
            // Any overlap resets the count, so 3 clear physics steps must come in a row; there is
            // no time limit, and the loop also ends when the item is no longer held.
            clearFrames = OverlapsTerrain(item) ? 0 : clearFrames + 1;
        }
        CollisionsOn($"item clear of terrain after {Time.time - clearStart:0.00}s");

        // This extra delayed measurement only runs with debug logging on.
        if (s_debugLog.Value)
        {
            yield return new WaitForSeconds(CheckDelay);
            if (StillHolding(c, item))
                Log($"  {CheckDelay}s later: {HoldOffset(items, item):0.00}m from hold position");
        }
        s_pending = null;
    }

    /// <summary>
    /// Unity's overloaded == also treats a destroyed Character or Item as null.
    /// </summary>
    static bool StillHolding(Character c, Item item) => c != null && item != null && c.data.currentItem == item;

    static bool IsReady(Character c, CharacterAnimations anims, Item item)
    {
        CharacterData d = c.data;
        // A progress above 0 is logged as the item being in use.
        return d.fallSeconds <= 0f && d.fullyConscious && !anims.emoting && !d.isClimbingAnything && item.progress <= 0f;
    }

    // Any layer.
    static bool IsInBackflipState(Animator? animator)
    {
        if (animator == null) return false;
        for (int layer = 0; layer < animator.layerCount; layer++)
            if (animator.GetCurrentAnimatorStateInfo(layer).IsName(BackflipEmote)) return true;
        return false;
    }

    static bool IsInTransition(Animator? animator)
    {
        if (animator == null) return false;
        for (int layer = 0; layer < animator.layerCount; layer++)
            if (animator.IsInTransition(layer)) return true;
        return false;
    }

    static float HoldOffset(CharacterItems items, Item item)
        => Vector3.Distance(item.transform.position, items.GetItemHoldPos(item, false));

    // True while any part of the item pokes into the ground.
    static bool OverlapsTerrain(Item item)
    {
        int mask = HelperFunctions.terrainMapMask;
        foreach (Collider col in item.colliders)
        {
            // Disabled and trigger colliders cannot push into the terrain, so they are skipped.
            if (col == null || !col.enabled || col.isTrigger) continue;
            // Bounds are a world-aligned box, hence the identity rotation; the query only finds
            // candidates, and ComputePenetration decides with the real shapes.
            Bounds b = col.bounds;
            int count = Physics.OverlapBoxNonAlloc(b.center, b.extents, s_overlapHits, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = s_overlapHits[i];
                if (other == null) continue;
                if (Physics.ComputePenetration(col, col.transform.position, col.transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out _, out float distance)
                    && distance > PenetrationTolerance)
                    return true;
            }
        }
        return false;
    }
    static IEnumerator Reattach(Character c, CharacterItems items, Item item)
    {
        // The colliders are turned off while the item is moved back, so the intermediate poses
        // can't reach the terrain; they go back on at the end.
        Collider[] colliders = item.colliders;
        // Records which colliders were enabled, so one that was already off stays off afterwards.
        bool[] wasEnabled = new bool[colliders.Length];
        for (int i = 0; i < colliders.Length; i++)
            if (colliders[i] != null) { wasEnabled[i] = colliders[i].enabled; colliders[i].enabled = false; }

        items.UnAttachItem();
        bool attachDone = false;
        s_endReattach = () =>
        {
            s_endReattach = null;
            if (!attachDone && c != null && item != null && c.data.currentItem == item)
                items.AttachItem(item);
            for (int i = 0; i < colliders.Length; i++)
                if (colliders[i] != null && wasEnabled[i]) colliders[i].enabled = true;
        };

        // Move the item to the hold pose over a few physics frames, then attach it again.
        for (int frame = 0; frame < SettleFrames; frame++)
        {
            // The loop stops early if the item was dropped or switched; the colliders are still
            // restored below.
            if (c == null || item == null || c.data.currentItem != item) break;
            c.data.sinceItemAttach = 0f;
            Snap(c);
            item.Move(items.GetItemHoldPos(item, false), items.GetItemHoldRotation(item));
            yield return new WaitForFixedUpdate();
        }
        // Attached again only if still held; otherwise the item stays unattached.
        if (c != null && item != null && c.data.currentItem == item)
            items.AttachItem(item);
        attachDone = true;
        // One more physics step in the attached pose before the colliders come back.
        yield return new WaitForFixedUpdate();
        s_endReattach();
    }

    // Parts snapped in SnapMode.Arms: shoulders to fingertips.
    static readonly HashSet<BodypartType> ArmParts = new()
    {
        BodypartType.Shoulder_L, BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L, BodypartType.Fingers_L,
        BodypartType.Shoulder_R, BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R, BodypartType.Fingers_R,
    };

    static void Snap(Character c)
    {
        switch (s_snap.Value)
        {
            case SnapMode.None:
                break;
            case SnapMode.Arms:
            {
                // Snap the arm parts and give the non-kinematic ones the hip's velocity, so the
                // body's momentum is kept.
                Vector3 hipVelocity = c.refs.hip != null && c.refs.hip.Rig != null ? c.refs.hip.Rig.linearVelocity : Vector3.zero;
                foreach (Bodypart bp in c.refs.ragdoll.partList)
                {
                    if (bp == null || !ArmParts.Contains(bp.partType)) continue;
                    bp.SnapToAnim();
                    // Kinematic parts are left as they are, since their velocity is not simulated.
                    if (bp.Rig != null && !bp.Rig.isKinematic) bp.Rig.linearVelocity = hipVelocity;
                }
                break;
            }
            case SnapMode.Body:
            {
                c.refs.ragdoll.FixedUpdate();
                c.refs.ragdoll.SnapToAnimation();
                break;
            }
        }
    }

    static void Log(string message)
    {
        if (s_debugLog.Value) Plugin.Log.LogInfo($"[BackflipItemFix] {message}");
    }
}
