/*
 * Runs before each WaterZone.UpdateCharacters call and sets the local character's water state in
 * that zone directly. This means that character is updated on every call while the original method
 * still runs afterwards for the others.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SomeTweaks.Features;

internal static class GloomFix
{
    private const string Section = "GloomFix";

    private static ConfigEntry<bool> s_enabled;

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true, "Checks every physics frame whether your own character is in water (vanilla checks one character per frame in turn). The rules are the same as vanilla.");
        harmony.Patch(AccessTools.Method(typeof(WaterZone), nameof(WaterZone.UpdateCharacters)), prefix: new HarmonyMethod(typeof(GloomFix), nameof(UpdateCharactersPrefix)));
    }

    // WaterZone.UpdateCharacters — バニラは 1 フレームに 1 人ずつ順番に判定するので,
    // 自分のキャラだけはここで毎フレーム判定する(判定ルールは本家と同じ).
    private static void UpdateCharactersPrefix(WaterZone __instance)
    {
        if (!s_enabled.Value) return;
        var me = Character.localCharacter;
        var tracked = __instance.trackedCharacters;

        // The character is updated only if the zone already tracks it; this never adds a character
        // to a zone.
        if (me == null || me.data == null || !tracked.ContainsKey(me)) return;
        var chest = me.GetBodypart(BodypartType.Chest);
        var head = me.GetBodypart(BodypartType.Head);
        if (chest == null || head == null) return;

        // Checks run in order: the centre inside the zone means Swimming, else chest or head
        // inside means DeepWater, else grounded means Air. When none of these match, the previous
        // state is kept.
        if (__instance.zoneBounds.Contains(me.Center))
            tracked[me] = WaterZone.InWaterState.Swimming;
        else if (__instance.zoneBounds.Contains(chest.transform.position) || __instance.zoneBounds.Contains(head.transform.position))
            tracked[me] = WaterZone.InWaterState.DeepWater;
        else if (me.data.isGrounded)
            tracked[me] = WaterZone.InWaterState.Air;
    }
}
