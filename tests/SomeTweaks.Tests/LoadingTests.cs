/*
 * The fade tests register a scene builder in EngineLoop.SceneContents so the target scene creates
 * a grounded local character. They then call PhotonNetwork.LoadLevel and step frames while reading
 * the fader's CanvasGroup alpha and the mixer's LoadingFade value. The stuck-load test starts a
 * long load, destroys its loading screen, and checks what a later load does with the feature off
 * and on. Finally blocks remove the registered scenes and reset static flags such as
 * IsMasterClient, _loading and the message queue.
 */
using System;
using System.Collections;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;

namespace SomeTweaks.Tests
{
    /// <summary>SceneSwitchFade and StuckLoadFix.</summary>
    [Collection("Plugin")]
    public class LoadingTests
    {
        private readonly PluginFixture _plugin;
        public LoadingTests(PluginFixture plugin) { _plugin = plugin; }

        private static Character LocalCharacter()
        {
            var go = new GameObject("Local");
            // Giving the view the local player's actor number makes this the local character.
            go.AddComponent<PhotonView>().OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            return go.AddComponent<Character>();
        }

        /// <summary>
        /// Single throws unless exactly one fader object exists.
        /// </summary>
        private static CanvasGroup Fader()
            => UnityEngine.Object.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.None).Single(g => g.name == "SomeTweaks_SceneSwitchFade");

        [Fact]
        public void ClientSceneSwitchFadesToBlackHoldsTheSceneAndFadesBackOnceTheCharacterStands()
        {
            EngineLoop.LoadScene("Test");
            var mixer = new AudioMixer();
            var basic = new GameObject("Basic").AddComponent<LoadingScreen>();
            // The loading screen prefab must survive the scene switch.
            UnityEngine.Object.DontDestroyOnLoad(basic.gameObject);
            basic.Mixer = mixer;
            RetrievableResourceSingleton<LoadingScreenHandler>.Instance.loadingScreenPrefabs = new[] { basic };
            Character local = null;
            // Runs when FadeTarget loads; the captured character lets the test check what the fade
            // did to it.
            EngineLoop.SceneContents["FadeTarget"] = () =>
            {
                local = LocalCharacter();
                // Ragdoll control starts at 0.2, so reading 1 later shows the fade raised it.
                local.data.currentRagdollControll = 0.2f;
                local.data.isGrounded = true;
            };
            int oldScene = SceneManager.GetActiveScene().handle;
            try
            {
                PhotonNetwork.LoadLevel("FadeTarget");
                EngineLoop.Step(3);
                var group = Fader();
                // Three frames in, the screen is partway to black and the old scene is still
                // active.
                Assert.InRange(group.alpha, 0.01f, 0.99f);
                Assert.Equal(oldScene, SceneManager.GetActiveScene().handle);
                // Steps up to 30 more frames until the screen is fully black, then 2 more so the
                // switch can happen.
                for (int i = 0; i < 30 && group.alpha < 1f; i++) EngineLoop.Step();
                EngineLoop.Step(2);
                Assert.Equal(1f, group.alpha);
                // While the screen is black, the LoadingFade mixer value is -80 dB.
                Assert.True(mixer.GetFloat("LoadingFade", out float db) && db == -80f);
                Assert.Equal("FadeTarget", SceneManager.GetActiveScene().name);
                Assert.Equal(1f, local.data.currentRagdollControll);
                // Within 0.6 s the screen is clear again and the audio is back at 0 dB.
                EngineLoop.RunFor(0.6f);
                Assert.Equal(0f, group.alpha);
                Assert.True(mixer.GetFloat("LoadingFade", out db) && db == 0f);
            }
            finally
            {
                EngineLoop.SceneContents.Remove("FadeTarget");
                UnityEngine.Object.Destroy(basic.gameObject);
            }
        }

