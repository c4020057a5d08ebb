/*
 * Swaps the emote name passed to PlayEmote so that Play Dead chosen during another emote becomes a
 * Backflip, and tints the wheel page that holds Play Dead. A prefix on PlayEmote does the swap and
 * has the Notice singleton show a fading message. A postfix on InitWheel records whether the
 * current page holds Play Dead and gives each segment Image a SegmentTint. The tint components
 * read that shared flag every frame. Init must bind the config before either patch fires.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Emote tweaks:
    ///  - Play Dead → Backflip: choosing Play Dead while another emote is playing does a
    ///    Backflip instead (hold the keep-emote key to play dead).
    ///    A red notice appears in the top-left corner when the selection is replaced.
    ///  - The emote wheel page that contains Play Dead gets a red-tinted background
    ///    (applied to the segment Images only).
    /// </summary>
    internal static class EmoteTweaks
    {
        private const string Section = "EmoteTweaks";

        /// <summary>
        /// Compared exactly against the emote data entries and against the name PlayEmote receives.
        /// </summary>
        private const string PlayDead = "A_Scout_Emote_PlayDead";
        private const string BackFlip = "A_Scout_Emote_BackFlip";

        private static ConfigEntry<bool> s_enabled = null!;
        private static ConfigEntry<KeyCode> s_keepPlayDeadKey = null!;
        private static ConfigEntry<bool> s_tintWheel = null!;
        private static ConfigEntry<Color> s_tintColor = null!;
        private static ConfigEntry<float> s_tintStrength = null!;
        /// <summary>
        /// Shared by every SegmentTint; cleared on each InitWheel call and set if any slot on the
        /// new page holds Play Dead.
        /// </summary>
        private static bool s_playDeadPageShown;
        private static ConfigEntry<bool> s_noticeEnabled = null!;
        private static ConfigEntry<float> s_noticeDuration = null!;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "PlayDeadToBackflip", true,
                "Choosing Play Dead while another emote is playing does a Backflip instead.");
            s_keepPlayDeadKey = config.Bind(Section, "KeepPlayDeadKey", KeyCode.Z,
                "Hold this key while choosing Play Dead to play dead as usual, even during an emote.");
            // Binds the notice entries before the patches go in, so Notice.Show always finds them
            // bound.
            BindNotice(config);
            s_tintWheel = config.Bind(Section, "TintPlayDeadPage", true,
                "Tints the background of the emote wheel page that contains Play Dead (only while PlayDeadToBackflip is on).");
            s_tintColor = config.Bind(Section, "TintColor",
                new Color(0.75f, 0.08f, 0.08f, 1.0f), "Tint color (RGBA; alpha is not used).");
            s_tintStrength = config.Bind(Section, "TintStrength", 0.75f,
                new ConfigDescription("How far the original background color is moved toward TintColor (0 = original, 1 = TintColor itself).",
                    new AcceptableValueRange<float>(0f, 1f)));

            harmony.Patch(
                AccessTools.Method(typeof(CharacterAnimations), nameof(CharacterAnimations.PlayEmote)),
                prefix: new HarmonyMethod(typeof(EmoteTweaks), nameof(PlayEmotePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(EmoteWheel), nameof(EmoteWheel.InitWheel)),
                postfix: new HarmonyMethod(typeof(EmoteTweaks), nameof(InitWheelPostfix)));
        }

        private static void InitWheelPostfix(EmoteWheel __instance)
        {
            s_playDeadPageShown = false;
            // Each page's slots start at eight times the page number in data, so slice 3 on page 2
            // checks data[19]; slots past the end of data are ignored.
            int baseIndex = 8 * __instance.page;
            for (int i = 0; i < __instance.slices.Length; i++)
            {
                int emoteIdx = baseIndex + i;
                if (emoteIdx < __instance.data.Length && __instance.data[emoteIdx] != null
                    && __instance.data[emoteIdx].anim == PlayDead)
                {
                    s_playDeadPageShown = true;
                }

                var slice = __instance.slices[i];
                var segment = slice != null ? slice.transform.Find("Segment") : null;
                // A segment gets one SegmentTint, which then stays on it across later InitWheel
                // calls; slices without a "Segment" child or an Image are skipped.
                if (segment != null && segment.GetComponent<SegmentTint>() == null
                    && segment.TryGetComponent<Image>(out var img))
                {
                    segment.gameObject.AddComponent<SegmentTint>().Init(img);
                }
            }
        }

        private static bool TintActive => s_enabled.Value && s_tintWheel.Value && s_playDeadPageShown;

        // Tints the segment Image only (never the slice itself).
        private class SegmentTint : MonoBehaviour
        {
            /// <summary>
            /// _base holds the colour to restore and to tint from; _applied is the last colour
            /// written, so any other colour found on the Image came from elsewhere.
            /// </summary>
            private Image? _img;
            private Color _base;
            private Color _applied;
            private bool _tinted;

            public void Init(Image img)
            {
                _img = img;
                _base = img.color;
            }

            private void LateUpdate()
            {
                if (_img == null)
                {
                    return;
                }
                var current = _img.color;
                // Before the first tint the current colour is always the base; after that, any
                // colour other than _applied replaces the base.
                if (!_tinted || current != _applied)
                {
                    _base = current; // the game set a new color since we last tinted
                }
                // When the tint turns off, the base colour is written back once, and later frames
                // leave the Image alone.
                if (!TintActive)
                {
                    if (_tinted)
                    {
                        _img.color = _base;
                        _tinted = false;
                    }
                    return;
                }
                var t = s_tintColor.Value;
                float s = s_tintStrength.Value;
                // Each channel moves a fraction s toward the tint while the base alpha is kept:
                // base red 0.2, tint red 0.75 and strength 0.75 give 0.2 + 0.55 × 0.75 = 0.6125.
                _applied = new Color(
                    Mathf.Lerp(_base.r, t.r, s),
                    Mathf.Lerp(_base.g, t.g, s),
                    Mathf.Lerp(_base.b, t.b, s),
                    _base.a);
                _img.color = _applied;
                _tinted = true;
            }

            private void OnDisable()
            {
                // Restores the base colour when the segment is disabled, so a hidden segment does
                // not keep the tint.
                if (_img != null && _tinted)
                {
                    _img.color = _base;
                    _tinted = false;
                }
            }
        }

        // Replaces the Play Dead selection with a Backflip while an emote is playing.
        private static void PlayEmotePrefix(CharacterAnimations __instance, ref string emoteName)
        {
            // Only Play Dead requested while __instance.emoting is true is swapped; every other
            // call passes through unchanged.
            if (!s_enabled.Value || emoteName != PlayDead || !__instance.emoting)
            {
                return;
            }
            // GetKey checks that the key is held during the choice, not just pressed this frame;
            // None turns the override off.
            if (s_keepPlayDeadKey.Value != KeyCode.None && BepInEx.UnityInput.Current.GetKey(s_keepPlayDeadKey.Value))
            {
                return;
            }
            // The parameter is passed by ref, so the original PlayEmote receives the Backflip
            // name.
            emoteName = BackFlip;
            Notice.Show();
        }

        // Red "Play Dead was canceled" notice in the top-left corner (uses the game's
        // interactNameText font when available). Shown briefly on every replacement.
        private class Notice : MonoBehaviour
        {
            private const float FadeTime = 0.5f;
            /// <summary>
            /// Created on the first Show, kept across scene loads, and reused by every later Show.
            /// </summary>
            private static Notice? s_instance;

            private TMPro.TextMeshProUGUI? _text;
            private float _until;

            public static void Show()
            {
                if (!s_noticeEnabled.Value)
                {
                    return;
                }
                if (s_instance == null)
                {
                    var go = new GameObject("SomeTweaks.EmoteNotice");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<Notice>();
                    s_instance.Build();
                }
                s_instance.UseGameFont();
                s_instance._text!.text = Loc.Get(Loc.Key.PlayDeadCanceled);
                // Each Show restarts the timer at full opacity, so swaps in quick succession
                // extend the notice instead of stacking copies.
                s_instance._until = Time.unscaledTime + s_noticeDuration.Value;
                s_instance._text.alpha = 1f;
                s_instance._text.enabled = true;
            }

            // Re-applied on every show: the game's font may not exist yet when the
            // notice is first created.
            private void UseGameFont()
            {
                var gameFont = GUIManager.instance != null ? GUIManager.instance.interactNameText : null;
                if (gameFont != null && _text != null && _text.font != gameFont.font)
                {
                    _text.font = gameFont.font;
                    _text.fontSharedMaterial = gameFont.fontSharedMaterial;
                }
            }

            private void Build()
            {
                var canvasGo = new GameObject("Canvas");
                canvasGo.transform.SetParent(transform, false);
                var canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The overlay canvas uses a high sorting order so the notice draws above overlay
                // canvases with lower orders; scaling follows a 1920×1080 reference, weighting
                // width and height equally.
                canvas.sortingOrder = 5000;
                var scaler = canvasGo.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;

                var textGo = new GameObject("Text", typeof(RectTransform));
                textGo.transform.SetParent(canvasGo.transform, false);
                var rect = (RectTransform)textGo.transform;
                // Anchor and pivot share the top-left corner, so the text's top-left sits 40 units
                // right of and 40 below that corner.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(40f, -40f);
                rect.sizeDelta = new Vector2(800f, 60f);

                _text = textGo.AddComponent<TMPro.TextMeshProUGUI>();
                UseGameFont();
                _text.fontSize = 36f;
                _text.alignment = TMPro.TextAlignmentOptions.TopLeft;
                _text.color = new Color(1f, 0.2f, 0.2f, 1f);
                _text.raycastTarget = false;
                // The text starts hidden; Show enables it, and Update hides it again once the time
                // runs out.
                _text.enabled = false;
            }

            private void Update()
            {
                if (_text == null || !_text.enabled)
                {
                    return;
                }
                float remaining = _until - Time.unscaledTime;
                if (remaining <= 0f)
                {
                    _text.enabled = false;
                    return;
                }
                // Alpha stays at 1 until the last FadeTime seconds, then falls linearly: with 0.25
                // s left it is 0.5.
                _text.alpha = Mathf.Clamp01(remaining / FadeTime);
            }
        }

        private static void BindNotice(ConfigFile config)
        {
            s_noticeEnabled = config.Bind(Section, "ShowCancelNotice", true,
                "Shows a red notice in the top-left corner when Play Dead is replaced with a Backflip.");
            s_noticeDuration = config.Bind(Section, "CancelNoticeDuration", 2f,
                new ConfigDescription("How long the notice is shown (seconds; it fades out during the last 0.5 s).",
                    new AcceptableValueRange<float>(0.5f, 10f)));
        }
    }
}
