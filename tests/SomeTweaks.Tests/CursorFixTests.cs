/*
 * Tests a cursor fix that lowers the Windows cursor display counter when the game has hidden and
 * locked the Unity cursor but the OS counter still shows it. Each test body runs inside Run. Run
 * loads the Test scene, turns the feature on, hides and locks the Unity cursor and sets the OS
 * counter to 0. Its finally block then puts every config entry, the F8 key, focus, the cursor and
 * the counter back, so a failed assertion cannot leak state into other tests in the shared
 * "Plugin" collection. Both tests expect the counter to drop from 0 to -1 and a log line naming
 * what triggered the fix.
 */
using System.Runtime.InteropServices;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SomeTweaks.Tests
{
    [Collection("Plugin")]
    public class CursorFixTests
    {
        private readonly PluginFixture _plugin;
        public CursorFixTests(PluginFixture plugin) { _plugin = plugin; }

        [DllImport("user32.dll")]
        private static extern int ShowCursor(bool bShow);

        /// <summary>The OS display counter: the cursor shows while it is 0 or more.</summary>
        private static int Count
        {
            // ShowCursor returns the counter after its own change, so one increment and one
            // decrement leave it where it was. With the counter at 0, the first call returns 1 and
            // the getter reports 1 - 1 = 0.
            get { int c = ShowCursor(true); ShowCursor(false); return c - 1; }
            // Each ShowCursor call moves the counter by exactly one, so the setter steps up or
            // down until the returned value matches. Going from 0 to -1 takes a single
            // ShowCursor(false).
            set { int c = Count; while (c < value) c = ShowCursor(true); while (c > value) c = ShowCursor(false); }
        }

        /// <summary>
        /// Cast so the tests can press and release keys on the current input source.
        /// </summary>
        private static UnityInput.KeyState Keys => (UnityInput.KeyState)UnityInput.Current;

        private void Run(System.Action body)
        {
            var enabled = _plugin.Entry<bool>("CursorFix", "Enabled");
            EngineLoop.LoadScene("Test");
            enabled.Value = true;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Count = 0;
            // The finally block runs even when an assertion in the body throws, so the next test
            // starts from the same cursor and config state.
            try { body(); }
            finally
            {
                enabled.Value = false;
                _plugin.Entry<bool>("CursorFix", "AutoFix").Value = false;
                _plugin.Entry<float>("CursorFix", "CheckInterval").Value = 30f;
                Keys.Release(KeyCode.F8);
                EngineLoop.SetFocus(true);
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                Count = 0;
            }
        }

        /// <summary>
        /// The key is held for exactly one frame so that a single Step sees the press.
        /// </summary>
        private void PressF8()
        {
            Keys.Press(KeyCode.F8);
            EngineLoop.Step();
            Keys.Release(KeyCode.F8);
        }

        [Fact]
        public void ResetKeyHidesACursorStuckVisibleDuringPlay()
        {
            Run(() =>
            {
                // The Unity cursor is hidden and locked, the game is focused and the counter is 0,
                // so one press should bring the counter to -1.
                PressF8();
                Assert.Equal(-1, Count);
                Assert.Contains("[CursorFix] fixed cursor display count → -1 (key)", _plugin.Log);

                // Nothing while the game shows the cursor, without focus, or with the feature off.
                Count = 0;
                Cursor.visible = true;
                PressF8();
                Cursor.visible = false;
                EngineLoop.SetFocus(false);
                PressF8();
                EngineLoop.SetFocus(true);
                _plugin.Entry<bool>("CursorFix", "Enabled").Value = false;
                PressF8();
                // The counter was reset to 0 before the three presses, so 0 here shows that none
                // of them changed it.
                Assert.Equal(0, Count);
            });
        }

        [Fact]
        public void AutoFixChecksPeriodicallyAndAfterFocusAndMouseChanges()
        {
            Run(() =>
            {
                var autoFix = _plugin.Entry<bool>("CursorFix", "AutoFix");
                // AutoFix is still off here, so neither a mouse reconnect nor 0.3 s of frames may
                // touch the counter.
                EngineLoop.SetFocus(true);
                InputSystem.RaiseDeviceChange(new Mouse(), InputDeviceChange.Reconnected);
                EngineLoop.RunFor(0.3f);
                Assert.Equal(0, Count);

                autoFix.Value = true;
                // Turning AutoFix on leads to a check on the very next frame.
                EngineLoop.Step();
                Assert.Equal(-1, Count);
                Assert.Contains("[CursorFix] fixed cursor display count → -1 (periodic check)", _plugin.Log);

                // With a zero interval, what follows shows that regaining focus is not acted on in
                // the first frame but is within 0.25 s.
                _plugin.Entry<float>("CursorFix", "CheckInterval").Value = 0f;
                Count = 0;
                EngineLoop.SetFocus(false);
                EngineLoop.SetFocus(true);
                EngineLoop.Step();
                Assert.Equal(0, Count);
                EngineLoop.RunFor(0.25f);
                Assert.Equal(-1, Count);

                Count = 0;
                // A plain InputDevice being added does not trigger a check, but a Mouse reconnect
                // does within 0.3 s.
                InputSystem.RaiseDeviceChange(new InputDevice(), InputDeviceChange.Added);
                EngineLoop.RunFor(0.3f);
                Assert.Equal(0, Count);
                InputSystem.RaiseDeviceChange(new Mouse(), InputDeviceChange.Reconnected);
                EngineLoop.RunFor(0.3f);
                Assert.Equal(-1, Count);
                Assert.Contains("[CursorFix] fixed cursor display count → -1 (mouse Reconnected)", _plugin.Log);
            });
        }
    }
}
