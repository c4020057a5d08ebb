/*
 * Hides an operating-system cursor that stays visible while the game wants it hidden and locked. A
 * persistent Runner drives every check: its Update handles the reset key and the periodic check,
 * while focus regain and mouse device events schedule a short series of delayed attempts. Every
 * path ends in Fix, which acts only when the plugin is enabled, the window has focus and the
 * game's cursor is hidden and locked. Fix then moves the Win32 display counter so it ends just
 * below zero. Init must run first, since it creates the Runner and subscribes to device changes.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Fixes the cursor staying visible during normal play (e.g. after a wireless
    /// mouse reconnects): when the game has the cursor hidden and locked (its
    /// normal gameplay state) but the OS still shows it, re-issues the OS-level
    /// cursor hide until it is gone.
    /// The OS show/hide count can only be changed while the game window holds
    /// focus, so fixes run on focus regain, on mouse connect (with retries
    /// over the following seconds) and then only every
    /// CheckInterval seconds (a cheap read-only GetCursorInfo check).
    /// Manual fixing with ResetKey is always possible; automatic fixing is
    /// off by default because it can hide the cursor after
    /// switching windows, e.g. on the pause menu.
    /// </summary>
    internal static class CursorFix
    {
        private const string Section = "CursorFix";

        private static ConfigEntry<bool> s_enabled = null!;
        private static ConfigEntry<KeyCode> s_key = null!;
        private static ConfigEntry<bool> s_autoFix = null!;
        private static ConfigEntry<float> s_checkInterval = null!;
        private static ConfigEntry<bool> s_logDeviceChanges = null!;
        private static Runner s_runner = null!;

        /// <summary>
        /// Mirrors the Win32 CURSORINFO layout field for field; sequential layout keeps the field
        /// order the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public int x;
            public int y;
        }
        private const int CURSOR_SHOWING = 0x00000001;

        /// <summary>
        /// ShowCursor moves the OS display counter by one and returns the new value; the cursor is
        /// shown while that counter is zero or more.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern int ShowCursor(bool bShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorInfo(ref CURSORINFO info);

        public static void Init(ConfigFile config)
        {
            s_enabled = config.Bind(Section, "Enabled", false,
                "Hides the cursor that stays visible during normal play (e.g. after a wireless mouse reconnects).");
            s_key = config.Bind(Section, "ResetKey", KeyCode.F8,
                "Press to fix the cursor visibility (None to disable).");
            s_autoFix = config.Bind(Section, "AutoFix", false,
                "Also fixes the cursor automatically (every CheckInterval seconds, when the window regains focus, and when a mouse reconnects). " +
                "If disabled, the cursor is fixed only when you press ResetKey. " +
                "Disabled by default because it can hide the cursor on the pause menu after switching windows.");
            s_checkInterval = config.Bind(Section, "CheckInterval", 30f,
                new ConfigDescription("When AutoFix is enabled, how often (seconds) to check whether the cursor is stuck visible. 0 = never (only when the window regains focus or a mouse reconnects). The check only reads the OS cursor state, so it is cheap.",
                    new AcceptableValueRange<float>(0f, 300f)));
            s_logDeviceChanges = config.Bind(Section, "LogDeviceChanges", false,
                "Logs input device changes (for troubleshooting).");

            var go = new GameObject("SomeTweaks.CursorFix");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_runner = go.AddComponent<Runner>();

            // The handler stays subscribed for the whole session and reads its options on each
            // event, so config changes apply without resubscribing.
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            if (s_logDeviceChanges.Value)
            {
                Plugin.Log.LogInfo($"[CursorFix] device {change}: {device?.displayName} ({device?.GetType().Name})");
            }

            // Only mouse additions, reconnections and enables schedule a fix; every other device
            // change is at most logged.
            if (s_enabled.Value && s_autoFix.Value && device is Mouse && change is
                    InputDeviceChange.Added or InputDeviceChange.Reconnected or InputDeviceChange.Enabled)
            {
                s_runner.FixSoon($"mouse {change}");
            }
        }

        // The normal gameplay state: the game wants the cursor both hidden AND locked.
        private static bool ShouldBeHidden =>
            !Cursor.visible && Cursor.lockState == CursorLockMode.Locked;

        private static bool IsOsCursorShowing()
        {
            // cbSize must hold the struct size before the call, as GetCursorInfo requires; a
            // failed call is treated as not showing.
            var info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            return GetCursorInfo(ref info) && (info.flags & CURSOR_SHOWING) != 0;
        }

        private static void Fix(string reason, bool force = false)
        {
            // Without focus the counter cannot be moved, so the call returns early;
            // OnApplicationFocus schedules new attempts once focus comes back.
            if (!s_enabled.Value || !Application.isFocused)
            {
                return;
            }
            if (!ShouldBeHidden)
            {
                return;
            }
            // Periodic checks are read-only — only touch the OS cursor when it is
            // actually showing (ShowCursor calls would move the OS show/hide
            // counter on every check even when nothing is shown).
            if (!force && !IsOsCursorShowing())
            {
                return;
            }

            // Worked example: from 2, the calls give 1, 0, -1 and the first loop stops there. From
            // -5, the first call gives -6, the first loop is skipped and the second raises it step
            // by step to -1. guard caps the total at 63 calls in case the counter never reaches
            // its target.
            int count = ShowCursor(false);
            int guard = 1;
            for (; count >= 0 && guard < 32; guard++)
            {
                count = ShowCursor(false); // lower toward/below zero → OS hides
            }
            for (; count < -1 && guard < 64; guard++)
            {
                count = ShowCursor(true);  // raise back up to -1 (still hidden)
            }
            Plugin.Log.LogInfo($"[CursorFix] fixed cursor display count → {count} ({reason})");
        }

        private class Runner : MonoBehaviour
        {
            private Coroutine? _pending;
            private float _nextCheck;

            /// <summary>
            /// Starting a series replaces any pending one, so a focus change and a mouse event
            /// close together produce one series, timed from the latest trigger.
            /// </summary>
            public void FixSoon(string reason)
            {
                if (_pending != null)
                {
                    StopCoroutine(_pending);
                }
                _pending = StartCoroutine(Routine(reason));
            }

            private IEnumerator Routine(string reason)
            {
                // Reconnect/refocus: the focus flag can lag a frame or two and the
                // mouse device may still be re-initializing after a few seconds.
                foreach (float wait in new[] { 0.2f, 1f, 3f })
                {
                    // Realtime waits keep the 0.2 s, 1 s and 3 s delays unaffected by the game's
                    // time scale, even when it is zero.
                    yield return new WaitForSecondsRealtime(wait);
                    Fix(reason);
                }
                _pending = null;
            }

            private void Update()
            {
                if (!s_enabled.Value)
                {
                    return;
                }
                if (s_key.Value != KeyCode.None && BepInEx.UnityInput.Current.GetKeyDown(s_key.Value))
                {
                    // The key skips the GetCursorInfo check, but Fix still requires focus and the
                    // hidden-and-locked state.
                    Fix("key", force: true);
                }
                float interval = s_checkInterval.Value;
                // _nextCheck starts at zero, so the first periodic check runs on the first frame
                // with AutoFix on, then once every interval seconds of unscaled time; an interval
                // of 0 turns it off.
                if (s_autoFix.Value && interval > 0f && Time.unscaledTime >= _nextCheck)
                {
                    _nextCheck = Time.unscaledTime + interval;
                    Fix("periodic check");
                }
            }

            private void OnApplicationFocus(bool focus)
            {
                if (focus && s_enabled.Value && s_autoFix.Value)
                {
                    FixSoon("focus");
                }
            }
        }
    }
}
