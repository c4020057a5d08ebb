/*
 * Shows an eye illustration on a screen-space overlay while a condor has locked on to the local
 * character, or optionally while it carries them, fading in and out. A Harmony postfix on
 * Condor.RPCA_CondorAction passes each condor to Refresh, which keeps a static set of watching
 * condors and wakes the single component when that set changes. Update works out visibility from
 * that set and the config, moves the fade alpha, builds the canvas on first use, redraws the
 * procedural texture when size, line width or style changes, and disables itself once alpha
 * reaches zero. Init must run first, because it binds every setting, applies the patch and creates
 * the hidden host object.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SomeTweaks.Features;

[HarmonyPatch]
public class GazeOfCondor : MonoBehaviour
{
    private const string Section = "GazeOfCondor";

    /// <summary>
    /// Bound in Init; both Refresh and Update read these, so neither may run before Init.
    /// </summary>
    private static ConfigEntry<bool> s_enabled;
    private static ConfigEntry<bool> s_showWhileCarried;
    private static ConfigEntry<float> s_size;
    private static ConfigEntry<float> s_verticalPosition;
    private static ConfigEntry<float> s_lineWidth;
    private static ConfigEntry<string> s_color;
    private static ConfigEntry<float> s_opacity;
    private static ConfigEntry<bool> s_preview;
    private static ConfigEntry<EyeStyle> s_style;
    /// <summary>
    /// Seconds of unscaled time for a full fade; Update moves alpha by deltaTime divided by these.
    /// </summary>
    private const float FadeInTime = 0.12f;
    private const float FadeOutTime = 0.4f;

    /// <summary>
    /// Add and Remove return true only on a real change, so Refresh wakes the component only on
    /// transitions and not on repeated RPCs. Destroyed condors are pruned in IsTargeted.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Condor> s_watching = new();

    /// <summary>
    /// 目の絵の描き方. Condor = 猛禽の目の絵 / Human = 人間の目の絵
    /// </summary>
    public enum EyeStyle
    {
        Condor,
        Human
    }

    /// <summary>
    /// 目の絵のテクスチャ(白の線をアルファで描く. 線幅は lineWidthPx ピクセル).
    /// Human は内側と外側 2 つのレンズ形と虹彩の円、
    /// Condor は上瞼の折れ線、目の輪郭と瞳孔の円、目先の線分で描く.
    /// </summary>
    private static class EyeTexture
    {
        /// <summary>
        /// The drawing space is 2.6 by 1.3 units with the origin at the texture centre. Create
        /// keeps this 2:1 ratio, so width 220 gives height round(220 * 1.3 / 2.6) = 110.
        /// </summary>
        private const float UnitsX = 2.6f; // 横の長さ
        private const float UnitsY = 1.3f; // 縦の長さ
        // 人間の目の絵: 内側と外側 2 つのレンズ形と虹彩
        private const float InnerCorner = 1f;
        /// <summary>
        /// The inner lens meets at x = ±1 with its top at 0.46, the outer one at ±1.24 and 0.56,
        /// and the iris is a circle of radius 0.4 around the origin.
        /// </summary>
        private const float InnerHeight = 0.46f;
        private const float OuterCorner = 1.24f;
        private const float OuterHeight = 0.56f;
        private const float IrisRadius = 0.4f;

        // 猛禽の目の絵: 上瞼(折れ線)、目の輪郭と瞳孔(上瞼より下だけ)、目先の線分
        private const float CondorRadius = 0.42f;
        private const float CondorPupil = 0.17f;
        /// <summary>
        /// The points must keep increasing x, because BrowY finds the segment under a given x by
        /// its x range and divides by the x difference.
        /// </summary>
        private static readonly Vector2[] Brow = { new Vector2(-1.05f, -0.02f), new Vector2(-0.30f, 0.30f), new Vector2(0.55f, 0.37f), new Vector2(1.00f, 0.16f) };
        private static readonly Vector2 CondorCenter = new Vector2(0.05f, 0.02f);
        /// <summary>
        /// This lies about 0.417 units from CondorCenter (sqrt(0.3906² + 0.147²)), so the lore line
        /// starts close to the outline circle of radius 0.42.
        /// </summary>
        private static readonly Vector2 LoreStart = CondorCenter + new Vector2(-0.3906f, -0.147f);
        private static readonly Vector2 LoreEnd = new Vector2(-0.98f, -0.2f);

        /// <summary>
        /// Returns the distance from p to the nearest stroke of the condor drawing: the brow
        /// segments, the two circles and the lore segment. The circles count only at or below the
        /// brow, which clips them where they would rise above it.
        /// </summary>
        private static float CondorDistance(Vector2 p)
        {
            float d = float.MaxValue;
            for (int i = 0; i < Brow.Length - 1; i++) d = Mathf.Min(d, Segment(p, Brow[i], Brow[i + 1]));
            // Outside the brow's x span (-1.05 to 1.00) BrowY returns float.MaxValue, so the
            // circles are not clipped there.
            if (p.y <= BrowY(p.x))
            {
                float rr = Vector2.Distance(p, CondorCenter);
                // The absolute difference between the radius and the distance to the centre is the
                // distance to that circle's ring.
                d = Mathf.Min(d, Mathf.Abs(rr - CondorRadius), Mathf.Abs(rr - CondorPupil));
            }
            return Mathf.Min(d, Segment(p, LoreStart, LoreEnd));
        }

        private static float BrowY(float x)
        {
            for (int i = 0; i < Brow.Length - 1; i++)
            {
                if (x >= Brow[i].x && x <= Brow[i + 1].x) return Mathf.Lerp(Brow[i].y, Brow[i + 1].y, (x - Brow[i].x) / (Brow[i + 1].x - Brow[i].x));
            }
            return float.MaxValue;
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamps the projection to the segment, and
        /// measures to that point. It divides by the squared length, so a and b must differ.
        /// </summary>
        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Draws by distance field: each pixel centre is mapped into drawing units and its distance
        /// to the nearest stroke sets its alpha. With width 220 and line width 2.5, u is about
        /// 0.0118 and half about 0.0148. Pixels within half get full alpha, pixels beyond half + u
        /// get none, and pixels in between ramp linearly.
        /// </summary>
        public static Texture2D Create(int width, float lineWidthPx, EyeStyle style)
        {
            // Heights under 8 pixels are raised to 8.
            int height = Mathf.Max(8, Mathf.RoundToInt(width * UnitsY / UnitsX));
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            float u = UnitsX / width, half = lineWidthPx * u * 0.5f, aa = u;
            Lens inner = new Lens(InnerCorner, InnerHeight), outer = new Lens(OuterCorner, OuterHeight);
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Texture rows start at the bottom, so positive y appears higher on screen.
                    var p = new Vector2((x + 0.5f - width * 0.5f) * u, (y + 0.5f - height * 0.5f) * u);
                    float d;
                    if (style == EyeStyle.Condor)
                    {
                        d = CondorDistance(p);
                    }
                    else
                    {
                        d = inner.Distance(p);
                        d = Mathf.Min(d, outer.Distance(p));
                        d = Mathf.Min(d, Mathf.Abs(p.magnitude - IrisRadius));
                    }
                    float coverage = 1f - Mathf.Clamp01((d - half) / aa);
                    // The colour stays white so that RawImage.color tints the lines, and alpha
                    // alone carries the shape.
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(coverage * 255f));
                }
            tex.SetPixels32(pixels);
            // No mipmaps are built, and the CPU-side pixel copy is released because nothing reads
            // it back.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// 2 つの円弧で作るレンズ形: 両端は (±corner, 0)、上下の頂点は (0, ±h).
        /// </summary>
        private readonly struct Lens
        {
            private readonly float _corner, _cy, _r;

            /// <summary>
            /// The upper arc is a circle centred at (0, cy) that passes through (±corner, 0) and
            /// (0, h). From corner² + cy² = (h - cy)² you get cy = (h² - corner²) / (2h). For the
            /// inner lens, cy = (0.2116 - 1) / 0.92 ≈ -0.857 and r ≈ 1.317.
            /// </summary>
            public Lens(float corner, float h)
            {
                _corner = corner;
                _cy = (h * h - corner * corner) / (2f * h);   // 上側の円弧の中心の y
                _r = h - _cy;                                  // 円弧の半径 (両端は ±corner に, 中点は h に来る)
            }

            /// <summary>
            /// The lower arc is the mirror image, centred at (0, -cy).
            /// </summary>
            public float Distance(Vector2 p) => Mathf.Min(Arc(p, _cy, true), Arc(p, -_cy, false));

            private float Arc(Vector2 p, float centerY, bool upper)
            {
                var c = new Vector2(0, centerY);
                var v = p - c;
                float rr = v.magnitude;
                // nearY is the y of the closest point on the whole circle. When p sits exactly at
                // the centre, the top of the circle is used.
                float nearY = centerY + (rr > 1e-6f ? v.y / rr : 1f) * _r;
                // If that closest point lies on this arc's own side of the x axis, it is on the
                // arc. Otherwise the arc's nearest point is one of its two ends at (±corner, 0).
                bool onOwnSide = upper ? nearY >= 0f : nearY <= 0f;
                if (onOwnSide) return Mathf.Abs(rr - _r);
                return Mathf.Min(Vector2.Distance(p, new Vector2(-_corner, 0)), Vector2.Distance(p, new Vector2(_corner, 0)));
            }
        }
    }

    /// <summary>
    /// Called once from Plugin.Awake. The settings must be bound before s_preview is read below.
    /// </summary>
    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true, "Shows an eye illustration on screen when a condor targets you for a dive.");
        s_showWhileCarried = config.Bind(Section, "ShowWhileCarried", false, "Keeps showing the eyes while a condor is carrying you.");
        s_style = config.Bind(Section, "Style", EyeStyle.Condor, "Eye design. Condor = bird-of-prey eyes / Human = human eyes.");
        s_size = config.Bind(Section, "Size", 220f, new ConfigDescription("Width of the eye illustration (pixels at 1920x1080).", new AcceptableValueRange<float>(60, 1920)));
        s_verticalPosition = config.Bind(Section, "VerticalPosition", 0.8f, new ConfigDescription("Vertical position (0 = bottom of the screen, 1 = top of the screen).", new AcceptableValueRange<float>(0, 1)));
        s_lineWidth = config.Bind(Section, "LineWidth", 2.5f, new ConfigDescription("Line width (pixels at 1920x1080).", new AcceptableValueRange<float>(1, 12)));
        s_color = config.Bind(Section, "Color", "#000000", "Line color (#RRGGBB, e.g. black #000000 / white #FFFFFF / purple #A060FF).");
        s_opacity = config.Bind(Section, "Opacity", 0.9f, new ConfigDescription("Opacity of the eye illustration.", new AcceptableValueRange<float>(0.1f, 1)));
        s_preview = config.Bind(Section, "Preview", false, "For adjusting the look: always shows the eyes, even when you are not targeted.");

        // Applies the class-level HarmonyPatch attributes, so the condor postfix is installed.
        harmony.PatchAll(typeof(GazeOfCondor));

        // 表示中以外は Update が回らないよう、起動時は Preview のとき以外は無効にしておく.
        var go = new GameObject("SomeTweaks.GazeOfCondor");
        // The host survives scene loads and is hidden from the hierarchy, so the overlay outlives
        // any single level.
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        s_instance = go.AddComponent<GazeOfCondor>();
        // The component is off unless Preview is set, so Update does not run while nothing is
        // shown.
        s_instance.enabled = s_preview.Value;
        // A change to any setting in the whole config file re-enables Update. Update then applies
        // the change and switches itself off again once alpha is zero.
        config.SettingChanged += (_, _) => Wake();
    }

    private static GazeOfCondor s_instance;

    private static void Wake()
    {
        if (s_instance != null) s_instance.enabled = true;
    }

    /// <summary>
    /// Runs after every condor action RPC handled on this client, so the condor's target and state
    /// are already updated.
    /// </summary>
    [HarmonyPatch(typeof(Condor), nameof(Condor.RPCA_CondorAction))]
    [HarmonyPostfix]
    private static void RpcaCondorActionPostfix(Condor __instance)
    {
        Refresh(__instance);
    }

    private static void Refresh(Condor condor)
    {
        var me = Character.localCharacter;
        // A condor counts as watching only when it targets the local character and is in LockOn,
        // or in Carrying when ShowWhileCarried is on. In any other state it is removed from the
        // set.
        bool watching = condor != null && me != null && condor._targetChar == me
                        && (condor._state == Condor.CondorState.LockOn || (s_showWhileCarried.Value && condor._state == Condor.CondorState.Carrying));
        if ((watching ? s_watching.Add(condor) : s_watching.Remove(condor))) Wake();
    }

    /// <summary>この端末を狙っている condor があるか. オブジェクトが消えていたら忘れる.</summary>
    private static bool IsTargeted()
    {
        // The null comparison uses Unity's destroyed-object check, so condors that no longer exist
        // drop out.
        if (s_watching.Count > 0) s_watching.RemoveWhere(c => c == null);
        return s_watching.Count > 0;
    }

    // ------------------------------------------------------------------ 画面表示

    private int _texWidth;
    /// <summary>
    /// These hold the parameters of the current texture, so it is redrawn only when one of them
    /// changes.
    /// </summary>
    private float _texLineWidth;
    private EyeStyle _texStyle;

    private void Update()
    {
        bool show = s_enabled.Value && (s_preview.Value || IsTargeted());
        // Uses unscaled time, so the fade keeps running when the game's time scale changes. At 60
        // fps a fade-in steps about 0.0167 / 0.12 ≈ 0.14 per frame, reaching full alpha in about 7
        // frames.
        _alpha = Mathf.MoveTowards(_alpha, show ? 1f : 0f, Time.unscaledDeltaTime / (show ? FadeInTime : FadeOutTime));
        if (_alpha <= 0f)
        {
            if (_canvas != null) _canvas.enabled = false;
            // This is the only place the component turns itself off. After this, only Refresh or a
            // setting change can start it again.
            enabled = false;
            return;
        }
        EnsureUI();
        _canvas.enabled = true;

        int size = Mathf.RoundToInt(s_size.Value);
        float lineWidth = s_lineWidth.Value;
        EyeStyle style = s_style.Value;
        // The texture is also rebuilt when it is missing, which covers the first frame after
        // EnsureUI.
        if (size != _texWidth || !Mathf.Approximately(lineWidth, _texLineWidth) || style != _texStyle || _image.texture == null)
        {
            // The old texture is destroyed before being replaced so that each size or style change
            // does not leave one behind.
            if (_image.texture != null) Destroy(_image.texture);
            _image.texture = EyeTexture.Create(size, lineWidth, style);
            _texWidth = size; _texLineWidth = lineWidth; _texStyle = style;
        }
        var rect = _image.rectTransform;
        // The rectangle is sized to the texture's pixels. The canvas scales from 1920x1080, so
        // Size and LineWidth are in reference pixels.
        rect.sizeDelta = new Vector2(_image.texture.width, _image.texture.height);
        // The image is centred horizontally, and its centre pivot sits at VerticalPosition of the
        // screen height, because anchoredPosition stays zero.
        var anchor = new Vector2(0.5f, s_verticalPosition.Value);
        rect.anchorMax = anchor;
        rect.anchorMin = anchor;

        // While showing, the scale eases from 1.15 at alpha 0 to 1 at alpha 1, so alpha 0.5 gives
        // 1.075. Fading out keeps the scale at 1.
        float pop = show ? Mathf.Lerp(1.15f, 1f, _alpha) : 1f;   // 現れるときだけ少し膨らませる
        rect.localScale = Vector3.one * pop;

        // An unparsable colour string falls back to black.
        if (!ColorUtility.TryParseHtmlString(s_color.Value?.Trim(), out var color)) color = Color.black;
        // Fade and opacity multiply: full fade with opacity 0.9 gives alpha 0.9.
        color.a = _alpha * s_opacity.Value;
        _image.color = color;
    }

    /// <summary>
    /// Built once and parented under the persistent host. Sorting order 5000 puts it above overlay
    /// canvases with a lower order.
    /// </summary>
    private void EnsureUI()
    {
        if (_canvas != null) return;
        var canvasGo = new GameObject("GazeOfCondorCanvas");
        canvasGo.transform.SetParent(transform, false);
        _canvas = canvasGo.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 5000;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        var imageGo = new GameObject("Eye", typeof(RectTransform));
        imageGo.transform.SetParent(canvasGo.transform, false);
        _image = imageGo.AddComponent<RawImage>();
        // The image does not take raycasts, so it never blocks clicks on UI beneath it.
        _image.raycastTarget = false;
        var rect = _image.rectTransform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
    }

    private Canvas _canvas;
    private RawImage _image;
    private float _alpha;
}
