// Stand-in for the Input System's InputAction and its setup extensions: keyboard bindings and
// "2DVector" composites read Keyboard.current; gamepad bindings are accepted and read nothing.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputAction : IDisposable
    {
        // Bound keys, and composites as { up, down, left, right } (null where nothing is bound).
        internal readonly List<KeyControl> keys = new List<KeyControl>();
        internal readonly List<KeyControl[]> composites = new List<KeyControl[]>();
        bool enabled;

        // The name and type change nothing here: every action is read by polling.
        public InputAction(string name = null, InputActionType type = default)
        {
        }

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }

        public void Dispose()
        {
            Disable();
            keys.Clear();
            composites.Clear();
        }

        public bool IsPressed()
        {
            if (!enabled)
                return false;
            foreach (var key in keys)
                if (key.isPressed)
                    return true;
            // A Unity press point of 0.5: a composite counts when its vector does.
            return ReadVector().magnitude >= 0.5f;
        }

        public bool WasPressedThisFrame()
        {
            if (!enabled)
                return false;
            foreach (var key in keys)
                if (key.wasPressedThisFrame)
                    return true;
            foreach (var parts in composites)
                foreach (var key in parts)
                    if (key != null && key.wasPressedThisFrame)
                        return true;
            return false;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) != typeof(Vector2))
                throw new NotSupportedException("ReadValue<" + typeof(TValue).Name + "> is not supported here");
            return (TValue)(object)(enabled ? ReadVector() : Vector2.zero);
        }

        // The strongest composite, each normalized like Unity's digital-normalized mode.
        Vector2 ReadVector()
        {
            var best = Vector2.zero;
            foreach (var parts in composites)
            {
                var v = new Vector2(Down(parts[3]) - Down(parts[2]), Down(parts[0]) - Down(parts[1]));
                if (v.magnitude > best.magnitude)
                    best = v / v.magnitude;
            }
            return best;
        }

        static float Down(KeyControl key) => key != null && key.isPressed ? 1 : 0;

        // "<Keyboard>/name" gives that key; anything else (gamepad) gives nothing.
        internal static KeyControl Resolve(string path)
        {
            const string prefix = "<Keyboard>/";
            return path.StartsWith(prefix) ? Keyboard.current[path.Substring(prefix.Length)] : null;
        }
    }

    public static class InputActionSetupExtensions
    {
        public static void AddBinding(this InputAction action, string path)
        {
            var key = InputAction.Resolve(path);
            if (key != null)
                action.keys.Add(key);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            if (composite != "2DVector")
                throw new NotSupportedException("composite " + composite + " is not supported here");
            var parts = new KeyControl[4];
            action.composites.Add(parts);
            return new CompositeSyntax(parts);
        }

        public struct CompositeSyntax
        {
            static readonly string[] partNames = { "up", "down", "left", "right" };
            readonly KeyControl[] parts;

            internal CompositeSyntax(KeyControl[] parts) { this.parts = parts; }

            public CompositeSyntax With(string name, string binding)
            {
                int index = Array.IndexOf(partNames, name.ToLowerInvariant());
                if (index < 0)
                    throw new ArgumentException("unknown 2DVector part: " + name);
                parts[index] = InputAction.Resolve(binding);
                return this;
            }
        }
    }
}
