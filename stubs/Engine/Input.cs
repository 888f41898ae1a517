// Stand-in for the Unity engine's key codes and its Input System devices (keyboard, mouse, gamepad),
// so the mod runs here. Every device reads the one record of what the host pressed this frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Backspace, Tab, Enter, Escape, Space,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightCtrl, LeftCtrl, RightAlt, LeftAlt, RightMeta, LeftMeta,
    }

    public class InputControl
    {
        public string name;
        public string displayName;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            // Each Key is tied to the KeyCode at the same position in its enum, so Key.Enter reads
            // Return and Key.LeftCtrl reads LeftControl. The two enums line up only in this stub;
            // Unity numbers them differently.
            allKeys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None)
                .Select(k => new KeyControl(k, ((KeyCode)(int)k).ToString())).ToList();
        }

        public ButtonControl anyKey { get; } = new ButtonControl("anyKey", () => Host.AnyKeyDown);
        public IReadOnlyList<KeyControl> allKeys { get; }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = Button(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = Button(KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = Button(KeyCode.Mouse2);
        public ButtonControl forwardButton { get; } = Button(KeyCode.Mouse3);
        public ButtonControl backButton { get; } = Button(KeyCode.Mouse4);

        private static ButtonControl Button(KeyCode code) => new ButtonControl(code.ToString(), () => Host.IsDown(code));
    }

    public sealed class Gamepad
    {
        /// <summary>
        /// Always present here, unlike Unity's Input System, where Gamepad.current is null when no
        /// gamepad is connected.
        /// </summary>
        public static Gamepad current { get; } = new Gamepad();

        /// <summary>The host presses these by name, e.g. Host.Press("buttonSouth").</summary>
        public IReadOnlyList<InputControl> allControls { get; } = new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "start", "select" }
            .Select(n => (InputControl)new ButtonControl(n, () => Host.IsDown(n))).ToList();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private readonly Func<bool> _down;
        internal ButtonControl(string name, Func<bool> down) { this.name = displayName = name; _down = down; }
        public bool wasPressedThisFrame => _down();
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, string code) : base(key.ToString(), () => Host.IsDown(code)) { keyCode = key; }
        public Key keyCode { get; }
    }
}
