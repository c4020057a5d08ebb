// Stand-in for the new Input System's device notifications (UnityEngine.InputSystem): devices and
// InputSystem.onDeviceChange.
using System;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public class InputDevice
    {
        public InputDevice() : this("Device") { }
        protected InputDevice(string layout)
        {
            name = layout;
            displayName = layout;
        }

        public string name { get; }
        public string displayName { get; }
        public override string ToString() => name;
    }

    public class Mouse : InputDevice
    {
        public Mouse() : base("Mouse") { }
    }

    public static class InputSystem
    {
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>Stand-in only: a device is added, lost, reconnected... as the system would report it.</summary>
        public static void RaiseDeviceChange(InputDevice device, InputDeviceChange change) => onDeviceChange?.Invoke(device, change);
    }
}
