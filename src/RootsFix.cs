/*
 * Changes how the Roots forest is drawn through Harmony patches and one persistent MonoBehaviour.
 * Init binds the settings, hooks the spore emitter and vine Start methods and the warning fade,
 * and creates the Runner that survives scene loads. Each spore emitter stores the original values
 * of its cloud and dot particle systems in s_spores, so ApplySpore can derive every setting from
 * the current mode at any time. Each emitter also gets one sphere in s_spheres. Registered vines
 * are checked by the Runner, which refreshes the spheres every frame and, within a time budget,
 * compares each vine's chain points with the player's position to show or hide a tube proxy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SomeTweaks.Features;

/// <summary>
/// Performance tweaks for the Roots forest.
///
/// SimplifyFarVines: if no part of a vine is within Distance of you, the vine is drawn as a simple
/// curved tube in the vine's colour instead, and the detailed mesh is switched off. Climbing
/// behaviour, physics and sounds are untouched. A 5 m hysteresis avoids flipping between the two.
///
/// SporeCloudMode: controls how the spore clouds of the spore mushroom trees are drawn. Vanilla
/// keeps everything. Light keeps the spore areas, uses fewer and smaller cloud puffs with the
/// simpler cloud shader from the exploding spore mushrooms, stops motion vector generation, removes
/// the small floating spore particles, and makes the screen-edge warning stronger. UltraLight
/// removes the cloud puffs and small floating particles and shows a see-through sphere for the
/// spore area instead. Spore amount, radius and damage are never changed.
/// </summary>
internal static class RootsFix
{
    /// <summary>
    /// Config section shared by every setting bound in Init.
    /// </summary>
    private const string Section = "RootsFix";

    /// <summary>
    /// Bound in Init and read by the patches and the Runner without null checks, so none of them
    /// may run before Init.
    /// </summary>
    private static ConfigEntry<bool> s_farVine;
    private static ConfigEntry<float> s_farVineDistance;
    private static ConfigEntry<float> s_farVineThickness;
    private static ConfigEntry<string> s_farVineColor;
    private static ConfigEntry<bool> s_debugLog;
    /// <summary>
    /// Null until Init creates it; the vine postfixes and setting handlers guard it with ?. and do
    /// nothing before then.
    /// </summary>
    private static Runner s_runner;

    /// <summary>
    /// Read on every ApplySpore, UpdateSpheres and warning call, so a change takes effect without
    /// reloading the level.
    /// </summary>
    private static ConfigEntry<SporeCloudMode> s_cloudMode;

    /// <summary>
    /// Light multiplies the original cloud rate by this, so 20 puffs per second become 10.
    /// </summary>
    private const float CloudRate = 0.5f;
    /// <summary>
    /// Light caps ParticleSystemRenderer.maxParticleSize, a fraction of the viewport, at this
    /// value: an original cap of 0.8 becomes 0.5, and 0.3 stays 0.3.
    /// </summary>
    private const float CloudMaxScreenSize = 0.5f;
    /// <summary>
    /// Zero stops the floating dots outside Vanilla, while OrigRate keeps the value needed to
    /// switch back.
    /// </summary>
    private const float DotsRate = 0f;

    /// <summary>
    /// Used when the camera is outside, with back faces culled; SphereInsideAlpha is used from
    /// inside, with front faces culled.
    /// </summary>
    private const float SphereAlpha = 0.2f;
    private const float SphereInsideAlpha = 0.15f;

    // Target of the screen-edge spore warning outside Vanilla; the vanilla target is 1.
    private const float WarningIntensity = 1.5f;

    private static readonly Color SphereColor = new Color(0xC0 / 255f, 0x8A / 255f, 0xD8 / 255f);     // RGB 192 138 216

    /// <summary>
    /// Shared by all spheres. EnsureSphereMaterials creates them lazily, and UpdateSpheres gives
    /// each sphere one or the other.
    /// </summary>
    private static Material s_sphereOutside;
    private static Material s_sphereInside;

    // "SmokeParticleSimple" is the simpler smoke shader used by the exploding spore mushrooms. It is
    // looked up among the loaded shaders with Resources.FindObjectsOfTypeAll.
    private const string SimpleSmokeShaderName = "SmokeParticleSimple";
    private static Shader s_simpleSmoke;
    /// <summary>
    /// Set on the first search, so later calls repeat the full shader scan only every 60th frame
    /// while the shader is still missing.
    /// </summary>
    private static bool s_simpleSmokeSearched;

    /// <summary>
    /// One particle system under a spore emitter, with the values it had before any change, so each
    /// mode is applied from these and never from values another mode has already altered.
    /// </summary>
    private sealed class SporeSystem
    {
        public ParticleSystem System;
        public ParticleSystemRenderer Renderer;
        public bool IsCloud;
        public float OrigRate;
        public float OrigMaxSize;
        public MotionVectorGenerationMode OrigMotion;
        public Material OrigMaterial;
    }

    /// <summary>
    /// Grows with every emitter Start; entries with a destroyed system or renderer are dropped only
    /// in ApplySporesAll.
    /// </summary>
    private static readonly List<SporeSystem> s_spores = new();
    /// <summary>
    /// One simple copy per original cloud material, shared by all emitters that use it.
    /// </summary>
    private static readonly Dictionary<Material, Material> s_simpleMaterials = new();

    /// <summary>
    /// Inside records which material is set, so the material is only reassigned when the camera
    /// crosses the surface.
    /// </summary>
    private sealed class SporeSphere
    {
        public StatusEmitter Emitter;
        public GameObject Sphere;
        public MeshRenderer Renderer;
        /// <summary>
        /// Radius plus outerFade in world units; used for the camera-inside test.
        /// </summary>
        public float Radius;
        public bool Inside;
    }

    private static readonly List<SporeSphere> s_spheres = new();

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_farVine = config.Bind(Section, "SimplifyFarVines", true,
            "Draws hanging vines that are far from you as a simple curved line instead of the detailed vine mesh. " +
            "Climbing and collisions are not changed.");
        s_farVineDistance = config.Bind(Section, "FarVineDistance", 100f,
            new ConfigDescription("Vines with no part within this distance (m) of your character are simplified.",
                new AcceptableValueRange<float>(20f, 1000f)));
        s_farVineThickness = config.Bind(Section, "FarVineThickness", 0.3f,
            new ConfigDescription("Thickness (m) of the simplified vine.", new AcceptableValueRange<float>(0.05f, 5f)));
        s_farVineColor = config.Bind(Section, "FarVineColor", "",
            "Color of the simplified vine (#RRGGBB). Empty = taken from the vine's own material.");
        // Both turning the option off and turning it on restore every vine. When the option is on,
        // Update simplifies far vines again on their next checks, and their proxies are still
        // built.
        s_farVine.SettingChanged += (_, _) => s_runner?.RestoreAll();
        // Thickness and colour are baked into the tube meshes and the cached materials, so both
        // need a full rebuild. FarVineDistance needs no handler because Update reads it every
        // frame.
        s_farVineThickness.SettingChanged += (_, _) => s_runner?.RebuildAll();
        s_farVineColor.SettingChanged += (_, _) => s_runner?.RebuildAll();

        s_cloudMode = config.Bind(Section, "SporeCloudMode", SporeCloudMode.Light,
            "How the spore clouds of the spore mushroom trees in Roots are drawn. " +
            "Only the look changes: the area and amount of spores you get are unchanged.\n" +
            "Vanilla: unchanged.\n" +
            "Light: about half as many cloud puffs, each limited in on-screen size, drawn with the simpler " +
            "smoke shader used by the exploding spore mushrooms. The small floating spore particles are not " +
            "drawn, and the screen-edge warning while inside a cloud area is stronger.\n" +
            "UltraLight: no cloud puffs or floating particles. A see-through sphere shows the area where you " +
            "get spores (also visible from inside, so you can see the way out), and the screen-edge warning is stronger.");
        // Reapplies the mode to the recorded systems and spheres, and pushes the new target into a
        // warning that is already showing.
        s_cloudMode.SettingChanged += (_, _) =>
        {
            ApplySporesAll();
            ApplyWarningNow();
        };

        s_debugLog = config.Bind(Section, "DebugLog", false,
            "Logs found vines, built simplified meshes and switches.");

        // StartFX can be replaced for the spore warning only. The Start postfixes see every
        // emitter and vine as it starts, and the ForceBuildVine postfix catches vines that rebuild
        // later.
        harmony.Patch(AccessTools.Method(typeof(ScreenVFX), nameof(ScreenVFX.StartFX)),
            prefix: new HarmonyMethod(typeof(RootsFix), nameof(StartFXPrefix)));
        harmony.Patch(AccessTools.Method(typeof(StatusEmitter), "Start"),
            postfix: new HarmonyMethod(typeof(RootsFix), nameof(StatusEmitterStartPostfix)));
        harmony.Patch(AccessTools.Method(typeof(JungleVine), "Start"),
            postfix: new HarmonyMethod(typeof(RootsFix), nameof(VineStartPostfix)));
        harmony.Patch(AccessTools.Method(typeof(JungleVine), nameof(JungleVine.ForceBuildVine)),
            postfix: new HarmonyMethod(typeof(RootsFix), nameof(VineRebuiltPostfix)));

        // DontDestroyOnLoad keeps the Runner and its caches across scene changes.
        var go = new GameObject("SomeTweaks.RootsFix");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_runner = go.AddComponent<Runner>();
    }

    private static void Log(string message)
    {
        // Rebuild also checks s_debugLog itself before it builds its longer message.
        if (s_debugLog.Value)
            Plugin.Log.LogInfo($"[RootsFix] {message}");
    }

    #region spores

    // Runs after StatusEmitter.Start for wind-affected emitters. Particle systems whose material
    // name contains Cloud are the cloud puffs, other ones with Spore are the small floating
    // particles; all other systems are left alone.
    private static void StatusEmitterStartPostfix(StatusEmitter __instance)
    {
        // Only wind-affected emitters get adjusted particles and a sphere; every other
        // StatusEmitter returns here.
        if (__instance is not WindAffectedStatusEmitter)
            return;
        var found = 0;
        // Inactive children are included, so systems that are switched off at Start are recorded
        // too.
        foreach (var ps in __instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // A system with no renderer or material gets an empty name, matches neither word and
            // is skipped. Every stored SporeSystem therefore has a renderer and an original
            // material.
            var matName = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "";
            var isCloud = matName.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) >= 0;
            // A material name containing both words counts as a cloud, so a name like SporeCloudA
            // is a cloud and SporeDotB is a dot.
            var isDot = !isCloud && matName.IndexOf("Spore", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isCloud && !isDot)
                continue;
            var spore = new SporeSystem
            {
                System = ps,
                Renderer = renderer,
                IsCloud = isCloud,
                OrigRate = ps.emission.rateOverTimeMultiplier,
                OrigMaxSize = renderer.maxParticleSize,
                OrigMotion = renderer.motionVectorGenerationMode,
                OrigMaterial = renderer.sharedMaterial
            };
            // Kept so that later mode changes reach it, and applied at once so a new emitter
            // matches the current mode.
            s_spores.Add(spore);
            ApplySpore(spore);
            found++;
        }

        // Called even when no system matched; CreateSphere ignores an emitter it already has.
        CreateSphere(__instance);
        Log($"spore emitter {__instance.name}: adjusted {found} particle systems");
    }

    // The settings can change while a run is open; every known system re-reads the current mode.
    private static void ApplySporesAll()
    {
        // Unity's == treats destroyed objects as null, so systems of unloaded emitters are removed
        // here.
        s_spores.RemoveAll(s => s.System == null || s.Renderer == null);
        foreach (var s in s_spores)
            ApplySpore(s);
        UpdateSpheres();
    }

    /// <summary>
    /// Every branch writes from the Orig values, and Vanilla writes them all back, so switching
    /// modes in any order gives the same result.
    /// </summary>
    private static void ApplySpore(SporeSystem s)
    {
        var mode = s_cloudMode.Value;
        var any = mode != SporeCloudMode.Vanilla;         // remove the small floating spore particles
        var light = mode == SporeCloudMode.Light;          // keep cloud puffs, but smaller and simpler
        var emission = s.System.emission;
        if (s.IsCloud)
        {
            if (mode == SporeCloudMode.UltraLight)
            {
                // The zero rate stops new puffs, and Clear(false) removes the puffs of this system
                // that are still alive, so none linger until their lifetime ends.
                emission.rateOverTimeMultiplier = 0f;
                s.System.Clear(false);
            }
            else
            {
                emission.rateOverTimeMultiplier = light ? s.OrigRate * CloudRate : s.OrigRate;
            }

            // Light caps the on-screen size of each cloud puff.
            s.Renderer.maxParticleSize = light ? Mathf.Min(s.OrigMaxSize, CloudMaxScreenSize) : s.OrigMaxSize;

            // Only Light uses the simple copy. A null there (no shader found) falls back to the
            // original, as every other mode does.
            var simple = light ? SimpleMaterialFor(s.OrigMaterial) : null;
            s.Renderer.sharedMaterial = simple != null ? simple : s.OrigMaterial;
        }
        else
        {
            // Dots get zero in Light and UltraLight and their original rate in Vanilla.
            emission.rateOverTimeMultiplier = any ? s.OrigRate * DotsRate : s.OrigRate;
        }

        // Applies to clouds and dots alike; Vanilla restores each system's own mode.
        s.Renderer.motionVectorGenerationMode = any ? MotionVectorGenerationMode.ForceNoMotion : s.OrigMotion;
    }

    // One cached copy per original material, kept for reuse.
    private static Material SimpleMaterialFor(Material original)
    {
        if (original == null)
            return null;
        // The made != null check also catches a copy that Unity has destroyed; a new one is then
        // built and replaces the entry.
        if (s_simpleMaterials.TryGetValue(original, out var made) && made != null)
            return made;

        // Scanning every loaded shader is costly. The first call always scans, and later calls
        // scan again only on frames divisible by 60 while the shader is missing, so a shader
        // loaded later can still be found. Each scan that fails logs the warning again.
        if (s_simpleSmoke == null && (!s_simpleSmokeSearched || Time.frameCount % 60 == 0))
        {
            s_simpleSmokeSearched = true;
            foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (sh != null && sh.name == SimpleSmokeShaderName) { s_simpleSmoke = sh; break; }
            }
            if (s_simpleSmoke == null)
                Plugin.Log.LogWarning($"[RootsFix] Shader {SimpleSmokeShaderName} was not found. Light mode keeps the original cloud shader.");
        }
        if (s_simpleSmoke == null)
            return null;

        // Copying keeps the original's textures and shared properties. The queue is read before
        // the shader swap and written back after it, so the copy sorts where the original did
        // whatever the new shader's default is.
        var mat = new Material(original) { name = original.name + " (SomeTweaks Simple)" };
        var queue = original.renderQueue;
        mat.shader = s_simpleSmoke;
        mat.renderQueue = queue;       // keep sorting unchanged
        s_simpleMaterials[original] = mat;
        Log($"made simple cloud material from {original.name} ({original.shader.name} -> {s_simpleSmoke.name})");
        return mat;
    }

    // One transparent sphere per spore emitter, parented to it so it follows the emitter. Its look
    // depends on the mode and on the camera position, updated every frame in Runner.Update.
    private static void CreateSphere(StatusEmitter emitter)
    {
        // Linear search, so an emitter whose Start runs again gets no second sphere.
        foreach (var e in s_spheres)
            if (e.Emitter == emitter)
                return;

        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // CreatePrimitive adds a collider; destroying it keeps the sphere from blocking movement
        // or raycasts.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.name = "SomeTweaks SporeSphere";
        // Same layer as the emitter, so cameras that cull by layer treat the sphere like the
        // emitter.
        go.layer = emitter.gameObject.layer;
        var t = go.transform;
        t.SetParent(emitter.transform, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        // Unity's sphere primitive has a diameter of 1, so this scale matches radius plus
        // outerFade. Dividing by the parent's lossy scale cancels that scale: radius 4, outerFade
        // 1 and parent scale 2 give a local scale of 5 and a world diameter of 10. The 1e-4 floor
        // avoids division by zero.
        var diameter = (emitter.radius + emitter.outerFade) * 2f;
        var ls = emitter.transform.lossyScale;
        t.localScale = new Vector3(
            diameter / Mathf.Max(Mathf.Abs(ls.x), 1e-4f),
            diameter / Mathf.Max(Mathf.Abs(ls.y), 1e-4f),
            diameter / Mathf.Max(Mathf.Abs(ls.z), 1e-4f));

        EnsureSphereMaterials();
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = s_sphereOutside;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

        // Visible only in UltraLight at creation; UpdateSpheres takes over from then on.
        go.SetActive(s_cloudMode.Value == SporeCloudMode.UltraLight);
        s_spheres.Add(new SporeSphere
        {
            Emitter = emitter,
            Sphere = go,
            Renderer = r,
            Radius = emitter.radius + emitter.outerFade
        });
        Log($"made spore sphere for {emitter.name}: radius {emitter.radius + emitter.outerFade:0.##} m");
    }

    private static void UpdateSpheres()
    {
        if (s_spheres.Count == 0)
            return;
        var ultraLight = s_cloudMode.Value == SporeCloudMode.UltraLight;
        // Camera.main is only looked up in UltraLight, because only then does the inside test run.
        var cam = ultraLight ? Camera.main : null;
        var camPos = cam != null ? cam.transform.position : Vector3.zero;

        // The loop runs backwards, so RemoveAt does not skip the next entry.
        for (var i = s_spheres.Count - 1; i >= 0; i--)
        {
            var e = s_spheres[i];
            if (e.Emitter == null || e.Sphere == null)
            {
                if (e.Sphere != null)
                    UnityEngine.Object.Destroy(e.Sphere);
                s_spheres.RemoveAt(i);
                continue;
            }
            // The sphere also hides while the emitter reports emitterDisabledByWind, following the
            // emitter's own state.
            var active = ultraLight && !e.Emitter.emitterDisabledByWind;
            if (e.Sphere.activeSelf != active)
                e.Sphere.SetActive(active);
            if (!active || cam == null)
                continue;
            // With the camera inside the sphere, draw it from the inside and keep it see-through,
            // so the player can see out through the cloud edge.
            var inside = (camPos - e.Sphere.transform.position).sqrMagnitude < e.Radius * e.Radius;
            // The null check also reassigns a sphere whose renderer has lost its material.
            if (inside != e.Inside || e.Renderer.sharedMaterial == null)
            {
                e.Inside = inside;
                e.Renderer.sharedMaterial = inside ? s_sphereInside : s_sphereOutside;
            }
        }
    }

    private static void EnsureSphereMaterials()
    {
        if (s_sphereOutside != null && s_sphereInside != null)
            return;
        // Shader.Find returns null for a missing shader, so the code moves on to Sprites/Default.
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
        s_sphereOutside = new Material(shader) { name = "SomeTweaks SporeSphere Outside" };
        s_sphereInside = new Material(shader) { name = "SomeTweaks SporeSphere Inside" };
        ApplySphereMaterial();
    }

    private static void ApplySphereMaterial()
    {
        // Back culling shows only the near side from outside. Front culling shows the inner
        // surface from inside, which back culling would hide.
        SetupSphereMaterial(s_sphereOutside, SphereColor, SphereAlpha, CullMode.Back);
        SetupSphereMaterial(s_sphereInside, SphereColor, SphereInsideAlpha, CullMode.Front);
    }

    // Transparent alpha-blended surface, no depth write, no alpha clip, and the requested face culling.
    private static void SetupSphereMaterial(Material m, Color color, float alpha, CullMode cull)
    {
        if (m == null)
            return;
        color.a = Mathf.Clamp01(alpha);
        // A _BaseColor property marks the URP Unlit path. Its transparency depends on these
        // properties, keywords and tags together, and on a material made at runtime nothing else
        // sets them.
        if (m.HasProperty("_BaseColor"))
        {
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);                       // alpha blending
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // With no depth write, objects behind the sphere and overlapping spheres stay visible
            // through it.
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaClip", 0f);
            m.SetFloat("_Cull", (float)cull);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)RenderQueue.Transparent;
            m.SetColor("_BaseColor", color);
        }
        else
        {
            // The fallback shader only needs the colour with alpha and a transparent render queue.
            m.color = color;
            m.renderQueue = (int)RenderQueue.Transparent;
        }
    }

    #endregion

    #region screen-edge warning

    /// <summary>
    /// Equals 1 in Vanilla, which makes StartFXPrefix let the original run.
    /// </summary>
    private static float CurrentWarningIntensity =>
        s_cloudMode.Value == SporeCloudMode.Vanilla ? 1f : WarningIntensity;

    // Outside Vanilla, replaces the fade-in of the spore warning so that it fades to the stronger
    // target. In Vanilla the original method runs unchanged.
    private static bool StartFXPrefix(ScreenVFX __instance, float photosensitive)
    {
        var gui = GUIManager.instance;
        if (gui == null || __instance != gui.sporesWarning || Mathf.Approximately(CurrentWarningIntensity, 1f))
            return true;
        __instance.gameObject.SetActive(true);
        var target = WarningTarget(gui, photosensitive);
        // Killing a running fade-out without completing it leaves the intensity where it is, so
        // the new fade starts from that value; with no fade-out tween, the fade starts from 0.
        if (__instance.endTween != null)
            __instance.endTween.Kill(false);
        else
            __instance.renderer.material.SetFloat(s_intensityId, 0f);
        // Tweens _Intensity on the renderer's own material instance from its current value to the
        // target over the effect's duration.
        __instance.renderer.material.DOFloat(target, s_intensityId, __instance.duration);
        return false;
    }

    /// <summary>
    /// With photosensitivity on, Light gives 0.5 × 1.5 = 0.75 when ApplyWarningNow uses the
    /// default; with it off, the target is 1.5.
    /// </summary>
    private static float WarningTarget(GUIManager gui, float photosensitive = 0.5f) =>
        (gui.photosensitivity ? photosensitive : 1f) * CurrentWarningIntensity;

    // Settings changes while a run is open: push the new target into a showing warning so it
    // does not have to wait for the player to leave and re-enter a cloud area.
    private static void ApplyWarningNow()
    {
        var gui = GUIManager.instance;
        var vfx = gui != null ? gui.sporesWarning : null;
        // Only a warning that is showing is changed; a hidden one gets the new target from
        // StartFXPrefix the next time it starts.
        if (vfx == null || vfx.renderer == null || !vfx.gameObject.activeSelf)
            return;
        if (vfx.endTween != null && vfx.endTween.IsActive())           // it is fading out after a Stop
            return;
        var m = vfx.renderer.material;
        // Stops a fade-in still heading for the old target before the new value is set directly.
        m.DOKill(false);
        m.SetFloat(s_intensityId, WarningTarget(gui));
    }

    #endregion

    #region far vines

    /// <summary>
    /// Both do nothing until Init has created the Runner; a rebuilt vine that is not yet known is
    /// registered.
    /// </summary>
    private static void VineStartPostfix(JungleVine __instance) => s_runner?.Register(__instance);
    private static void VineRebuiltPostfix(JungleVine __instance) => s_runner?.MarkDirty(__instance);

    /// <summary>
    /// One per tracked vine. Points are the chain in world space used for the distance test, Far
    /// says the proxy is showing, and Dirty means the points and mesh must be rebuilt before the
    /// next check.
    /// </summary>
    private sealed class Entry
    {
        public JungleVine Vine;
        public Renderer Renderer;
        public GameObject Proxy;
        public Mesh ProxyMesh;
        public Vector3[] Points;
        public bool Far;
        public bool Dirty = true;
    }

    // Drives the distance check. Checks are spread over time with a budget, so the per-frame cost
    // stays flat even with many vines loaded at once.
    private sealed class Runner : MonoBehaviour
    {
        private const float CycleSeconds = 0.25f;            // each entry is re-checked at most this often
        /// <summary>
        /// With a distance of 100, a vine is simplified above 100 m and restored below 95 m;
        /// between the two it keeps its state.
        /// </summary>
        private const float Hysteresis = 5f;
        /// <summary>
        /// MaxRings limits the tube to 25 rings however long the chain is; each ring has Sides
        /// vertices.
        /// </summary>
        private const int MaxRings = 25;
        private const int Sides = 5;

        private readonly List<Entry> _entries = new();
        private readonly Dictionary<JungleVine, Entry> _byVine = new();
        private readonly Dictionary<Color, Material> _materials = new();
        /// <summary>
        /// _cursor is the round-robin position in _entries, and _budget carries fractional checks
        /// from frame to frame.
        /// </summary>
        private int _cursor;
        private float _budget;

        public void Register(JungleVine vine)
        {
            if (vine == null || _byVine.ContainsKey(vine))
                return;
            // A vine without any renderer is never tracked.
            var ren = MainRenderer(vine);
            if (ren == null)
                return;
            var e = new Entry { Vine = vine, Renderer = ren };
            _entries.Add(e);
            _byVine[vine] = e;
        }

        // After ForceBuildVine the vine is shown in full again and its simplified version is rebuilt
        // on its next check.
        public void MarkDirty(JungleVine vine)
        {
            if (vine != null && _byVine.TryGetValue(vine, out var e))
            {
                // Shows the full mesh first, because the proxy still follows the old chain until
                // Rebuild runs.
                SetFar(e, false);
                e.Dirty = true;
            }
            else
            {
                Register(vine);
            }
        }

        public void RestoreAll()
        {
            // Dirty is left as it was, so the proxies that are already built are reused when the
            // vines are simplified again.
            foreach (var e in _entries)
                SetFar(e, false);
        }

        public void RebuildAll()
        {
            foreach (var e in _entries)
            {
                SetFar(e, false);
                e.Dirty = true;
            }
            // Proxies are hidden first, and each gets a material in the new colour in its Rebuild
            // before it can show again.
            foreach (var m in _materials.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            _materials.Clear();
        }

        private static Renderer MainRenderer(JungleVine vine)
        {
            // Prefers a renderer under a child named Mesh, and otherwise uses the first renderer
            // anywhere under the vine.
            var mesh = vine.transform.Find("Mesh");
            var r = mesh != null ? mesh.GetComponentInChildren<Renderer>(true) : null;
            return r != null ? r : vine.GetComponentInChildren<Renderer>(true);
        }

        private void Update()
        {
            // Spheres update every frame, even while vine simplification is off.
            UpdateSpheres();
            if (!s_farVine.Value || _entries.Count == 0)
                return;
            // A spectated character is preferred, so distances follow the view being shown.
            var actor = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
            if (actor == null)
                return;

            var center = actor.Center;
            var threshold = s_farVineDistance.Value;
            var unsimplifyBelow = Mathf.Max(0f, threshold - Hysteresis);
            // Each entry is checked about once per CycleSeconds: 200 vines at 60 fps add 200 ×
            // 0.0167 / 0.25 ≈ 13.3 checks per frame. The capped n allows at most one full pass per
            // frame, and the rest stays in _budget for the frames that follow.
            _budget += _entries.Count * Time.unscaledDeltaTime / CycleSeconds;
            var n = Mathf.Min((int)_budget, _entries.Count);
            _budget -= n;
            for (var k = 0; k < n; k++)
            {
                if (_cursor >= _entries.Count)
                    _cursor = 0;
                var e = _entries[_cursor];
                // A removed entry still uses one of this frame's checks.
                if (e.Vine == null || e.Renderer == null)
                {
                    Remove(e);                                   // _cursor already points at the next entry
                    continue;
                }
                _cursor++;
                // An inactive vine keeps its current state until it is active again.
                if (!e.Vine.isActiveAndEnabled)
                    continue;
                // A failed rebuild leaves Dirty set, so the vine is tried again on its next turn
                // and stays as it is until then.
                if (e.Dirty && !Rebuild(e))
                    continue;
                // Squared distances are compared, and the square root is taken once for the
                // closest point.
                var dist = Mathf.Sqrt(MinSqrDistance(e.Points, center));
                if (!e.Far && dist > threshold)
                    SetFar(e, true);
                else if (e.Far && dist < unsimplifyBelow)
                    SetFar(e, false);
            }
        }

        /// <summary>
        /// Destroys the proxy objects that this entry owns.
        /// </summary>
        private void Remove(Entry e)
        {
            if (e.Proxy != null)
                Destroy(e.Proxy);
            if (e.ProxyMesh != null)
                Destroy(e.ProxyMesh);
            _entries.Remove(e);
            if (e.Vine != null)
            {
                _byVine.Remove(e.Vine);
            }
            else
            {
                // A destroyed vine can no longer be found by key, so every key that Unity's ==
                // rules treat as null is removed instead.
                var dead = new List<JungleVine>();
                foreach (var kv in _byVine)
                    if (kv.Key == null)
                        dead.Add(kv.Key);
                foreach (var v in dead)
                    _byVine.Remove(v);
            }
        }

        private static void SetFar(Entry e, bool far)
        {
            if (e.Far == far)
                return;
            // Far is never set without a proxy, so Far being true always means a proxy exists.
            if (far && e.Proxy == null)
                return;                                          // no simplified version could be built
            e.Far = far;
            // forceRenderingOff only stops drawing; the vine object, its colliders and its
            // behaviour stay active.
            if (e.Renderer != null)
                e.Renderer.forceRenderingOff = far;
            if (e.Proxy != null)
                e.Proxy.SetActive(far);
        }

        private static float MinSqrDistance(Vector3[] points, Vector3 p)
        {
            var min = float.MaxValue;
            for (var i = 0; i < points.Length; i++)
            {
                var d = (points[i] - p).sqrMagnitude;
                if (d < min)
                    min = d;
            }
            return min;
        }

        private bool Rebuild(Entry e)
        {
            var vine = e.Vine;
            var root = vine.colliderRoot;
            var childCount = root != null ? root.childCount : 0;
            // A tube needs at least two chain points. With fewer, false is returned and the vine
            // stays Dirty.
            if (childCount < 2)
                return false;
            var up = Vector3.up * vine.colliderOffset;          // collider chain points are shifted by colliderOffset

            var pts = new Vector3[childCount];
            for (var i = 0; i < childCount; i++)
                pts[i] = root.GetChild(i).position - up;
            e.Points = pts;

            // Resamples the chain to at most 25 rings. With 10 points each ring sits on a point;
            // with 30 points ring 1 has f = 29/24 ≈ 1.21 and lies 21% of the way from point 1 to
            // point 2. For the last ring a and b are both the final point.
            var rings = Mathf.Min(childCount, MaxRings);
            var line = new Vector3[rings];
            for (var i = 0; i < rings; i++)
            {
                var f = i / (float)(rings - 1) * (childCount - 1);
                var a = Mathf.FloorToInt(f);
                var b = Mathf.Min(a + 1, childCount - 1);
                line[i] = Vector3.Lerp(pts[a], pts[b], f - a);
            }

            if (e.ProxyMesh == null)
                e.ProxyMesh = new Mesh { name = "SomeTweaks FarVine" };
            // The thickness is a diameter, so it is halved. Vertices are in the vine's local
            // space, which lines up because the proxy is a child with an identity transform.
            BuildTube(e.ProxyMesh, line, s_farVineThickness.Value * 0.5f, vine.transform);

            if (e.Proxy == null)
            {
                e.Proxy = new GameObject("SomeTweaks FarVine");
                e.Proxy.layer = e.Renderer.gameObject.layer;    // same layer as the vine mesh
                e.Proxy.transform.SetParent(vine.transform, false);
                e.Proxy.AddComponent<MeshFilter>();
                var mr = e.Proxy.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = true;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                // Starts hidden; only SetFar shows it.
                e.Proxy.SetActive(false);
            }
            // Reset on every rebuild so the local-space vertices stay on the chain.
            e.Proxy.transform.localPosition = Vector3.zero;
            e.Proxy.transform.localRotation = Quaternion.identity;
            e.Proxy.transform.localScale = Vector3.one;
            e.Proxy.GetComponent<MeshFilter>().sharedMesh = e.ProxyMesh;

            var mat = MaterialFor(e.Renderer.sharedMaterial);
            // A null material leaves Dirty set, and the whole rebuild runs again next time.
            if (mat == null)
                return false;                                    // keep retrying until a material exists
            e.Proxy.GetComponent<MeshRenderer>().sharedMaterial = mat;

            e.Dirty = false;
            if (s_debugLog.Value)
                Log($"built {vine.name}: {childCount} points -> {rings} rings, {(rings - 1) * Sides * 2} tris (original material {e.Renderer.sharedMaterial?.name})");
            return true;
        }

        // A simple tube: Sides-sided rings along the chain with smooth normals. No caps, no collider.
        private static void BuildTube(Mesh mesh, Vector3[] pts, float radius, Transform space)
        {
            var rings = pts.Length;
            var v = new Vector3[rings * Sides];
            var n = new Vector3[rings * Sides];
            for (var i = 0; i < rings; i++)
            {
                // The tangent is taken from the two neighbours; the end rings use the one-sided
                // difference.
                var prev = pts[Mathf.Max(i - 1, 0)];
                var next = pts[Mathf.Min(i + 1, rings - 1)];
                var dir = (next - prev).normalized;
                // Neighbours at the same position give a zero direction, so forward is used
                // instead.
                if (dir == Vector3.zero)
                    dir = Vector3.forward;
                // For a nearly vertical segment (|dot| above 0.95), up would make the cross
                // product degenerate, so forward is used as the helper.
                var helper = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
                var side = Vector3.Cross(dir, helper).normalized;
                // side and other are perpendicular unit vectors that span the plane of the ring.
                var other = Vector3.Cross(side, dir);
                for (var s = 0; s < Sides; s++)
                {
                    // With 5 sides the ring vertices are 72° apart.
                    var a = s * Mathf.PI * 2f / Sides;
                    var d = Mathf.Cos(a) * side + Mathf.Sin(a) * other;
                    var idx = i * Sides + s;
                    v[idx] = space.InverseTransformPoint(pts[i] + d * radius);
                    // The radial direction is the normal, so shading is smooth around the tube.
                    n[idx] = space.InverseTransformDirection(d).normalized;
                }
            }
            // Each segment between rings has Sides quads of two triangles: 25 rings give 24 × 5 ×
            // 2 = 240 triangles.
            var tris = new int[(rings - 1) * Sides * 6];
            var t = 0;
            for (var i = 0; i < rings - 1; i++)
            for (var s = 0; s < Sides; s++)
            {
                var a = i * Sides + s;
                // The modulo joins the last side back to the first vertex of the ring.
                var b = i * Sides + (s + 1) % Sides;
                var c = a + Sides;
                var dv = b + Sides;
                tris[t++] = a; tris[t++] = c; tris[t++] = b;
                tris[t++] = b; tris[t++] = c; tris[t++] = dv;
            }
            // Clearing first lets the new vertex count differ from that of the old triangles.
            mesh.Clear();
            mesh.vertices = v;
            mesh.normals = n;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
        }

        // Material in the vine colour, copied from the local character's body material with its
        // colour layers, skin tone and texture neutralised. One material per colour is cached.
        // Without a usable body material null is returned and the vine is retried later.
        private Material MaterialFor(Material original)
        {
            var color = ProxyColor(original);
            // Keyed by colour, so vines of the same colour share one material.
            if (_materials.TryGetValue(color, out var cached) && cached != null)
                return cached;
            var src = BodyMaterial();
            // With no local character or no body material with _Opacity, null is returned and the
            // vine is retried later.
            if (src == null)
                return null;
            var mat = new Material(src) { name = "SomeTweaks FarVine " + ColorUtility.ToHtmlStringRGB(color) };
            // The Geometry queue draws the copy as opaque, whatever queue the body material had.
            mat.renderQueue = (int)RenderQueue.Geometry;
            for (var i = 1; i <= 4; i++)
            {
                var key = "_Color" + i;
                if (mat.HasProperty(key))
                {
                    var c = mat.GetColor(key);
                    // Keeps each layer's RGB and sets its alpha to zero.
                    mat.SetColor(key, new Color(c.r, c.g, c.b, 0f));
                }
            }
            SetFloat(mat, "_UseTopColor", 0f);
            SetFloat(mat, "_UseSkinTone", 0f);
            SetFloat(mat, "_Opacity", 1f);
            if (mat.HasProperty("_MainTex"))
                mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Tint"))
                mat.SetColor("_Tint", Color.white);
            _materials[color] = mat;
            Log($"made material {mat.name} from {src.name} ({src.shader.name})");
            return mat;
        }

        // The first material on the local character's renderers, unwrapped by
        // HeldItemSeeThrough.Unwrap, that has _Opacity; null if there is none.
        private static Material BodyMaterial()
        {
            var character = Character.localCharacter;
            var renderers = character != null && character.refs?.customization?.refs != null
                ? character.refs.customization.refs.AllRenderers
                : null;
            if (renderers == null)
                return null;
            foreach (var r in renderers)
            {
                var m = r != null ? HeldItemSeeThrough.Unwrap(r.sharedMaterial) : null;
                if (m != null && m.HasProperty("_Opacity"))
                    return m;
            }
            return null;
        }

        // The configured colour, else the vine material's _Tint, _BaseColor or _Color, else a dark green.
        private static Color ProxyColor(Material original)
        {
            // A string that does not parse falls through to the material colour; alpha is always
            // forced to 1.
            if (!string.IsNullOrWhiteSpace(s_farVineColor.Value) && ColorUtility.TryParseHtmlString(s_farVineColor.Value.Trim(), out var c))
                return new Color(c.r, c.g, c.b, 1f);
            if (original != null)
            {
                // The first of these properties that exists wins, even if its value is black.
                foreach (var name in new[] { "_Tint", "_BaseColor", "_Color" })
                {
                    if (original.HasProperty(name))
                    {
                        var co = original.GetColor(name);
                        return new Color(co.r, co.g, co.b, 1f);
                    }
                }
            }
            return new Color(0.30f, 0.40f, 0.25f, 1f);
        }

        private static void SetFloat(Material m, string name, float value)
        {
            if (m.HasProperty(name))
                m.SetFloat(name, value);
        }
    }

    #endregion

    #region shared settings

    public enum SporeCloudMode { Vanilla, Light, UltraLight }

    private static readonly int s_intensityId = Shader.PropertyToID("_Intensity");

    #endregion
}
