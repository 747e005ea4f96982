// Stand-in for Unity's Input System devices (InputDevice, Gamepad, Keyboard, Mouse): each holds the state last
// applied to it by InputSystem's update and the state before that update, which its controls read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        public string name { get; internal set; }
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; }
        public IReadOnlyList<InputControl> allControls => controls;

        public virtual void MakeCurrent() { }

        /// <summary>The control of that name, such as "leftStick", or null.</summary>
        public InputControl TryGetChildControl(string path) =>
            controls.Find(c => string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase));

        internal virtual void Removed() { }

        internal virtual bool Accepts(IInputStateTypeInfo state) => false;
        internal virtual void Apply(IInputStateTypeInfo state) { }
        /// <summary>Keeps the current state as the previous one, at the start of an input update.</summary>
        internal virtual void BeginUpdate() { }

        internal TControl Add<TControl>(TControl control) where TControl : InputControl
        {
            controls.Add(control);
            return control;
        }

        public override string ToString() => $"{name} ({GetType().Name} #{deviceId})";
    }

    /// <summary>A device whose controls read a state struct: the one applied last, or the one before this update.</summary>
    public abstract class InputDevice<TState> : InputDevice where TState : struct, IInputStateTypeInfo
    {
        private TState _state, _previous;

        protected TState State(bool previous) => previous ? _previous : _state;

        internal override bool Accepts(IInputStateTypeInfo state) => state is TState;
        internal override void Apply(IInputStateTypeInfo state) => _state = (TState)state;
        internal override void BeginUpdate() => _previous = _state;
    }

    public class Gamepad : InputDevice<GamepadState>
    {
        public static IReadOnlyList<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToList();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth", GamepadButton.South);
            buttonEast = Button("buttonEast", GamepadButton.East);
            buttonWest = Button("buttonWest", GamepadButton.West);
            buttonNorth = Button("buttonNorth", GamepadButton.North);
            leftShoulder = Button("leftShoulder", GamepadButton.LeftShoulder);
            rightShoulder = Button("rightShoulder", GamepadButton.RightShoulder);
            Button("leftStickPress", GamepadButton.LeftStick);
            rightStickButton = Button("rightStickPress", GamepadButton.RightStick);
            startButton = Button("start", GamepadButton.Start);
            selectButton = Button("select", GamepadButton.Select);
            leftTrigger = Add(new ButtonControl("leftTrigger", this, previous => State(previous).leftTrigger));
            rightTrigger = Add(new ButtonControl("rightTrigger", this, previous => State(previous).rightTrigger));
            leftStick = Add(new Vector2Control("leftStick", this, previous => State(previous).leftStick));
            rightStick = Add(new Vector2Control("rightStick", this, previous => State(previous).rightStick));
            dpad = Add(new DpadControl("dpad", this, previous =>
            {
                var s = State(previous);
                return DpadControl.Vector(s.Has(GamepadButton.DpadUp), s.Has(GamepadButton.DpadDown),
                    s.Has(GamepadButton.DpadLeft), s.Has(GamepadButton.DpadRight));
            }));
        }

        private ButtonControl Button(string name, GamepadButton button) =>
            Add(new ButtonControl(name, this, previous => State(previous).Has(button) ? 1f : 0f));
    }

    public class Keyboard : InputDevice<KeyboardState>
    {
        /// <summary>The number of keys, Key.Space to Key.OEM5.</summary>
        private const int KeyCount = (int)Key.OEM5;

        private readonly KeyControl[] _keys = new KeyControl[KeyCount];

        public static Keyboard current { get; private set; }

        public IReadOnlyList<KeyControl> allKeys => _keys;

        public Keyboard()
        {
            for (int i = 0; i < KeyCount; i++)
            {
                var key = (Key)(i + 1);
                _keys[i] = Add(new KeyControl(key, this, previous => State(previous).Get(key) ? 1f : 0f));
            }
        }

        public KeyControl this[Key key]
        {
            get
            {
                int index = (int)key - 1;
                if (index < 0 || index >= KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[index];
            }
        }

        public override void MakeCurrent() => current = this;

        /// <summary>The keyboard added last becomes current in place of the one going.</summary>
        internal override void Removed()
        {
            // If the current keyboard is removed, the last keyboard still listed takes its place,
            // or null if none is left; Unity's Keyboard instead sets current to null when the
            // current keyboard is removed.
            if (current == this) current = InputSystem.devices.OfType<Keyboard>().LastOrDefault();
        }
    }

    public class Mouse : InputDevice<MouseState>
    {
        public Vector2Control delta { get; }

        public Mouse()
        {
            delta = Add(new Vector2Control("delta", this, previous => State(previous).delta));
        }

        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            // Motion is per update: without a new event the mouse has not moved.
            Apply(default(MouseState));
        }
    }
}
