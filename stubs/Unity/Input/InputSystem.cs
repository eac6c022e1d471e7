// Stand-in for Unity's Input System package (com.unity.inputsystem: UnityEngine.InputSystem):
// written from this project's callers, not Unity's code. One keyboard and one mouse are always
// present; the host drives them between frames with ButtonControl.SetPressed and
// Vector2Control.SetValue. UnityPlayer.Frame() counts Time.frameCount up at the start of the
// frame, so a change made between frames belongs to frame Time.frameCount + 1.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backspace, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        LeftShift, RightShift, LeftAlt, LeftCtrl, RightCtrl,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) _keys[k] = new KeyControl();
            }
        }

        /// <summary>The one keyboard of the stand-in; never null.</summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (_keys.TryGetValue(key, out KeyControl c)) return c;
                throw new ArgumentOutOfRangeException(nameof(key), "Invalid Key value " + key);
            }
        }

        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl oKey => this[Key.O];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl uKey => this[Key.U];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
    }

    public class Mouse
    {
        private Mouse() { }

        /// <summary>The one mouse of the stand-in; never null.</summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        /// <summary>Movement during the frame; a value set by the host lasts for the next frame only.</summary>
        public Vector2Control delta { get; } = new Vector2Control();

        /// <summary>Wheel movement during the frame; a value set by the host lasts for the next frame only.</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>
    /// An action with no bindings in the stand-in: it is never pressed and reads as the default
    /// value, so the game falls back to the keyboard.
    /// </summary>
    [Serializable]
    public sealed class InputAction
    {
        private bool _enabled;

        public bool enabled => _enabled;

        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        public bool IsPressed() => false;

        public TValue ReadValue<TValue>() where TValue : struct => default;
    }

    public class InputActionReference : Object
    {
        [SerializeField] private InputAction m_Action;

        public InputAction action => m_Action;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool _pressed;
        private int _pressFrame = int.MinValue;

        internal ButtonControl() { }

        public bool isPressed => _pressed;

        /// <summary>True only during the frame in which the button went down.</summary>
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;

        /// <summary>Host-facing: presses or releases the button; the edge counts for the next frame.</summary>
        public void SetPressed(bool down)
        {
            if (down == _pressed) return;
            _pressed = down;
            if (down) _pressFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl() { }
    }

    public class Vector2Control
    {
        private Vector2 _value;
        private int _frame = int.MinValue;

        internal Vector2Control() { }

        /// <summary>The value set for this frame, or zero.</summary>
        public Vector2 ReadValue() => _frame == Time.frameCount ? _value : Vector2.zero;

        /// <summary>Host-facing: sets the value the next frame reads; the frame after reads zero again.</summary>
        public void SetValue(Vector2 value)
        {
            _value = value;
            _frame = Time.frameCount + 1;
        }
    }
}
