// Stand-in for Unity's Input System low level (UnityEngine.InputSystem.LowLevel): the state structs that
// QueueStateEvent carries to a device (GamepadState, KeyboardState, MouseState), and the current update type.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>A state struct that can be queued to a device.</summary>
    public interface IInputStateTypeInfo { }

    [Flags]
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1 << 0,
        BeforeRender = 1 << 2,
        Editor = 1 << 3,
    }

    public static class InputState
    {
        /// <summary>The kind of update running now, or the last one that ran.</summary>
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    /// <summary>Gamepad buttons, numbered by their bit in <see cref="GamepadState.buttons"/>.</summary>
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
        X = West,
        Y = North,
        A = South,
        B = East,
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState(params GamepadButton[] buttons) : this()
        {
            foreach (var button in buttons) this = WithButton(button);
        }

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var state = this;
            if (value) state.buttons |= 1u << (int)button;
            else state.buttons &= ~(1u << (int)button);
            return state;
        }

        internal bool Has(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }

    /// <summary>The keys held down, one bit per <see cref="Key"/>.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        private ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys) : this()
        {
            foreach (var key in pressedKeys)
            {
                int bit = (int)key;
                if (bit < 64) m_Low |= 1ul << bit;
                else m_High |= 1ul << (bit - 64);
            }
        }

        public bool Get(Key key)
        {
            int bit = (int)key;
            return bit < 64 ? (m_Low & 1ul << bit) != 0 : (m_High & 1ul << (bit - 64)) != 0;
        }
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 delta;
    }
}
