/*
 * Two Harmony prefixes decide whether a network-sending method runs at all: each returns false to
 * cancel the original call when its setting is on and the call would change nothing. The config
 * entries are read on every call, so toggling them takes effect without a restart. When DebugLog
 * is on, both prefixes add to shared static counters, and MaybeLog prints and resets those
 * counters at most once every 10 seconds of unscaled time.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Removes two per-frame RPCs that do nothing.
    ///
    /// Character.AddForceAtPosition sends an add-force message even when the force is exactly
    /// zero, for example for wind while you are sheltered.
    ///
    /// CharacterAfflictions.ClearPoisonAfflictions sends the affliction sync message regardless
    /// of whether clearing removed anything.
    ///
    /// This changes the network traffic itself and keeps the result identical on every client.
    /// </summary>
    internal static class RPCFloodFix
    {
        private const string Section = "RPCFloodFix";

        /// <summary>
        /// Settings bound once in Init; every field here must be set before either prefix can run,
        /// because the prefixes read them without a null check.
        /// </summary>
        private static ConfigEntry<bool> s_skipZeroForce;
        private static ConfigEntry<bool> s_skipEmptyPoisonClear;
        private static ConfigEntry<bool> s_debugLog;

        /// <summary>
        /// Debug counters, only incremented while DebugLog is on and cleared by MaybeLog.
        /// s_nextLogTime starts at 0, so the first counted call logs at once.
        /// </summary>
        private static int s_forceSent;
        private static int s_forceSkipped;
        private static int s_poisonSent;
        private static int s_poisonSkipped;
        private static float s_nextLogTime;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_skipZeroForce = config.Bind(Section, "SkipZeroForce", true,
                "Does not send the add-force network message when the force is exactly zero " +
                "(e.g. wind while you are sheltered). The result is the same as vanilla.");
            s_skipEmptyPoisonClear = config.Bind(Section, "SkipEmptyPoisonClear", true,
                "Does not send the affliction sync message when clearing poison effects removes " +
                "nothing. Vanilla sends it every frame while your poison or spores meter goes " +
                "down. The result is the same as vanilla.");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs how many of these messages were sent and skipped every 10 seconds.");

            harmony.Patch(
                AccessTools.Method(typeof(Character), nameof(Character.AddForceAtPosition)),
                prefix: new HarmonyMethod(typeof(RPCFloodFix),
                    nameof(AddForceAtPositionPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearPoisonAfflictions)),
                prefix: new HarmonyMethod(typeof(RPCFloodFix),
                    nameof(ClearPoisonAfflictionsPrefix)));
        }

        // A zero force changes nothing on any client, so the send is skipped.
        private static bool AddForceAtPositionPrefix(Vector3 force)
        {
            // Exact comparison, so only a true zero vector is skipped; a force such as (0, 1e-7,
            // 0) is still sent.
            bool isZero = force.x == 0f && force.y == 0f && force.z == 0f;
            bool skip = s_skipZeroForce.Value && isZero;
            if (s_debugLog.Value)
            {
                if (skip)
                {
                    s_forceSkipped++;
                }
                else
                {
                    s_forceSent++;
                }
                MaybeLog();
            }
            // Returning false makes Harmony skip the whole original AddForceAtPosition, not just
            // its network send.
            return !skip;
        }

        // Only PoisonOverTime and ZombieBite afflictions are removed by the clear, so when none
        // of them is listed the call is skipped.
        private static bool ClearPoisonAfflictionsPrefix(CharacterAfflictions __instance)
        {
            // The local check only limits which calls are counted for the debug log; the skip
            // itself applies to every character's afflictions.
            bool local = __instance.character != null && __instance.character.IsLocal;
            bool hasAny = false;
            List<Affliction> list = __instance.afflictionList;
            // Stops at the first poison or zombie-bite entry; an empty list leaves hasAny false,
            // so the clear is skipped when the setting is on.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is Affliction_PoisonOverTime || list[i] is Affliction_ZombieBite)
                {
                    hasAny = true;
                    break;
                }
            }

            bool skip = s_skipEmptyPoisonClear.Value && !hasAny;
            if (s_debugLog.Value && local)
            {
                if (skip)
                {
                    s_poisonSkipped++;
                }
                else
                {
                    s_poisonSent++;
                }
                MaybeLog();
            }
            return !skip;
        }

        private static void MaybeLog()
        {
            // Unscaled time keeps the 10-second window the same length when the game's time scale
            // changes or is paused.
            float now = Time.unscaledTime;
            if (now < s_nextLogTime)
            {
                return;
            }

            // A category with no calls in the window prints nothing, but all counters are reset
            // below either way.
            if (s_forceSent + s_forceSkipped > 0)
            {
                Plugin.Log.LogInfo(
                    $"[RPCFloodFix] AddForceAtPosition: sent {s_forceSent}, skipped {s_forceSkipped} (last 10s)");
            }
            if (s_poisonSent + s_poisonSkipped > 0)
            {
                Plugin.Log.LogInfo(
                    $"[RPCFloodFix] ClearPoisonAfflictions: sent {s_poisonSent}, skipped {s_poisonSkipped} (last 10s)");
            }
            s_forceSent = 0;
            s_forceSkipped = 0;
            s_poisonSent = 0;
            s_poisonSkipped = 0;
            s_nextLogTime = now + 10f;
        }
    }
}
