/*
 * Hooks both PhotonNetwork.LoadLevel overloads so that, on a non-host client in a room with no
 * loading screen showing, one persistent Fader takes over the switch. The postfix reads Photon's
 * private async load operation and the current scene handle, then passes both to Fader.Begin.
 * Fader's coroutine holds scene activation until the screen is black, then releases it. It waits
 * up to 60 seconds for a new scene handle and a local character, optionally raises ragdoll
 * control, and waits up to 4 more seconds for control and ground contact before fading back. Every
 * alpha change also drives the loading screen's "LoadingFade" mixer parameter, so picture and
 * sound move together.
 */
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Hides the scene switch after a host-initiated return (e.g. airport) with a black overlay.
    ///
    /// PhotonNetwork.LoadLevel is postfixed on clients. When no loading screen is already
    /// running, the scene activation is paused, a full-screen black panel fades in, activation
    /// resumes, and the panel fades out once the new scene is active with a local character.
    ///
    /// When SkipSpawnStagger is on, the character is balanced right after spawn, and the fade
    /// ends once the character has full control and is grounded.
    /// </summary>
    internal static class SceneSwitchFade
    {
        private const string Section = "SceneSwitchFade";

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<float> s_fadeInTime;
        private static ConfigEntry<float> s_fadeOutTime;
        private static ConfigEntry<bool> s_skipSpawnStagger;
        private static ConfigEntry<bool> s_muteAudio;
        private static ConfigEntry<bool> s_debugLog;

        /// <summary>
        /// Realtime cap on waiting for the new scene and character; when it runs out, the routine
        /// goes on and fades out anyway, so the screen never stays black for good.
        /// </summary>
        private const float Timeout = 60f;
        /// <summary>
        /// Cap on the settle wait after spawn; about 1.5 seconds of stumbling fits well inside it.
        /// </summary>
        private const float MaxSettleTime = 4f;

        /// <summary>
        /// Bound once in Init; each call reads the field's current value, which may be null, and
        /// Routine then simply skips holding activation.
        /// </summary>
        private static AccessTools.FieldRef<AsyncOperation> s_asyncOp;

        /// <summary>
        /// Created on first use and kept across scene loads, so one overlay and one Running flag
        /// serve every later switch.
        /// </summary>
        private static Fader s_fader;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true,
                "When the host moves everyone to another scene without a loading screen on your " +
                "side (e.g. returning to the airport), fades the screen to black so you do not " +
                "see the scene's overview camera before your character spawns.");
            s_fadeInTime = config.Bind(Section, "FadeInTime", 0.3f, new ConfigDescription(
                "Seconds to fade to black. The new scene is shown only after this.",
                new AcceptableValueRange<float>(0f, 2f)));
            s_fadeOutTime = config.Bind(Section, "FadeOutTime", 0.5f, new ConfigDescription(
                "Seconds to fade back in after your character has spawned.",
                new AcceptableValueRange<float>(0f, 3f)));
            s_skipSpawnStagger = config.Bind(Section, "SkipSpawnStagger", true,
                "Your character starts fully balanced instead of stumbling for about 1.5 seconds " +
                "after spawning, so the fade can end sooner. If disabled, the screen stays black " +
                "until the stumbling is over.");
            s_muteAudio = config.Bind(Section, "MuteAudio", true,
                "Fades the game sound out and back in together with the screen, like the loading " +
                "screen does.");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs when the fade starts and ends.");

            s_asyncOp = AccessTools.StaticFieldRefAccess<AsyncOperation>(
                AccessTools.Field(typeof(PhotonNetwork), "_AsyncLevelLoadingOperation"));

            harmony.Patch(
                AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(string) }),
                postfix: new HarmonyMethod(typeof(SceneSwitchFade), nameof(LoadLevelPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(int) }),
                postfix: new HarmonyMethod(typeof(SceneSwitchFade), nameof(LoadLevelPostfix)));
        }

        private static void LoadLevelPostfix()
        {
            // The host starts the switch itself, so only clients inside a room are handled.
            if (!s_enabled.Value || PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                return;
            }

            // Loading screen transitions already show their own loading screen.
            if (LoadingScreenHandler.loading)
            {
                return;
            }

            // A fade that is already running is not started again.
            if (s_fader != null && s_fader.Running)
            {
                return;
            }

            // Read right after LoadLevel has returned, so the operation it refers to is still
            // waiting to activate.
            AsyncOperation op = s_asyncOp();
            if (s_fader == null)
            {
                GameObject go = new GameObject("SomeTweaks_SceneSwitchFade");
                Object.DontDestroyOnLoad(go);
                s_fader = go.AddComponent<Fader>();
            }
            // The handle is taken before activation; comparing handles instead of names lets a
            // reload of the same scene still count as a switch.
            s_fader.Begin(op, SceneManager.GetActiveScene().handle);
        }

        private static void Log(string msg)
        {
            if (s_debugLog.Value)
            {
                Plugin.Log.LogInfo("[SceneSwitchFade] " + msg);
            }
        }

        /// <summary>
        /// Overlay on top of everything: the panel fades in while the new scene is held back,
        /// resumes activation, waits for the new level to be active with a local character, lets
        /// the spawn stagger finish (or balances the character), waits until the character is
        /// grounded, then fades out.
        /// </summary>
        private class Fader : MonoBehaviour
        {
            private CanvasGroup _group;
            private AudioMixer _mixer;

            /// <summary>
            /// True from the start of Routine until the fade-out ends or the component is disabled;
            /// LoadLevelPostfix uses it to ignore repeated loads.
            /// </summary>
            public bool Running { get; private set; }

            private void Awake()
            {
                Canvas canvas = gameObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order on a screen-space overlay canvas draws the panel above
                // overlay canvases with lower orders.
                canvas.sortingOrder = 32000;

                _group = gameObject.AddComponent<CanvasGroup>();
                _group.alpha = 0f;
                // The panel never takes clicks or focus, even at full alpha.
                _group.blocksRaycasts = false;
                _group.interactable = false;

                GameObject blackObj = new GameObject("Black");
                blackObj.transform.SetParent(transform, false);
                Image image = blackObj.AddComponent<Image>();
                image.color = Color.black;
                image.raycastTarget = false;
                RectTransform rt = image.rectTransform;
                // Anchors at the corners with zero offsets stretch the black image over the whole
                // canvas.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            public void Begin(AsyncOperation op, int oldSceneHandle)
            {
                // Keeps a single Routine alive, so two routines never fight over alpha or
                // activation.
                StopAllCoroutines();
                StartCoroutine(Routine(op, oldSceneHandle));
            }

            private IEnumerator Routine(AsyncOperation op, int oldSceneHandle)
            {
                Running = true;
                Log("fade start");
                if (op != null)
                {
                    // With activation off, Unity finishes loading in the background but does not
                    // switch scenes, so the old scene stays until the screen is black.
                    op.allowSceneActivation = false;
                }

                // Starts from the current alpha rather than 0, so the fade stays smooth if the
                // panel is already partly visible.
                yield return Fade(_group.alpha, 1f, s_fadeInTime.Value);

                if (op != null)
                {
                    op.allowSceneActivation = true;
                }

                // Wait until the new scene is active and the local character exists.
                float start = Time.realtimeSinceStartup;
                // Real time is used, so a changed time scale during the load cannot stretch or
                // freeze the wait.
                while (Time.realtimeSinceStartup - start < Timeout)
                {
                    if (SceneManager.GetActiveScene().handle != oldSceneHandle && Character.localCharacter != null)
                    {
                        break;
                    }
                    yield return null;
                }

                // Still null when the 60-second wait ran out with no character, and then the
                // stagger skip is left out.
                Character ch = Character.localCharacter;
                if (s_skipSpawnStagger.Value && ch != null && ch.data != null && !ch.data.dead)
                {
                    // Raised here by hand so the fade does not end in the middle of the stumbling.
                    float target = ch.data.GetTargetRagdollControll();
                    // Control is only ever raised, never lowered below what the character already
                    // has.
                    if (target > ch.data.currentRagdollControll)
                    {
                        ch.data.currentRagdollControll = target;
                        Log($"ragdoll control set to {target:0.00}");
                    }
                }

                // Do not show the scene until the player has full control and is on solid ground.
                float settleStart = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - settleStart < MaxSettleTime)
                {
                    Character current = Character.localCharacter;
                    // A missing or dead character will never settle, so the wait ends at once and
                    // does not hold the black screen for the full 4 seconds.
                    if (current == null || current.data == null || current.data.dead)
                    {
                        break;
                    }
                    if (current.data.currentRagdollControll >= 0.99f && current.data.isGrounded)
                    {
                        break;
                    }
                    yield return null;
                }
                // Two more frames pass behind the black panel before the fade-out begins.
                yield return null;
                yield return null;

                // Elapsed time counts from the end of fade-in and covers both waits.
                Log($"fade end after {Time.realtimeSinceStartup - start:0.00}s (scene {SceneManager.GetActiveScene().name})");
                yield return Fade(1f, 0f, s_fadeOutTime.Value);
                Running = false;
            }

            private IEnumerator Fade(float from, float to, float duration)
            {
                // Zero or negative duration jumps straight to the target, and sound is set to
                // match.
                if (duration <= 0f)
                {
                    SetAlpha(to);
                    yield break;
                }
                float t = 0f;
                while (t < duration)
                {
                    // Unscaled time, so the fade keeps going at any time scale. With 0.3 s and 0.1
                    // s frames the alpha goes 0.33, 0.67, 1; the last step may overshoot, and Lerp
                    // clamps it.
                    t += Time.unscaledDeltaTime;
                    SetAlpha(Mathf.Lerp(from, to, t / duration));
                    yield return null;
                }
                // Sets the exact end value in case the final step stopped short through rounding.
                SetAlpha(to);
            }

            private void SetAlpha(float alpha)
            {
                _group.alpha = alpha;
                // With muting off, the mixer is only touched at alpha 0, which puts it back to 0
                // dB after a fade.
                if (!s_muteAudio.Value && alpha > 0f)
                {
                    return;
                }
                AudioMixer mixer = GetMixer();
                if (mixer == null)
                {
                    return;
                }
                // "LoadingFade" is the loading screen's mixer parameter: 0 dB when visible,
                // -80 dB when hidden.
                float gain = 1f - alpha;
                // Alpha 0.5 gives gain 0.5 and about -6 dB; alpha 1 gives gain 0, which is pinned
                // to -80 dB instead of taking the log of zero.
                float db = gain <= 0.0001f ? -80f : Mathf.Max(-80f, 20f * Mathf.Log10(gain));
                mixer.SetFloat("LoadingFade", db);
            }

            /// <summary>
            /// Looked up lazily and cached; while the handler or prefab is missing it returns null,
            /// SetAlpha leaves the sound alone, and the lookup is tried again next time.
            /// </summary>
            private AudioMixer GetMixer()
            {
                if (_mixer == null)
                {
                    LoadingScreenHandler handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                    LoadingScreen prefab = handler != null
                        ? handler.GetLoadingScreenPrefab(LoadingScreen.LoadingScreenType.Basic)
                        : null;
                    _mixer = prefab != null ? prefab.Mixer : null;
                }
                return _mixer;
            }

            /// <summary>
            /// If the overlay is disabled mid-fade, the screen and sound are put back to normal and
            /// Running is cleared, so the next LoadLevel can start a new fade.
            /// </summary>
            private void OnDisable()
            {
                if (_group != null)
                {
                    SetAlpha(0f);
                }
                Running = false;
            }
        }
    }
}
