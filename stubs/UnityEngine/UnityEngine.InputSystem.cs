/*
 * Controls are tracked by name in InputState, whose BeginFrame copies the wanted set in as this
 * frame's state and keeps the last frame's set for edge checks; buttons, keys and actions all read
 * those two sets.
 */
using System;
using System.Collections.Generic;

// Stand-in for Unity's Input System: the keyboard, the mouse and input actions, all driven by the
// host through InputState (press, hold and release). A control pressed between two frames reads
// as pressed on the next frame.
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>The host's side of the input devices: which controls are down this frame.</summary>
    public static class InputState
    {
        private static readonly HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> releaseNext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Down for the next frame only.</summary>
        public static void Press(string control) { wanted.Add(control); releaseNext.Add(control); }
        /// <summary>Down until released.</summary>
        public static void Hold(string control) { wanted.Add(control); releaseNext.Remove(control); }
        public static void Release(string control) { wanted.Remove(control); releaseNext.Remove(control); }
        public static void ReleaseAll() { wanted.Clear(); releaseNext.Clear(); }

        internal static void BeginFrame()
        {
            before = now;
            now = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
            foreach (string c in releaseNext) wanted.Remove(c);
            releaseNext.Clear();
        }

        internal static bool IsDown(string control) => now.Contains(control);
        internal static bool WasDown(string control) => before.Contains(control);
    }

    public class ButtonControl
    {
        internal readonly string Name;
        internal ButtonControl(string name) { Name = name; }
        public bool isPressed => InputState.IsDown(Name);
        public bool wasPressedThisFrame => InputState.IsDown(Name) && !InputState.WasDown(Name);
        public bool wasReleasedThisFrame => !InputState.IsDown(Name) && InputState.WasDown(Name);
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) throw new ArgumentOutOfRangeException(nameof(key));
                if (!keys.TryGetValue(key, out KeyControl c)) keys[key] = c = new KeyControl(key);
                return c;
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
    }

    /// <summary>An action bound to one control.</summary>
    public class InputAction
    {
        private readonly ButtonControl control;
        public string name { get; }

        /// <summary>
        /// The binding is taken as a bare control name such as "Space" or "leftButton", and the
        /// action reads it at once; the Input System instead parses a control path and leaves a new
        /// action disabled until Enable is called.
        /// </summary>
        public InputAction(string name, string binding)
        {
            this.name = name;
            control = new ButtonControl(binding);
        }

        public bool IsPressed() => control.isPressed;
        public bool WasPressedThisFrame() => control.wasPressedThisFrame;
        public bool WasReleasedThisFrame() => control.wasReleasedThisFrame;
        public bool triggered => control.wasPressedThisFrame;
        public TValue ReadValue<TValue>() where TValue : struct => (TValue)(object)(control.isPressed ? 1f : 0f);
    }

    /// <summary>A reference to an action, as assets hold them.</summary>
    public class InputActionReference : Object
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action, name = action?.name ?? "" };
    }
}
