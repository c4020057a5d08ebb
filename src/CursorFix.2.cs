using System;
using System.Collections;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SomeTweaks.Features;

/// Re-hides the mouse cursor when it stays visible during normal play
/// (e.g. after a wireless mouse reconnects).
///
/// While the game wants the cursor hidden and locked, this restores the OS
/// cursor display count directly with ShowCursor.
internal static class CursorFix
{
    const string Section = "CursorFix";

    static ConfigEntry<bool> s_enabled = null!;
    static ConfigEntry<KeyCode> s_key = null!;
    static ConfigEntry<float> s_checkInterval = null!;
    static ConfigEntry<bool> s_logDeviceChanges = null!;

    static Runner? s_runner;

    public static void Init(ConfigFile config)
    {
        // Off by default, so nothing here touches the cursor until it is enabled.
        s_enabled = config.Bind(Section, "Enabled", false,
            "Hides the cursor that stays visible during normal play (e.g. after a wireless mouse reconnects).");
        s_key = config.Bind(Section, "ResetKey", KeyCode.F8,
            "Press to fix the cursor visibility (None to disable).");
        s_checkInterval = config.Bind(Section, "CheckInterval", 30f,
            new ConfigDescription(
                "How often (seconds) to check whether the cursor is stuck visible. "
                + "0 = never (only on the key press and when the window regains focus). "
                + "The check only reads the OS cursor state, so it is cheap.",
                new AcceptableValueRange<float>(0f, 300f)));
        s_logDeviceChanges = config.Bind(Section, "LogDeviceChanges", false,
            "Logs input device changes (for troubleshooting).");

        var go = new GameObject("SomeTweaks.CursorFix");
        // Kept across scene loads so the runner keeps checking the cursor and receiving focus
        // events.
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_runner = go.AddComponent<Runner>();
        InputSystem.onDeviceChange += OnDeviceChange;
    }

    static void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (s_logDeviceChanges.Value)
            Plugin.Log.LogInfo($"[CursorFix] device {change}: {device?.displayName} ({device?.GetType().Name})");

        // A mouse being added, reconnected or enabled; re-check a few
        // times because the show can land after the device event.
        if (s_enabled.Value
            && device is Mouse
            && (change == InputDeviceChange.Added
                || change == InputDeviceChange.Reconnected
                || change == InputDeviceChange.Enabled))
        {
            // s_runner is set in Init before this handler is subscribed, so it is never null here.
            s_runner!.FixSoon($"mouse {change}");
        }
    }

    /// Game wants a hidden cursor (no lock-cursor panel is open).
    static bool ShouldBeHidden => !Cursor.visible && Cursor.lockState == CursorLockMode.Locked;

    static bool IsOsCursorShowing()
    {
        // GetCursorInfo requires cbSize to hold the struct size before the call.
        var info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
        return GetCursorInfo(ref info) && (info.flags & CURSOR_SHOWING) != 0;
    }

    /// force: act even when GetCursorInfo says the cursor already looks hidden;
    /// still only acts while the game wants the cursor hidden and never while
    /// the window is unfocused.
    static void Fix(string reason, bool force = false)
    {
        if (!s_enabled.Value || !Application.isFocused || !ShouldBeHidden) return;
        if (!force && !IsOsCursorShowing()) return;

        // ShowCursor returns the new display count, and the cursor shows while the count is 0 or
        // more. Example: a count of 1 goes to 0, then the loop takes it to -1 and stops.
        int count = ShowCursor(false);
        int i = 1;
        // Hide until the count is negative, with at most 32 calls in all.
        for (; count >= 0 && i < 32; i++) count = ShowCursor(false);
        // Then raise it back to -1, so a single ShowCursor(true) from the game shows it again; 64
        // calls in total at most.
        for (; count < -1 && i < 64; i++) count = ShowCursor(true);

        Plugin.Log.LogInfo($"[CursorFix] fixed cursor display count → {count} ({reason})");
    }

    /// <summary>
    /// Bit in CURSORINFO.flags that is set while the cursor is shown.
    /// </summary>
    const int CURSOR_SHOWING = 0x1;

    [DllImport("user32.dll")]
    static extern int ShowCursor(bool bShow);

    [DllImport("user32.dll")]
    static extern bool GetCursorInfo(ref CURSORINFO info);

    /// <summary>
    /// Sequential layout matches the Win32 CURSORINFO; x and y stand in for its POINT field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public int x;
        public int y;
    }

    /// Runs the fix shortly after events and on a slow loop that catches the
    /// drift on its own.
    class Runner : MonoBehaviour
    {
        Coroutine? _pending;
        float _nextCheck;

        public void FixSoon(string reason)
        {
            // Restarting means only one series runs at a time, under the newest reason.
            if (_pending != null) StopCoroutine(_pending);
            _pending = StartCoroutine(Routine(reason));
        }

        IEnumerator Routine(string reason)
        {
            // The cursor can be shown again a moment after the event.
            foreach (float delay in new[] { 0.2f, 1f, 3f })
            {
                // Realtime, so the checks still run while the game's time scale is 0.
                yield return new WaitForSecondsRealtime(delay);
                Fix(reason);
            }
            _pending = null;
        }

        void Update()
        {
            if (!s_enabled.Value) return;

            // The key uses force, acting even when GetCursorInfo reports the cursor as hidden.
            if (s_key.Value != KeyCode.None && UnityInput.Current.GetKeyDown(s_key.Value))
                Fix("key", force: true);

            float interval = s_checkInterval.Value;
            // _nextCheck starts at 0, so the first check runs on the first Update; unscaled time
            // keeps the interval while the game is paused.
            if (interval > 0 && Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + interval;
                Fix("periodic check");
            }
        }

        void OnApplicationFocus(bool focus)
        {
            // Only on gaining focus; Fix does nothing while the window is unfocused anyway.
            if (focus && s_enabled.Value) FixSoon("focus");
        }
    }
}
