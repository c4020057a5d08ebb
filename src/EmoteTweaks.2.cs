/*
 * When the player picks Play Dead while already emoting, a Harmony prefix on
 * CharacterAnimations.PlayEmote swaps the emote name for the Backflip one and shows a fading
 * on-screen notice, unless the configured key is held. A postfix on EmoteWheel.InitWheel records
 * in a shared static flag whether the current wheel page holds Play Dead. The same postfix
 * attaches one SegmentTint to each slice segment. Every LateUpdate, each SegmentTint reads that
 * flag and blends its segment colour toward the configured tint, restoring the remembered colour
 * when tinting stops. Init must run first, because both patches read the config entries it binds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace SomeTweaks.Features
{
    internal static class EmoteTweaks
    {
        private const string Section = "EmoteTweaks";
        private const string PlayDead = "A_Scout_Emote_PlayDead";
        private const string BackFlip = "A_Scout_Emote_BackFlip";

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<KeyCode> s_keepPlayDeadKey;
        private static ConfigEntry<bool> s_tintWheel;
        private static ConfigEntry<Color> s_tintColor;
        private static ConfigEntry<float> s_tintStrength;
        /// <summary>
        /// Written only by InitWheelPostfix and read by every SegmentTint through TintActive, so it
        /// always describes the most recently built wheel page.
        /// </summary>
        private static bool s_playDeadPageShown;
        private static ConfigEntry<bool> s_noticeEnabled;
        private static ConfigEntry<float> s_noticeDuration;

        /// <summary>
        /// BindNotice runs before the patches are installed, so the notice entries exist before any
        /// PlayEmote call can reach Notice.Show.
        /// </summary>
        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "PlayDeadToBackflip", true,
                "Choosing Play Dead while another emote is playing does a Backflip instead.");
            s_keepPlayDeadKey = config.Bind(Section, "KeepPlayDeadKey", KeyCode.Z,
                "Hold this key while choosing Play Dead to play dead as usual, even during an emote.");
            BindNotice(config);
            s_tintWheel = config.Bind(Section, "TintPlayDeadPage", true,
                "Tints the background of the emote wheel page that contains Play Dead "
                + "(only while PlayDeadToBackflip is on).");
            s_tintColor = config.Bind(Section, "TintColor", new Color(0.75f, 0.08f, 0.08f, 1.0f),
                "Tint color (RGBA; alpha is not used).");
            s_tintStrength = config.Bind(Section, "TintStrength", 0.75f,
                new ConfigDescription(
                    "How far the original background color is moved toward TintColor "
                    + "(0 = original, 1 = TintColor itself).",
                    new AcceptableValueRange<float>(0f, 1f)));

            harmony.Patch(AccessTools.Method(typeof(CharacterAnimations), nameof(CharacterAnimations.PlayEmote)),
                prefix: new HarmonyMethod(typeof(EmoteTweaks), nameof(PlayEmotePrefix)));
            harmony.Patch(AccessTools.Method(typeof(EmoteWheel), nameof(EmoteWheel.InitWheel)),
                postfix: new HarmonyMethod(typeof(EmoteTweaks), nameof(InitWheelPostfix)));
        }

        private static void InitWheelPostfix(EmoteWheel __instance)
        {
            // Reset before scanning, so switching to a page without Play Dead clears the tint left
            // over from the previous page.
            s_playDeadPageShown = false;
            // Pages are read as eight emotes wide: on page 2, slice 3 maps to emote index 16 + 3 =
            // 19.
            int start = 8 * __instance.page;
            for (int i = 0; i < __instance.slices.Length; i++)
            {
                int emoteIdx = start + i;
                // The bounds and null checks cover a last page that has fewer emotes than slices.
                if (emoteIdx < __instance.data.Length && __instance.data[emoteIdx] != null
                    && __instance.data[emoteIdx].anim == PlayDead)
                {
                    s_playDeadPageShown = true;
                }

                EmoteWheelSlice slice = __instance.slices[i];
                Transform segment = slice != null ? slice.transform.Find("Segment") : null;
                // Checking for an existing SegmentTint keeps one per segment across repeated
                // InitWheel calls. Segments without an Image get no tint.
                if (segment != null && segment.GetComponent<SegmentTint>() == null
                    && segment.TryGetComponent(out Image img))
                {
                    segment.gameObject.AddComponent<SegmentTint>().Init(img);
                }
            }
        }

        /// <summary>
        /// All three must hold, so turning PlayDeadToBackflip off also stops the tint even while
        /// TintPlayDeadPage is on.
        /// </summary>
        private static bool TintActive => s_enabled.Value && s_tintWheel.Value && s_playDeadPageShown;

        /// <summary>
        /// The prefix returns void, so the original PlayEmote always runs; only its emoteName
        /// argument may be changed.
        /// </summary>
        private static void PlayEmotePrefix(CharacterAnimations __instance, ref string emoteName)
        {
            // Play Dead chosen while not emoting passes through unchanged.
            if (!s_enabled.Value || emoteName != PlayDead || !__instance.emoting)
                return;
            // Setting the key to KeyCode.None turns the override off entirely.
            if (s_keepPlayDeadKey.Value != KeyCode.None && BepInEx.UnityInput.Current.GetKey(s_keepPlayDeadKey.Value))
                return;
            emoteName = BackFlip;
            Notice.Show();
        }

        // Per-slice tint helper, polled in LateUpdate.
        private class SegmentTint : MonoBehaviour
        {
            private Image _img;
            /// <summary>
            /// The untinted colour that is written back when tinting stops or the component is
            /// disabled.
            /// </summary>
            private Color _base;
            /// <summary>
            /// The last colour this component wrote, compared each frame to detect whether the game
            /// has since recoloured the image.
            /// </summary>
            private Color _applied;
            private bool _tinted;

            public void Init(Image img)
            {
                _img = img;
                _base = img.color;
            }

            private void LateUpdate()
            {
                if (_img == null) return;
                Color now = _img.color;
                // Refresh the base color when our tint is no longer what's displayed
                // (game recolored the slice, e.g. the hovered chip highlight).
                if (!_tinted || now != _applied)
                    _base = now;

                if (!TintActive)
                {
                    if (_tinted)
                    {
                        _img.color = _base;
                        _tinted = false;
                    }
                    return;
                }
                // Example: with base white (1,1,1), tint (0.75,0.08,0.08) and strength 0.75, r = 1
                // + (0.75 − 1) × 0.75 = 0.8125 and g = b = 1 + (0.08 − 1) × 0.75 = 0.31. Alpha is
                // kept from the base colour.
                Color t = s_tintColor.Value;
                float s = s_tintStrength.Value;
                _applied = new Color(Mathf.Lerp(_base.r, t.r, s), Mathf.Lerp(_base.g, t.g, s),
                    Mathf.Lerp(_base.b, t.b, s), _base.a);
                _img.color = _applied;
                _tinted = true;
            }

            /// <summary>
            /// Restores the base colour so a disabled segment is not left showing the tint.
            /// </summary>
            private void OnDisable()
            {
                if (_img != null && _tinted)
                {
                    _img.color = _base;
                    _tinted = false;
                }
            }
        }

        // Simple top-left red notice shown for a few seconds when a Play Dead emote is
        // cancelled. One instance is lazily created and reused across cancels.
        private class Notice : MonoBehaviour
        {
            private const float FadeTime = 0.5f;

            /// <summary>
            /// Created on the first Show and kept across scene loads by DontDestroyOnLoad. Unity's
            /// null check makes Show rebuild it if it was destroyed.
            /// </summary>
            private static Notice s_instance;
            private TextMeshProUGUI _text;
            private float _until;

            public static void Show()
            {
                if (!s_noticeEnabled.Value) return;
                if (s_instance == null)
                {
                    GameObject go = new GameObject("SomeTweaks.EmoteNotice");
                    Object.DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<Notice>();
                    s_instance.Build();
                }
                s_instance.UseGameFont();
                s_instance._text.text = Loc.Get(Loc.Key.PlayDeadCanceled);
                // Unscaled time keeps the countdown running while the game's time scale is zero. A
                // repeated Show restarts the timer and resets the alpha to full.
                s_instance._until = Time.unscaledTime + s_noticeDuration.Value;
                s_instance._text.alpha = 1f;
                s_instance._text.enabled = true;
            }

            // Adopt the game's own UI font every Show (the asset may load after us),
            // together with GUIManager's font material.
            private void UseGameFont()
            {
                TextMeshProUGUI gameFont = GUIManager.instance != null ? GUIManager.instance.interactNameText : null;
                // Comparing fonts avoids reassigning them on every Show. The material is copied
                // together with the font so that it matches the font's atlas.
                if (gameFont != null && _text != null && _text.font != gameFont.font)
                {
                    _text.font = gameFont.font;
                    _text.fontSharedMaterial = gameFont.fontSharedMaterial;
                }
            }

            private void Build()
            {
                // ScreenSpaceOverlay canvas: needs no camera reference.
                GameObject cgo = new GameObject("Canvas");
                cgo.transform.SetParent(transform, false);
                Canvas canvas = cgo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay above other overlay canvases that use
                // lower orders.
                canvas.sortingOrder = 5000;
                CanvasScaler scaler = cgo.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // A value of 0.5 weights width and height equally when scaling from the 1920×1080
                // reference.
                scaler.matchWidthOrHeight = 0.5f;

                GameObject go = new GameObject("Text", typeof(RectTransform));
                go.transform.SetParent(cgo.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                // Pivot and anchors sit at the top-left corner, so the offset places the text 40
                // reference pixels right of and 40 below that corner.
                rt.pivot = new Vector2(0f, 1f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(40f, -40f);
                rt.sizeDelta = new Vector2(800f, 60f);
                _text = go.AddComponent<TextMeshProUGUI>();
                UseGameFont();
                _text.fontSize = 36;
                _text.alignment = TextAlignmentOptions.TopLeft;
                _text.color = new Color(1f, 0.2f, 0.2f, 1f);
                _text.raycastTarget = false;
                // Hidden until Show enables it; Update does nothing while the text is disabled.
                _text.enabled = false;
            }

            private void Update()
            {
                if (_text == null || !_text.enabled) return;
                // Example: with a 2 s duration, 0.25 s before the end alpha = 0.25 / 0.5 = 0.5.
                // Until the last 0.5 s, the clamp holds alpha at 1.
                float left = _until - Time.unscaledTime;
                if (left <= 0f) { _text.enabled = false; return; }
                _text.alpha = Mathf.Clamp01(left / FadeTime);
            }
        }

        private static void BindNotice(ConfigFile config)
        {
            s_noticeEnabled = config.Bind(Section, "ShowCancelNotice", true,
                "Shows a red notice in the top-left corner when Play Dead is replaced with a Backflip.");
            // The minimum of 0.5 s keeps the duration at least as long as the fade, so the notice
            // starts fully opaque.
            s_noticeDuration = config.Bind(Section, "CancelNoticeDuration", 2f,
                new ConfigDescription("How long the notice is shown (seconds; it fades out during the last 0.5 s).",
                    new AcceptableValueRange<float>(0.5f, 10f)));
        }
    }
}
