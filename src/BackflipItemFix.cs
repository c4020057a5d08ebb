/*
 * Runs after the local player's backflip emote while an item is held. It turns off the item's
 * rigidbody collisions and starts a coroutine on the player's CharacterItems. That coroutine waits
 * for the character to settle and the animator to leave the flip. It then detaches the item, snaps
 * the pose and moves the item to its hold position for a few physics steps, and attaches it again.
 * Collisions are restored once the item stays clear of terrain. Only one fix runs at a time, and
 * the Routine wrapper's finally block hands collision state back through CollisionsOn whenever the
 * fix ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SomeTweaks.Features
{
    /// <summary>
    /// When you backflip (the airborne double-jump) while holding an item, the item's collisions are turned
    /// off, and when you're standing / done falling again the item is put back into a normal holding pose
    /// (also works in mid-air).
    /// </summary>
    internal static class BackflipItemFix
    {
        private const string Section = "BackflipItemFix";
        private const string BackflipEmote = "A_Scout_Emote_BackFlip";
        /// <summary>
        /// Seconds after the backflip before readiness is checked. Timeout is measured from the
        /// same start, and ReadyTime is how long readiness must hold without a break.
        /// </summary>
        private const float MinDelay = 0.6f;
        private const float Timeout = 8f;
        private const float ReadyTime = 0.1f;

        private enum SnapMode { None, Arms, Body }
        /// <summary>
        /// Body parts snapped in Arms mode; every other ragdoll part keeps its physics pose.
        /// </summary>
        private static readonly HashSet<BodypartType> ArmParts = new HashSet<BodypartType>
        {
            BodypartType.Arm_L, BodypartType.Arm_R, BodypartType.Hand_L, BodypartType.Hand_R,
            BodypartType.Elbow_L, BodypartType.Elbow_R,
            BodypartType.Elbow_L_Twist, BodypartType.Elbow_R_Twist,
            BodypartType.Hand_L_Twist, BodypartType.Hand_R_Twist,
        };
        /// <summary>
        /// Used only for the extra debug measurement taken after collisions are back on.
        /// </summary>
        private const float CheckDelay = 0.5f;

        // after the re-attach, stay stripped until the item isn't overlapping the terrain
        // for ClearFrames fixed updates in a row
        private const int ClearFrames = 3;

        // overlaps shallower than this don't count
        private const float PenetrationTolerance = 0.02f;

        // how long to keep waiting for the backflip's animation blend to settle before snapping anyway
        private const float MaxBlendWait = 1.5f;

        // minimum number of updates to wait before checking the blend
        private const int MinBlendFrames = 3;

        // physics steps spent snapping the pose and moving the item before it is attached again
        private const int SettleFrames = 5;

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<SnapMode> s_snap;
        private static ConfigEntry<bool> s_debugLog;
        /// <summary>
        /// The running coroutine and the MonoBehaviour it was started on, kept so that a later
        /// backflip can stop it. s_pending is cleared on every exit path of FixRoutine.
        /// </summary>
        private static Coroutine s_pending;
        private static MonoBehaviour s_pendingHost;
        /// <summary>
        /// Set while Reattach runs: attaches the item again if still held and turns its colliders
        /// back on. A stopped coroutine runs no more of its code, so a later backflip calls it.
        /// </summary>
        private static Action s_endReattach;

        // the item whose collisions are currently turned off for this fix, its excludeLayers before
        // it was changed, and the value applied (only restored if the game hasn't changed it since)
        private static Item s_offItem;
        private static int s_originalExclude;
        private static int s_appliedExclude;
        /// <summary>
        /// Shared buffer for the overlap queries; at most 32 hits per collider are examined.
        /// </summary>
        private static readonly Collider[] s_overlapHits = new Collider[32];

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "While you backflip holding an item, the item's collisions are turned off, and when the backflip ends the item and arms are put back into a normal holding pose (also works in mid-air). Only affects your own screen.");
            s_snap = config.Bind(Section, "Snap", SnapMode.Arms,
                "How much of the body is snapped back to the animation pose when the item is re-held.\nNone: don't snap (only the item and hands are moved; twisted arms may pull it out of place again).\nArms: snap only from the shoulders to the fingertips. Body momentum is kept (you keep running).\nBody: snap the whole body (same as switching items). Momentum is reset at that moment, so you briefly stop if you are running.");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs the backflip conditions when you choose Backflip, when collisions are turned off and back on, and the re-holding results (for troubleshooting).");
            harmony.Patch(AccessTools.Method(typeof(CharacterAnimations), "RPCA_PlayRemove"),
                prefix: new HarmonyMethod(typeof(BackflipItemFix), nameof(PlayRemovePrefix)),
                postfix: new HarmonyMethod(typeof(BackflipItemFix), nameof(PlayRemovePostfix)));
        }

        /// <summary>
        /// Debug only, and only for the local player's backflip. It logs the state before the game
        /// handles the emote. flipRoutine combines not emoting, not falling and being fully
        /// conscious.
        /// </summary>
        private static void PlayRemovePrefix(CharacterAnimations __instance, string emoteName, bool succeeded)
        {
            if (!s_debugLog.Value || emoteName != BackflipEmote)
                return;
            Character c = __instance.character;
            if (c == null || !c.IsLocal)
                return;
            CharacterData d = c.data;
            bool flipRoutine = !__instance.emoting && d.fallSeconds <= 0f && d.fullyConscious;
            Log($"backflip requested: flipRoutine={flipRoutine} " +
                $"(emoting={__instance.emoting}, fallSeconds={d.fallSeconds:0.00}, fullyConscious={d.fullyConscious}), " +
                $"grounded={d.isGrounded}, sinceGrounded={d.sinceGrounded:0.00}, succeeded={succeeded}, " +
                $"item={(d.currentItem != null ? d.currentItem.name : "none")}");
        }

        /// <summary>
        /// Runs after the game has handled the emote, and only when the local player holds an item.
        /// The coroutine is hosted on c.refs.items, so it stops if that object is deactivated or
        /// destroyed.
        /// </summary>
        private static void PlayRemovePostfix(CharacterAnimations __instance, string emoteName)
        {
            if (!s_enabled.Value || emoteName != BackflipEmote)
                return;
            Character c = __instance.character;
            if (c == null || !c.IsLocal || c.data.currentItem == null)
                return;
            MonoBehaviour host = c.refs.items;
            // A fix that is still running is stopped before the new one starts. If it had stripped
            // a different item, that item is restored by CollisionsOff itself, and a re-attach it
            // left midway is finished by s_endReattach.
            if (s_pending != null && s_pendingHost != null)
                s_pendingHost.StopCoroutine(s_pending);
            s_endReattach?.Invoke();
            CollisionsOff(c.data.currentItem);
            s_pendingHost = host;
            s_pending = host.StartCoroutine(Routine(c, __instance, c.data.currentItem));
        }

        /// <summary>
        /// Does no work when this same item is already stripped and its rig still holds the applied
        /// value. Otherwise the previously stripped item is restored first, so at most one item is
        /// stripped at a time. A mask of -1 has every bit set, so the item's rigidbody ignores
        /// contacts with all layers.
        /// </summary>
        private static void CollisionsOff(Item item)
        {
            if (s_offItem == item && item != null && item.rig != null && (int)item.rig.excludeLayers == s_appliedExclude)
                return;
            CollisionsOn("another backflip");
            if (item == null || item.rig == null)
                return;
            s_offItem = item;
            s_originalExclude = item.rig.excludeLayers;
            s_appliedExclude = -1;
            item.rig.excludeLayers = s_appliedExclude;
            Log($"collisions off for {item.name} (excludeLayers 0x{s_originalExclude:X} -> 0x{s_appliedExclude:X})");
        }

        /// <summary>
        /// Clears s_offItem before anything else, so a second call does nothing. The original mask
        /// is written back only if the rig still holds the value this fix applied; a change the
        /// game made in the meantime is kept.
        /// </summary>
        private static void CollisionsOn(string reason)
        {
            Item item = s_offItem;
            s_offItem = null;
            if (item == null || item.rig == null)
                return;
            if ((int)item.rig.excludeLayers == s_appliedExclude)
            {
                item.rig.excludeLayers = s_originalExclude;
                Log($"collisions back on ({reason})");
            }
            else
            {
                Log($"left collisions as they are; the game already changed them ({reason})");
            }
        }

        /// <summary>
        /// Steps FixRoutine by hand inside try/finally. This way collisions are restored whenever
        /// FixRoutine ends, whether it runs to the end or leaves through yield break.
        /// </summary>
        private static IEnumerator Routine(Character c, CharacterAnimations anims, Item item)
        {
            try
            {
                IEnumerator inner = FixRoutine(c, anims, item);
                while (inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                CollisionsOn("routine ended");
            }
        }

        private static IEnumerator FixRoutine(Character c, CharacterAnimations anims, Item item)
        {
            float start = Time.time;
            yield return new WaitForSeconds(MinDelay);

            // wait until the character is settled (not falling, no emote / climbing in progress)
            // and the item isn't being used, before touching the item
            float readyFor = 0f;
            while (true)
            {
                if (!StillHolding(c, item))
                {
                    Log("item changed; skipped");
                    s_pending = null;
                    yield break;
                }
                if (Time.time - start > Timeout)
                {
                    Log($"not ready within {Timeout}s (fallSeconds={c.data.fallSeconds:0.00}, emoting={anims.emoting}, " +
                        $"climbing={c.data.isClimbingAnything}, using={item.progress > 0f}); skipped");
                    s_pending = null;
                    yield break;
                }
                // Readiness must build up to ReadyTime over consecutive frames, and any frame that
                // isn't ready resets it. For example, at 60 fps about six ready frames in a row
                // are needed (6 × 0.0167 ≈ 0.1s).
                readyFor = IsReady(c, anims, item) ? readyFor + Time.deltaTime : 0f;
                if (readyFor >= ReadyTime)
                    break;
                yield return null;
            }

            // wait a few updates, then while the animator is still in a transition or in the backflip
            // state, capped at MaxBlendWait
            Animator animator = c.refs.animator;
            float blendStart = Time.time;
            // Waits at least MinBlendFrames updates, then keeps waiting while any layer is in a
            // transition or in the backflip state. It gives up after MaxBlendWait, which is
            // measured from blendStart and so includes those minimum frames.
            for (int i = 0; i < MinBlendFrames; i++)
                yield return null;
            while (Time.time - blendStart < MaxBlendWait && (IsInTransition(animator) || IsInBackflipState(animator)))
                yield return null;
            float blendWait = Time.time - blendStart;
            if (IsInTransition(animator) || IsInBackflipState(animator))
                Log($"  animation still in the backflip after {MaxBlendWait}s; fixing anyway");

            // Resumes at a physics step and checks the state again, because the player may have
            // switched items, jumped or started emoting during the blend wait.
            yield return new WaitForFixedUpdate();
            if (!StillHolding(c, item) || !IsReady(c, anims, item))
            {
                Log("state changed while waiting for the animation; skipped");
                s_pending = null;
                yield break;
            }

            CharacterItems items = c.refs.items;
            // Distance from the hold position before the re-attach; it is used only in the log.
            float before = HoldOffset(items, item);
            // Yielding the Reattach enumerator makes Unity run it as a nested coroutine to its end
            // before this routine continues.
            yield return Reattach(c, items, item);

            // collisions stay off until the item is confirmed clear of the terrain for a few physics steps
            if (!StillHolding(c, item))
            {
                s_pending = null;
                yield break;
            }
            Log($"re-attached {item.name} after {Time.time - start:0.00}s (waited {blendWait:0.00}s for animation blend), " +
                $"snap={s_snap.Value}, grounded={c.data.isGrounded} " +
                $"(offset from hold position: {before:0.00}m before → {HoldOffset(items, item):0.00}m right after)");
            float clearStart = Time.time;
            int clearFrames = 0;
            while (clearFrames < ClearFrames)
            {
                yield return new WaitForFixedUpdate();
                if (!StillHolding(c, item))
                {
                    s_pending = null;
                    yield break;
                }
                // Any overlap resets the count, so collisions come back only after ClearFrames
                // clear physics steps in a row. There is no timeout here; the loop ends early only
                // if the item is no longer held.
                clearFrames = OverlapsTerrain(item) ? 0 : clearFrames + 1;
            }
            CollisionsOn($"item clear of terrain after {Time.time - clearStart:0.00}s");
            // The later offset check runs only when debug logging is on, and in that case
            // s_pending is cleared only after the extra wait.
            if (s_debugLog.Value)
            {
                yield return new WaitForSeconds(CheckDelay);
                if (StillHolding(c, item))
                    Log($"  {CheckDelay}s later: {HoldOffset(items, item):0.00}m from hold position");
            }
            s_pending = null;
        }

        private static bool StillHolding(Character c, Item item)
        {
            return c != null && item != null && c.data.currentItem == item;
        }

        /// <summary>
        /// Also used after the blend wait as the final gate before the item is touched.
        /// </summary>
        private static bool IsReady(Character c, CharacterAnimations anims, Item item)
        {
            CharacterData d = c.data;
            return d.fallSeconds <= 0f && d.fullyConscious && !anims.emoting && !d.isClimbingAnything && item.progress <= 0;
        }

        private static bool IsInBackflipState(Animator animator)
        {
            if (animator == null)
                return false;
            // Checks every layer, so a backflip state playing on any animator layer counts.
            for (int layer = 0; layer < animator.layerCount; layer++)
                if (animator.GetCurrentAnimatorStateInfo(layer).IsName(BackflipEmote))
                    return true;
            return false;
        }

        private static bool IsInTransition(Animator animator)
        {
            if (animator == null)
                return false;
            for (int layer = 0; layer < animator.layerCount; layer++)
                if (animator.IsInTransition(layer))
                    return true;
            return false;
        }

        /// <summary>
        /// Distance between the item and the position where CharacterItems would hold it; every
        /// call here passes false as the second argument.
        /// </summary>
        private static float HoldOffset(CharacterItems items, Item item)
        {
            return Vector3.Distance(item.transform.position, items.GetItemHoldPos(item, false));
        }

        /// <summary>
        /// True while any of the item's enabled, non-trigger colliders penetrates the terrain deeper
        /// than PenetrationTolerance.
        /// </summary>
        private static bool OverlapsTerrain(Item item)
        {
            // Each collider's world-space bounds are used as an axis-aligned box query.
            // ComputePenetration then gives the actual depth against each terrain hit. A hit
            // counts only when it is deeper than PenetrationTolerance: 0.01m is ignored, while
            // 0.03m keeps collisions off.
            int mask = HelperFunctions.terrainMapMask;
            foreach (Collider col in item.colliders)
            {
                if (col == null || !col.enabled || col.isTrigger)
                    continue;
                Bounds b = col.bounds;
                int n = Physics.OverlapBoxNonAlloc(b.center, b.extents, s_overlapHits, Quaternion.identity,
                    mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider other = s_overlapHits[i];
                    if (other == null)
                        continue;
                    if (Physics.ComputePenetration(col, col.transform.position, col.transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out _, out float distance) && distance > PenetrationTolerance)
                        return true;
                }
            }
            return false;
        }

        private static IEnumerator Reattach(Character c, CharacterItems items, Item item)
        {
            // the item's colliders are turned off around the detach and re-attach
            Collider[] colliders = item.colliders;
            // Records each collider's enabled flag so that only the ones that were on are
            // re-enabled at the end. Null entries keep false and are skipped.
            bool[] wasEnabled = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    wasEnabled[i] = colliders[i].enabled;
                    colliders[i].enabled = false;
                }
            }
            items.UnAttachItem();
            bool attachDone = false;
            s_endReattach = () =>
            {
                s_endReattach = null;
                if (!attachDone && c != null && item != null && c.data.currentItem == item)
                    items.AttachItem(item);
                for (int i = 0; i < colliders.Length; i++)
                    if (colliders[i] != null && wasEnabled[i])
                        colliders[i].enabled = true;
            };

            // snap the pose and move the item to its hold position each physics step, then attach it again
            for (int frame = 0; frame < SettleFrames; frame++)
            {
                // Stops early if the item is dropped or switched. The item is then not attached
                // again, but its colliders are still re-enabled below.
                if (c == null || item == null || c.data.currentItem != item)
                    break;
                c.data.sinceItemAttach = 0f;
                Snap(c);
                // With Snap set to None, this move is all that happens. The item is placed at the
                // current hold position and rotation on every step.
                item.Move(items.GetItemHoldPos(item, false), items.GetItemHoldRotation(item));
                yield return new WaitForFixedUpdate();
            }
            if (c != null && item != null && c.data.currentItem == item)
                items.AttachItem(item);
            attachDone = true;

            // keep the colliders disabled for one more physics step before turning them back on
            yield return new WaitForFixedUpdate();
            s_endReattach();
        }

        private static void Snap(Character c)
        {
            switch (s_snap.Value)
            {
                case SnapMode.None:
                    break;
                case SnapMode.Arms:
                    // Reads the hip's velocity once and gives it to each snapped arm part that
                    // isn't kinematic, so the arms keep moving with the body instead of stopping.
                    Vector3 v = c.refs.hip != null && c.refs.hip.Rig != null ? c.refs.hip.Rig.linearVelocity : Vector3.zero;
                    foreach (Bodypart p in c.refs.ragdoll.partList)
                    {
                        if (p == null || !ArmParts.Contains(p.partType))
                            continue;
                        p.SnapToAnim();
                        if (p.Rig != null && !p.Rig.isKinematic)
                            p.Rig.linearVelocity = v;
                    }
                    break;
                case SnapMode.Body:
                    // Body mode runs the ragdoll's FixedUpdate once by hand before snapping every
                    // part to the animation.
                    c.refs.ragdoll.FixedUpdate();
                    c.refs.ragdoll.SnapToAnimation();
                    break;
            }
        }

        /// <summary>
        /// Writes only while DebugLog is on, although callers still build their message strings.
        /// </summary>
        private static void Log(string message)
        {
            if (s_debugLog.Value)
                Plugin.Log.LogInfo("[BackflipItemFix] " + message);
        }
    }
}
