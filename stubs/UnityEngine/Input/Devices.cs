// Stand-in for the Unity Input System: keyboard and mouse devices whose keys and buttons the host's part presses and releases.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputControl
    {
        internal InputControl(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        public string name { get; }
        public string displayName { get; }
    }

    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> Buttons = new List<ButtonControl>();

        internal InputDevice(string name) : base(name, name)
        {
            InputRuntime.Hook();
        }

        internal ButtonControl Control(string controlName)
        {
            foreach (ButtonControl b in Buttons)
            {
                if (string.Equals(b.name, controlName, StringComparison.OrdinalIgnoreCase)) return b;
            }
            return null;
        }
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] _keys;

        public static Keyboard current { get; } = new Keyboard();

        private Keyboard() : base("Keyboard")
        {
            Key[] all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            foreach (Key k in all)
            {
                if (k == Key.None) continue;
                string s = k.ToString();
                string name = s.StartsWith("Digit", StringComparison.Ordinal) ? s.Substring(5) : char.ToLowerInvariant(s[0]) + s.Substring(1);
                string display = name.Length == 1 ? name.ToUpperInvariant() : s;
                _keys[(int)k] = new KeyControl(name, display);
                Buttons.Add(_keys[(int)k]);
            }
        }

        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl bKey => this[Key.B];

        // Host part: hold a key down / let it go.
        public void Press(Key key) => this[key].SetPressed(true);
        public void Release(Key key) => this[key].SetPressed(false);
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        private Mouse() : base("Mouse")
        {
            leftButton = Add("leftButton", "LMB");
            rightButton = Add("rightButton", "RMB");
            middleButton = Add("middleButton", "MMB");
        }

        private ButtonControl Add(string name, string display)
        {
            var b = new ButtonControl(name, display);
            Buttons.Add(b);
            return b;
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        // Host part: hold a button down / let it go.
        public void Press(ButtonControl button) => button.SetPressed(true);
        public void Release(ButtonControl button) => button.SetPressed(false);
    }

    // Clears the this-frame flags at the end of each frame and lets enabled actions see state changes at its start.
    internal static class InputRuntime
    {
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            EngineHost.FrameStarted += InputAction.UpdateEnabled;
            EngineHost.FrameEnded += () =>
            {
                foreach (ButtonControl b in Keyboard.current.Buttons) b.EndFrame();
                foreach (ButtonControl b in Mouse.current.Buttons) b.EndFrame();
                InputAction.EndFrame();
            };
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal ButtonControl(string name, string displayName) : base(name, displayName)
        {
        }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void SetPressed(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) wasPressedThisFrame = true;
        }

        internal void EndFrame()
        {
            wasPressedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, string displayName) : base(name, displayName)
        {
        }
    }
}
