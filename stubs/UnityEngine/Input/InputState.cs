// Stand-in for Unity's Input System low level (UnityEngine.InputSystem.LowLevel): the state structs that
// QueueStateEvent carries to a device (GamepadState, KeyboardState, MouseState), and the current update type.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A four-character code naming a state format.</summary>
    public readonly struct FourCC : IEquatable<FourCC>
    {
        private readonly int m_Code;

        public FourCC(char a, char b, char c, char d) { m_Code = (a << 24) | (b << 16) | (c << 8) | d; }

        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;

        public override string ToString() =>
            new string(new[] { (char)(m_Code >> 24), (char)((m_Code >> 16) & 0xff), (char)((m_Code >> 8) & 0xff), (char)(m_Code & 0xff) });
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    [Flags]
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1 << 0,
        Fixed = 1 << 1,
        BeforeRender = 1 << 2,
        Editor = 1 << 3,
        Manual = 1 << 4,
        Default = Dynamic | Fixed | Editor,
    }

    public static class InputState
    {
        /// <summary>The kind of update running now, or the last one that ran.</summary>
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    /// <summary>Gamepad buttons, numbered by their bit in <see cref="GamepadState.buttons"/>; the triggers are axes.</summary>
    public enum GamepadButton
    {
        DpadUp = 0,
        DpadDown = 1,
        DpadLeft = 2,
        DpadRight = 3,
        North = 4,
        East = 5,
        South = 6,
        West = 7,
        LeftStick = 8,
        RightStick = 9,
        LeftShoulder = 10,
        RightShoulder = 11,
        Start = 12,
        Select = 13,
        LeftTrigger = 32,
        RightTrigger = 33,
        X = West,
        Y = North,
        A = South,
        B = East,
        Cross = South,
        Square = West,
        Triangle = North,
        Circle = East,
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('G', 'P', 'A', 'D');

        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState(params GamepadButton[] buttons) : this()
        {
            foreach (var button in buttons) this = WithButton(button);
        }

        public FourCC format => Format;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var state = this;
            if (button == GamepadButton.LeftTrigger) state.leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) state.rightTrigger = value ? 1f : 0f;
            else if (value) state.buttons |= 1u << (int)button;
            else state.buttons &= ~(1u << (int)button);
            return state;
        }

        internal bool Has(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }

    /// <summary>The keys held down, one bit per <see cref="Key"/>.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('K', 'E', 'Y', 'S');

        private ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys) : this()
        {
            foreach (var key in pressedKeys) Set(key, true);
        }

        public FourCC format => Format;

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            if (bit < 64) m_Low = state ? m_Low | 1ul << bit : m_Low & ~(1ul << bit);
            else m_High = state ? m_High | 1ul << (bit - 64) : m_High & ~(1ul << (bit - 64));
        }

        public void Press(Key key) => Set(key, true);
        public void Release(Key key) => Set(key, false);

        public bool Get(Key key)
        {
            int bit = (int)key;
            return bit < 64 ? (m_Low & 1ul << bit) != 0 : (m_High & 1ul << (bit - 64)) != 0;
        }
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,
        Forward,
        Back,
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('M', 'O', 'U', 'S');

        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public FourCC format => Format;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var copy = this;
            copy.buttons = (ushort)(state ? copy.buttons | (1 << (int)button) : copy.buttons & ~(1 << (int)button));
            return copy;
        }
    }
}
