/*
 * Fades the item a character is holding as the camera nears it, changing only this client's
 * rendering. Each frame a persistent runner measures the distance from the camera to the held item
 * of the local character, or of every character when AllPlayers is on, and maps that distance to
 * an opacity. The first time an item needs fading, its renderers are collected and every shared
 * material is replaced by a cached transparent copy of that material. The opacity itself is then
 * written per material slot through a MaterialPropertyBlock. When the item leaves the range, is no
 * longer held or the feature is off, the original materials go back and the blocks are cleared,
 * while a Harmony postfix on the emote RPC records backflips for the BackflipOnly trigger.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SomeTweaks.Features;

/// <summary>
/// While you hold an item (the frog, a baby, a plank...), and the camera gets close to it,
/// the item fades out (only on your own screen) so the camera can't clip into it.
/// Optionally only for items held during a backflip.
/// </summary>
internal static class HeldItemSeeThrough
{
    private const string Section = "HeldItemSeeThrough";

    /// <summary>
    /// Read in Process: with BackflipOnly, a character is handled only while the runner has a live
    /// backflip record for it.
    /// </summary>
    private enum Trigger
    {
        Always,
        BackflipOnly
    }

    /// <summary>
    /// Consulted only in MakeTransparentClone, and only for materials without an _Opacity property;
    /// materials that have one keep their shader whichever value is chosen.
    /// </summary>
    private enum Method
    {
        BodyShader,
        OwnShader
    }

    /// <summary>
    /// Matched against the emote name in PlayRemovePostfix and against animator state names in
    /// IsBackflipOver.
    /// </summary>
    private const string BackflipEmote = "A_Scout_Emote_BackFlip";
    /// <summary>
    /// A backflip record survives at least this long even if the emote flag has already dropped,
    /// and is discarded after BackflipTimeout seconds whatever the animator reports.
    /// </summary>
    private const float BackflipMinDuration = 0.5f;
    private const float BackflipTimeout = 5f;

    /// <summary>
    /// Property IDs resolved once and reused by the int overloads of HasProperty, GetColor and the
    /// block setters, all of which run every frame.
    /// </summary>
    private static readonly int OpacityProp = Shader.PropertyToID("_Opacity");
    private static readonly int ColorProp = Shader.PropertyToID("_Color");
    private static readonly int BaseColorProp = Shader.PropertyToID("_BaseColor");
    private static readonly int TintProp = Shader.PropertyToID("_Tint");

    /// <summary>
    /// Bound in Init before the runner exists, and read every frame by the runner, so Init has to
    /// run before any fading can happen.
    /// </summary>
    private static ConfigEntry<bool> s_enabled;
    private static ConfigEntry<Trigger> s_trigger;
    private static ConfigEntry<float> s_fadeStart;
    private static ConfigEntry<float> s_fadeEnd;
    private static ConfigEntry<float> s_minOpacity;
    private static ConfigEntry<Method> s_method;
    private static ConfigEntry<bool> s_allPlayers;
    private static ConfigEntry<bool> s_debugLog;
    /// <summary>
    /// Null until Init adds it, which is why PlayRemovePostfix checks it before use.
    /// </summary>
    private static Runner s_runner;

    // materials without a shader that supports _Opacity (the frog, beachballs, planks, ...) must be
    // made transparent a different way: the character body shader (_Color1..4 + _BaseColor) with the
    // average color of the original texture, or the item's own shader switched to transparent rendering.
    private static readonly Dictionary<Material, Color> s_averageColors = new Dictionary<Material, Color>();
    /// <summary>
    /// Original material to its transparent copy: one copy per original, shared by every item that
    /// uses that original.
    /// </summary>
    private static readonly Dictionary<Material, Material> s_cloneOf = new Dictionary<Material, Material>();
    /// <summary>
    /// Copy to original; its keys are exactly the live copies, which is how IsClone and Unwrap
    /// recognise them and what ClearCloneCache destroys.
    /// </summary>
    private static readonly Dictionary<Material, Material> s_originalOf = new Dictionary<Material, Material>();

    // items can share one material, so never touch the shared material itself: swap in a private copy
    // (per original material) and put the original back when the item is restored
    private static readonly List<Material> s_materials = new List<Material>();
    /// <summary>
    /// Filled by the BodyShader property the first time a suitable shader is found on the local
    /// character.
    /// </summary>
    private static Shader s_bodyShader;
    /// <summary>
    /// A single block is shared by all renderers and slots; it is cleared before each slot is
    /// filled so values from one material never leak into the next.
    /// </summary>
    private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();

    /// <summary>
    /// Binds the settings, patches the emote RPC and creates the runner; expected to be called once
    /// with the plugin's config file and Harmony instance.
    /// </summary>
    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true,
            "The closer the camera gets to the item you are holding, the more transparent the item becomes (only on your screen). Prevents seeing inside the item or having it cover the screen when the camera clips into it.");
        s_trigger = config.Bind(Section, "Trigger", Trigger.Always,
            "Always: fade by distance at any time. BackflipOnly: only while you are backflipping with the item.");
        s_fadeStart = config.Bind(Section, "FadeStartDistance", 0.4f, new ConfigDescription(
            "The item starts to fade when the distance (m) from the camera to its surface is shorter than this.", new AcceptableValueRange<float>(0.05f, 3f)));
        s_fadeEnd = config.Bind(Section, "FadeEndDistance", 0.1f, new ConfigDescription(
            "At or below this distance (m), including when the camera is inside the item, the item is at its most transparent (MinOpacity).", new AcceptableValueRange<float>(0f, 2f)));
        s_minOpacity = config.Bind(Section, "MinOpacity", 0.2f, new ConfigDescription(
            "Opacity at the most transparent point (0 = invisible, 1 = unchanged).", new AcceptableValueRange<float>(0f, 1f)));
        s_method = config.Bind(Section, "Method", Method.BodyShader,
            "How materials without _Opacity (most items, such as the frog) are made transparent.\n" +
            "BodyShader: switch to the character body shader, using the average color of the original texture (patterns are lost and it looks closer to a single color).\n" +
            "OwnShader: keep the original shader and switch it to transparent rendering (colors and patterns are kept; some shaders may not become transparent).");
        s_allPlayers = config.Bind(Section, "AllPlayers", false,
            "Also fades items held by other players when the camera gets close to them.");
        s_debugLog = config.Bind(Section, "DebugLog", false,
            "Logs faded and restored items, the shaders used, and distances (for troubleshooting).");

        // Harmony passes the original method's emoteName argument to the postfix by matching the
        // parameter name.
        harmony.Patch(AccessTools.Method(typeof(CharacterAnimations), "RPCA_PlayRemove"),
            postfix: new HarmonyMethod(typeof(HeldItemSeeThrough), nameof(PlayRemovePostfix)));

        // DontDestroyOnLoad keeps the runner and its tracked entries alive across scene loads.
        var go = new GameObject("SomeTweaks.HeldItemSeeThrough");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_runner = go.AddComponent<Runner>();

        // Copies in use were built with the old method, so every item is first restored to its
        // originals and only then are the copies destroyed; no renderer is left pointing at a
        // destroyed material, and the next frame builds copies with the new method.
        s_method.SettingChanged += (_, _) =>
        {
            // reset before switching method: clones of both methods get destroyed
            s_runner.RestoreAll("method changed");
            ClearCloneCache();
        };
    }

    // called when someone (including you) starts playing an emote; fires for every player in the match
    private static void PlayRemovePostfix(CharacterAnimations __instance, string emoteName)
    {
        // Runs for every player's emotes; only backflips are recorded, keyed by character, so a
        // new backflip simply restarts that character's clock.
        if (emoteName == BackflipEmote && __instance.character != null && s_runner != null)
        {
            s_runner.BackflipStarted(__instance.character, __instance);
        }
    }

    /// <summary>
    /// One faded (or recently faded) held item. The key is character plus item, so handing the item
    /// to another player starts a new entry. Swapped is true while Renderers is filled and copies
    /// may be in place, Opacity is the last value written to the blocks, and NextLog throttles the
    /// per-frame debug line.
    /// </summary>
    private sealed class Entry
    {
        public Character Character;
        public Item Item;
        public readonly List<Renderer> Renderers = new List<Renderer>();
        public bool Swapped;
        public float Opacity = 1f;
        public float NextLog;
    }

    /// <summary>
    /// Start is Time.time when the emote began; Anims is kept so the emoting flag can be read while
    /// deciding whether the flip is over.
    /// </summary>
    private sealed class Backflip
    {
        public CharacterAnimations Anims;
        public float Start;
    }

    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// An entry is added only once fading is needed, but it stays while the item remains
        /// processed, even at full opacity.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<Character, Backflip> _backflips = new Dictionary<Character, Backflip>();
        /// <summary>
        /// Rebuilt every frame from the entries Process touched; any entry missing from it at the
        /// end of LateUpdate is restored and removed.
        /// </summary>
        private readonly HashSet<Entry> _seen = new HashSet<Entry>();

        public void BackflipStarted(Character c, CharacterAnimations anims)
        {
            _backflips[c] = new Backflip { Anims = anims, Start = Time.time };
        }

        /// <summary>
        /// Puts back the originals for every entry and forgets them all; used when the feature is
        /// off, when no camera is found and when the method changes.
        /// </summary>
        public void RestoreAll(string reason)
        {
            foreach (var e in _entries)
            {
                SwapBack(e, reason);
            }
            _entries.Clear();
        }

        private void LateUpdate()
        {
            // Pruned first so the BackflipOnly check in Process sees which flips are still running
            // this frame.
            UpdateBackflips();

            // Prefers the camera on the game's MainCamera object and falls back to Camera.main.
            var cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!s_enabled.Value || cam == null)
            {
                if (_entries.Count > 0)
                {
                    RestoreAll("disabled");
                }
                return;
            }

            _seen.Clear();
            var camPos = cam.transform.position;
            // With AllPlayers on, the local character is reached through AllCharacters as well, so
            // it is still faded.
            if (s_allPlayers.Value)
            {
                foreach (var c in Character.AllCharacters)
                {
                    Process(c, camPos);
                }
            }
            else
            {
                Process(Character.localCharacter, camPos);
            }

            // Iterates backwards so RemoveAt does not shift the next unchecked entry into an index
            // already visited.
            for (var i = _entries.Count - 1; i >= 0; i--)
            {
                if (!_seen.Contains(_entries[i]))
                {
                    SwapBack(_entries[i], "no longer held");
                    _entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Every early return leaves the entry unseen, so LateUpdate restores it: an item that is
        /// dropped, excluded, or whose backflip record expires returns to its original look on that
        /// frame.
        /// </summary>
        private void Process(Character c, Vector3 camPos)
        {
            if (c == null || c.data == null)
            {
                return;
            }
            var item = c.data.currentItem;
            if (item == null)
            {
                return;
            }
            if (IsExcluded(item))
            {
                return;
            }
            if (s_trigger.Value == Trigger.BackflipOnly && !_backflips.ContainsKey(c))
            {
                return;
            }

            // Matches on both character and item, so an item handed over is treated as new for the
            // new holder.
            var entry = _entries.Find(e => e.Character == c && e.Item == item);
            var distance = DistanceToItem(item, camPos);
            var opacity = OpacityFor(distance);
            if (entry == null)
            {
                // A new entry is only created when the item actually needs fading; an existing
                // entry is passed on even at full opacity so Apply can swap it back.
                if (opacity >= 0.999f)
                {
                    return;
                }
                entry = new Entry { Character = c, Item = item };
                _entries.Add(entry);
            }
            _seen.Add(entry);
            Apply(entry, opacity, distance);
        }

        // the guidebook is never faded
        private static bool IsExcluded(Item item)
        {
            return item.GetComponent<Guidebook>() != null;
        }

        // distance from the camera to the closest point of the item's colliders (renderer bounds if it has none)
        private static float DistanceToItem(Item item, Vector3 camPos)
        {
            var best = float.PositiveInfinity;
            if (item.colliders != null)
            {
                foreach (var col in item.colliders)
                {
                    if (col == null || !col.enabled || !col.gameObject.activeInHierarchy || col.isTrigger)
                    {
                        continue;
                    }
                    Vector3 p;
                    // non-convex mesh colliders use their bounds, all others their own closest point
                    if (col is MeshCollider mc && !mc.convex)
                    {
                        p = col.bounds.ClosestPoint(camPos);
                    }
                    else
                    {
                        p = col.ClosestPoint(camPos);
                    }
                    best = Mathf.Min(best, Vector3.Distance(p, camPos));
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                foreach (var r in item.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled || r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    best = Mathf.Min(best, Mathf.Sqrt(r.bounds.SqrDistance(camPos)));
                }
            }
            return best;
        }

        /// <summary>
        /// Example with start 0.4, end 0.1 and MinOpacity 0.2: distance 0.25 gives t =
        /// InverseLerp(0.4, 0.1, 0.25) = 0.5 and opacity Lerp(1, 0.2, 0.5) = 0.6. InverseLerp
        /// clamps, so at or below 0.1 the result is 0.2.
        /// </summary>
        private static float OpacityFor(float distance)
        {
            var start = s_fadeStart.Value;
            // Keeps end below start: with FadeEnd 0.5 and FadeStart 0.4, end becomes 0.39, a steep
            // ramp instead of an empty range.
            var end = Mathf.Min(s_fadeEnd.Value, start - 0.01f);
            if (float.IsPositiveInfinity(distance) || distance >= start)
            {
                return 1f;
            }
            var t = Mathf.InverseLerp(start, end, distance);
            return Mathf.Lerp(1f, s_minOpacity.Value, t);
        }

        private static void Apply(Entry e, float opacity, float distance)
        {
            // Opacity of 0.999 or more counts as untouched; the copies go back and the entry stays
            // tracked at 1.
            if (opacity >= 0.999f)
            {
                if (e.Swapped)
                {
                    SwapBack(e, $"distance {distance:0.00}m");
                }
                e.Opacity = 1f;
                return;
            }
            if (!e.Swapped)
            {
                e.Renderers.Clear();
                // Collected once per swap, inactive children included, and kept until SwapBack;
                // particle, line and trail renderers are never faded.
                foreach (var r in e.Item.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null && !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is TrailRenderer))
                    {
                        e.Renderers.Add(r);
                    }
                }
                e.Swapped = true;
                // -1 never equals a computed opacity, so the first pass always writes the blocks.
                e.Opacity = -1f; // force apply
                Log($"see-through on for {e.Item.name} held by {e.Character.characterName} " +
                    $"(distance {distance:0.00}m, {e.Renderers.Count} renderer(s))");
            }
            // swap in private copies (also when an item is handed over to another player)
            var swapped = EnsureClones(e);
            // Blocks are rewritten only when copies were just put in (for example after a
            // hand-over or a material reset) or when the opacity moved noticeably since the last
            // write.
            if (swapped || !Mathf.Approximately(opacity, e.Opacity))
            {
                foreach (var r in e.Renderers)
                {
                    if (r != null)
                    {
                        // After EnsureClones the shared materials are the copies, so SetOpacity
                        // reads the colors of the copies.
                        SetOpacity(r, r.sharedMaterials, opacity);
                    }
                }
                e.Opacity = opacity;
            }
            if (s_debugLog.Value && Time.time >= e.NextLog)
            {
                e.NextLog = Time.time + 0.5f;
                Log($"  {e.Item.name}: distance {distance:0.00}m -> opacity {opacity:0.00}");
            }
        }

        // swap an item's shared materials with its private copies (per original material),
        // so only this item fades
        private static bool EnsureClones(Entry e)
        {
            var any = false;
            foreach (var r in e.Renderers)
            {
                if (r == null)
                {
                    continue;
                }
                r.GetSharedMaterials(s_materials);
                var needs = false;
                foreach (var m in s_materials)
                {
                    if (m != null && !IsClone(m))
                    {
                        needs = true;
                        break;
                    }
                }
                if (!needs)
                {
                    continue;
                }
                var clones = new Material[s_materials.Count];
                for (var i = 0; i < clones.Length; i++)
                {
                    clones[i] = GetClone(s_materials[i]);
                }
                r.sharedMaterials = clones;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Does nothing unless the entry is swapped. Each slot is unwrapped to its original, and
        /// the array is written back only when a slot changed. The blocks of every slot are
        /// cleared, and the renderer list is emptied so a later Apply collects it again.
        /// </summary>
        private static void SwapBack(Entry e, string reason)
        {
            if (!e.Swapped)
            {
                return;
            }
            foreach (var r in e.Renderers)
            {
                if (r == null)
                {
                    continue;
                }
                var current = r.sharedMaterials;
                var changed = false;
                for (var i = 0; i < current.Length; i++)
                {
                    var original = Unwrap(current[i]);
                    if (original != current[i])
                    {
                        current[i] = original;
                        changed = true;
                    }
                }
                if (changed)
                {
                    r.sharedMaterials = current;
                }
                ClearOpacity(r, current.Length);
            }
            e.Renderers.Clear();
            e.Swapped = false;
            Log($"see-through off for {(e.Item != null ? e.Item.name : "item")} ({reason})");
        }

        private void UpdateBackflips()
        {
            if (_backflips.Count == 0)
            {
                return;
            }
            // Finished characters are gathered first and removed afterwards because a Dictionary
            // cannot be changed while it is enumerated.
            List<Character> done = null;
            foreach (var pair in _backflips)
            {
                var c = pair.Key;
                var b = pair.Value;
                if (IsBackflipOver(c, b))
                {
                    done = done ?? new List<Character>();
                    done.Add(c);
                }
            }
            if (done != null)
            {
                foreach (var c in done)
                {
                    _backflips.Remove(c);
                }
            }
        }

        // the backflip is over after a timeout, or once the emote has stopped and no animator layer
        // is still in a transition or in the backflip state
        private static bool IsBackflipOver(Character c, Backflip b)
        {
            if (c == null || b.Anims == null)
            {
                return true;
            }
            var t = Time.time - b.Start;
            if (t > BackflipTimeout)
            {
                return true;
            }
            if (t < BackflipMinDuration || b.Anims.emoting)
            {
                return false;
            }
            var animator = c.refs.animator;
            if (animator != null)
            {
                for (var layer = 0; layer < animator.layerCount; layer++)
                {
                    if (animator.IsInTransition(layer) ||
                        animator.GetCurrentAnimatorStateInfo(layer).IsName(BackflipEmote))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    // method 0: the character body shader (taken from the local character's materials), with the layer
    //         colors made transparent and the base color set to the average color of the original texture
    // method 1: the item's own material, switched to transparent rendering (colors and patterns kept)
    private static Shader BodyShader
    {
        get
        {
            if (s_bodyShader != null)
            {
                return s_bodyShader;
            }
            var player = Character.localCharacter;
            var renderers = player != null && player.refs?.customization?.refs != null
                ? player.refs.customization.refs.AllRenderers
                : null;
            if (renderers != null)
            {
                foreach (var r in renderers)
                {
                    var m = r != null ? r.sharedMaterial : null;
                    if (m != null && m.HasProperty(OpacityProp))
                    {
                        s_bodyShader = m.shader;
                        Log("body shader: " + s_bodyShader.name);
                        break;
                    }
                }
            }
            return s_bodyShader;
        }
    }

    /// <summary>
    /// Copies the original and picks one of three paths: a copy that already has _Opacity is kept
    /// as is and driven by the blocks; otherwise the body shader method is used when selected and
    /// available; otherwise the own shader is switched to alpha blending.
    /// </summary>
    private static Material MakeTransparentClone(Material original)
    {
        var clone = new Material(original) { name = original.name + " (SeeThrough)" };
        string path;
        if (clone.HasProperty(OpacityProp))
        {
            path = "own _Opacity";
        }
        else if (s_method.Value == Method.BodyShader && BodyShader != null)
        {
            var avg = AverageColor(original);
            clone.shader = BodyShader;
            // Set after the shader change so the copy draws in the transparent queue.
            clone.renderQueue = (int)RenderQueue.Transparent;
            for (var i = 1; i <= 4; i++)
            {
                SetAlpha(clone, Shader.PropertyToID("_Color" + i), 0f);
            }
            // These toggles are zeroed only if the body shader declares them.
            SetFloatIfAny(clone, "_UseTopColor", 0f);
            SetFloatIfAny(clone, "_UseSkinTone", 0f);
            if (clone.HasProperty(BaseColorProp))
            {
                clone.SetColor(BaseColorProp, avg);
            }
            if (clone.HasProperty(TintProp))
            {
                clone.SetColor(TintProp, Color.white); // no customization tint
            }
            path = "shader " + original.shader.name + " -> " + BodyShader.name + ", base color " + ColorUtility.ToHtmlStringRGB(avg);
        }
        else
        {
            ApplyTransparentRenderMode(clone);
            // Set only when the item's shader declares these properties.
            SetFloatIfAny(clone, "_UseAlpha", 1f);
            SetFloatIfAny(clone, "_AlphaClip", 0f);
            path = "render mode switch on " + original.shader.name;
        }
        Log("  made see-through copy of " + original.name + " (" + path + ")");
        return clone;
    }

    // the material the item shipped with (if m is one of our per-item copies)
    internal static Material Unwrap(Material m)
    {
        return m != null && s_originalOf.TryGetValue(m, out var original) && original != null
            ? original
            : m;
    }

    private static bool IsClone(Material m)
    {
        return m != null && s_originalOf.ContainsKey(m);
    }

    /// <summary>
    /// Null and existing copies pass through. A cached copy that has been destroyed compares equal
    /// to null under Unity and is rebuilt, and both maps are updated so the copy can be unwrapped.
    /// </summary>
    private static Material GetClone(Material original)
    {
        if (original == null || IsClone(original))
        {
            return original;
        }
        if (!s_cloneOf.TryGetValue(original, out var clone) || clone == null)
        {
            clone = MakeTransparentClone(original);
            s_cloneOf[original] = clone;
            s_originalOf[clone] = original;
        }
        return clone;
    }

    /// <summary>
    /// Destroys every copy and empties both maps. Average colors are kept, since they depend only
    /// on the original material.
    /// </summary>
    private static void ClearCloneCache()
    {
        foreach (var pair in s_originalOf)
        {
            if (pair.Key != null)
            {
                UnityEngine.Object.Destroy(pair.Key);
            }
        }
        s_cloneOf.Clear();
        s_originalOf.Clear();
    }

    /// <summary>
    /// Block index i targets material slot i, so each slot gets its own block. A null material
    /// still gets an empty block, which removes any override left on that slot.
    /// </summary>
    private static void SetOpacity(Renderer r, Material[] materials, float opacity)
    {
        for (var i = 0; i < materials.Length; i++)
        {
            var m = materials[i];
            s_block.Clear();
            if (m != null)
            {
                if (m.HasProperty(OpacityProp))
                {
                    s_block.SetFloat(OpacityProp, opacity);
                }
                // fade the alpha of the color properties, keeping their color
                SetAlpha(m, s_block, ColorProp, opacity);
                // Only the alpha changes: the RGB comes from the material (the copy), so colors
                // stay as they are while fading.
                SetAlpha(m, s_block, BaseColorProp, opacity);
                SetAlpha(m, s_block, TintProp, opacity);
            }
            r.SetPropertyBlock(s_block, i);
        }
    }

    /// <summary>
    /// An empty block on each slot drops every override that SetOpacity left, so the materials
    /// render with their own values again.
    /// </summary>
    private static void ClearOpacity(Renderer r, int count)
    {
        s_block.Clear();
        for (var i = 0; i < count; i++)
        {
            r.SetPropertyBlock(s_block, i);
        }
    }

    /// <summary>
    /// Writes to the block only, so the shared copy keeps its own alpha; the overload below writes
    /// into the material itself and is used only on fresh copies.
    /// </summary>
    private static void SetAlpha(Material m, MaterialPropertyBlock block, int property, float alpha)
    {
        if (m.HasProperty(property))
        {
            var c = m.GetColor(property);
            block.SetColor(property, new Color(c.r, c.g, c.b, alpha));
        }
    }

    // the material's base color times the mean of its base texture (what the body shader method uses as base color);
    // done once per original material (read back from a 16x16 downscale)
    private static Color AverageColor(Material material)
    {
        if (s_averageColors.TryGetValue(material, out var cached))
        {
            return cached;
        }
        var baseColor = material.HasProperty(BaseColorProp) ? material.GetColor(BaseColorProp) : Color.white;
        var texture = material.HasProperty("_BaseTexture") ? material.GetTexture("_BaseTexture") : null;
        if (texture == null && material.HasProperty("_MainTex"))
        {
            texture = material.GetTexture("_MainTex");
        }
        var avg = new Color(baseColor.r, baseColor.g, baseColor.b, 1f);
        if (texture != null)
        {
            const int size = 16;
            // Blit scales the texture down on the GPU into the 16x16 temporary; ReadPixels reads
            // from the active render texture, hence the activation before reading.
            var tmp = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            var read = new Texture2D(size, size, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(texture, tmp);
                RenderTexture.active = tmp;
                read.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                read.Apply();
                var sum = Color.black;
                var pixels = read.GetPixels();
                foreach (var px in pixels)
                {
                    sum += px;
                }
                // Mean over all 256 texels of the downscale.
                var mean = sum / pixels.Length;
                avg = new Color(mean.r * baseColor.r, mean.g * baseColor.g, mean.b * baseColor.b, 1f);
            }
            finally
            {
                // The previous active target, the temporary texture and the readback texture are
                // handled even when a step above throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(tmp);
                UnityEngine.Object.Destroy(read);
            }
        }
        s_averageColors[material] = avg;
        return avg;
    }

    private static void SetAlpha(Material material, int property, float alpha)
    {
        if (material.HasProperty(property))
        {
            var c = material.GetColor(property);
            material.SetColor(property, new Color(c.r, c.g, c.b, alpha));
        }
    }

    // switches a material with the common "Rendering Mode" properties (_SrcBlend/_DstBlend/_ZWrite/_Surface...) to alpha blending
    private static void ApplyTransparentRenderMode(Material m)
    {
        // Every float is written only if the shader declares it, while the keywords and the render
        // queue are set regardless.
        m.SetOverrideTag("RenderType", "Transparent");
        SetFloatIfAny(m, "_SrcBlend", (float)BlendMode.SrcAlpha);
        SetFloatIfAny(m, "_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        SetFloatIfAny(m, "_ZWrite", 0f);
        SetFloatIfAny(m, "_Surface", 1f); // URP-style transparent
        SetFloatIfAny(m, "_Blend", 0f);   // alpha blend
        SetFloatIfAny(m, "_Mode", 3f);    // Standard: transparent
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.EnableKeyword("_BLENDMODE_ALPHA");
        m.renderQueue = (int)RenderQueue.Transparent;
    }

    private static void SetFloatIfAny(Material m, string name, float value)
    {
        // Writing only declared properties leaves shaders without these settings untouched.
        if (m.HasProperty(name))
        {
            m.SetFloat(name, value);
        }
    }

    private static void Log(string message)
    {
        // All diagnostics go through here, so nothing is printed unless DebugLog is on.
        if (s_debugLog.Value)
        {
            Plugin.Log.LogInfo("[HeldItemSeeThrough] " + message);
        }
    }
}
