// Stand-in for the Input System's keyboard: Keyboard.current always exists and its keys are pressed
// and released by the host between frames (Press/Release by Input System key name).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        static readonly string[] names =
        {
            "w", "a", "s", "d", "space", "leftShift", "r", "escape",
            "upArrow", "downArrow", "leftArrow", "rightArrow",
        };

        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        Keyboard()
        {
            foreach (var name in names)
                keys[name] = new KeyControl();
            UnityStandIn.Host.ResetHooks.Add(() =>
            {
                foreach (var key in keys.Values)
                    key.Reset();
            });
        }

        public KeyControl this[string key] =>
            keys.TryGetValue(key, out var control) ? control : throw new ArgumentException("unknown key: " + key);

        public KeyControl escapeKey => keys["escape"];

        public void Press(string key) { this[key].Press(); }
        public void Release(string key) { this[key].Release(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // The host acts between frames: a change counts for the next frame.
        bool pressed;
        int pressFrame = -1;

        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        internal void Press()
        {
            if (pressed)
                return;
            pressed = true;
            pressFrame = Time.frameCount + 1;
        }

        internal void Release()
        {
            pressed = false;
        }

        internal void Reset()
        {
            pressed = false;
            pressFrame = -1;
        }
    }

    public class KeyControl : ButtonControl
    {
    }
}