        [Fact]
        public void NoFadeForTheHostOrWhileALoadingScreenShows()
        {
            EngineLoop.LoadScene("Test");
            foreach (var name in new[] { "Warmup", "HostSwitch", "LoadingSwitch" })
                EngineLoop.SceneContents[name] = () => LocalCharacter().data.isGrounded = true;
            try
            {
                // The warm-up load runs for 2 s first, so the fader object exists for Fader to
                // find.
                PhotonNetwork.LoadLevel("Warmup");
                EngineLoop.RunFor(2f);
                var group = Fader();

                // For the host the scene switches within three frames with no fade.
                OfflineRoom.IsMasterClient = true;
                PhotonNetwork.LoadLevel("HostSwitch");
                EngineLoop.Step(3);
                Assert.Equal("HostSwitch", SceneManager.GetActiveScene().name);
                Assert.Equal(0f, group.alpha);

                OfflineRoom.IsMasterClient = false;
                // While the game's own loading screen is up, the switch also happens without a
                // fade.
                LoadingScreenHandler._loading = true;
                PhotonNetwork.LoadLevel("LoadingSwitch");
                EngineLoop.Step(3);
                Assert.Equal("LoadingSwitch", SceneManager.GetActiveScene().name);
                Assert.Equal(0f, group.alpha);
            }
            finally
            {
                OfflineRoom.IsMasterClient = false;
                LoadingScreenHandler._loading = false;
                foreach (var name in new[] { "Warmup", "HostSwitch", "LoadingSwitch" }) EngineLoop.SceneContents.Remove(name);
            }
        }

        [Fact]
        public void ALoadAfterTheLoadingScreenWasDestroyedResetsTheStuckStateAndRuns()
        {
            EngineLoop.LoadScene("Test");
            var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
            var enabled = _plugin.Entry<bool>("StuckLoadFix", "Enabled");
            bool ran = false, staleRan = false;
            // This load lasts 20 frames and sets staleRan when it completes; it pauses the Photon
            // message queue.
            handler.Load(LoadingScreen.LoadingScreenType.Basic, () => staleRan = true, Frames(20));
            EngineLoop.Step(2);
            Assert.False(PhotonNetwork.IsMessageQueueRunning);
            try
            {
                // A second load while the first one's screen is still up is left to the game.
                handler.Load(LoadingScreen.LoadingScreenType.Basic, () => ran = true);
                Assert.DoesNotContain(_plugin.Log, l => l.StartsWith("[StuckLoadFix]"));

                // After its screen is destroyed, a load with the feature off stays blocked:
                // _loading is still true and the callback has not run.
                UnityEngine.Object.Destroy(handler._lastActiveLoadingScreen.gameObject);
                EngineLoop.Step(1);
                enabled.Value = false;
                handler.Load(LoadingScreen.LoadingScreenType.Basic, () => ran = true);
                Assert.True(LoadingScreenHandler._loading);
                Assert.False(ran);

                enabled.Value = true;
                // With the feature on, the reset is logged and the queue keeps running. The new
                // load finishes within 5 frames, and the stale load's callback never runs, even 20
                // frames later.
                handler.LoadWithoutDisablingQueue(LoadingScreen.LoadingScreenType.Basic, () => ran = true, Frames(3));
                Assert.Contains("[StuckLoadFix] The previous loading screen was destroyed before it finished. Reset the loading state so this load can run.", _plugin.Log);
                Assert.True(PhotonNetwork.IsMessageQueueRunning);
                EngineLoop.Step(5);
                Assert.True(ran);
                Assert.False(LoadingScreenHandler._loading);
                EngineLoop.Step(20);
                Assert.False(staleRan);
            }
            finally
            {
                enabled.Value = true;
                handler.StopAllCoroutines();
                LoadingScreenHandler._loading = false;
                PhotonNetwork.IsMessageQueueRunning = true;
            }
        }

        /// <summary>
        /// A coroutine that lasts n frames by yielding null n times.
        /// </summary>
        private static IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++) yield return null;
        }
    }
}
