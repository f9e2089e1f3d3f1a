// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard whose keys the host program presses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{

/// <summary>In the real enum's order, so Digit1 to Digit9 and Numpad1 to Numpad9 run on.</summary>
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
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
}

namespace Controls
{
    public class ButtonControl
    {
        int _pressedFrame = -1;
        bool _down;

        public virtual bool isPressed => _down;
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        /// <summary>Held from the next frame on; that frame sees it pressed.</summary>
        public void Press()
        {
            if (!_down) _pressedFrame = Time.frameCount + 1;
            _down = true;
        }

        public void Release() => _down = false;
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) =>
            displayName = key is >= Key.A and <= Key.Z ? key.ToString()
                : key is >= Key.Digit1 and <= Key.Digit9 ? (key - Key.Digit1 + 1).ToString()
                : key == Key.Digit0 ? "0"
                : key is >= Key.Numpad0 and <= Key.Numpad9 ? "Num " + (key - Key.Numpad0)
                : key.ToString();

        public string displayName { get; }
    }

    internal sealed class EitherControl(ButtonControl a, ButtonControl b) : ButtonControl
    {
        public override bool isPressed => a.isPressed || b.isPressed;
    }
}

public sealed class Keyboard
{
    readonly Dictionary<Key, Controls.KeyControl> _keys = new();

    /// <summary>
    /// Here it is settable and holds a keyboard by default, while in the Input System current is
    /// read-only and null until a keyboard exists.
    /// </summary>
    public static Keyboard? current { get; set; } = new();

    public Controls.KeyControl this[Key key] =>
        _keys.TryGetValue(key, out var k) ? k : _keys[key] = new Controls.KeyControl(key);

    /// <summary>
    /// Each read makes a new control, which is seen as pressed this frame only if Press is called
    /// on it, not when a shift key is pressed, while the Input System returns one shift control
    /// that reports presses.
    /// </summary>
    public Controls.ButtonControl shiftKey => new Controls.EitherControl(this[Key.LeftShift], this[Key.RightShift]);
}
}
