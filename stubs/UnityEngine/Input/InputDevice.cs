// Stand-in for Unity's Input System devices (InputDevice, Gamepad, Keyboard, Mouse): each holds the state last
// applied to it by InputSystem's update and the state before that update, which its controls read.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        internal readonly List<InputControl> controls = new List<InputControl>();

        public string name { get; internal set; }
        public string displayName => name;
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; }
        public IReadOnlyList<InputControl> allControls => controls;

        public virtual void MakeCurrent() { }

        /// <summary>The control at a path below the device, such as "leftStick" or "leftStick/x", or null.</summary>
        public InputControl TryGetChildControl(string path)
        {
            string[] names = path.Split('/');
            InputControl control = controls.Find(c => string.Equals(c.name, names[0], StringComparison.OrdinalIgnoreCase));
            for (int i = 1; i < names.Length && control != null; i++) control = control.Child(names[i]);
            return control;
        }

        protected virtual void OnRemoved() { }

        internal void Removed() => OnRemoved();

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

        /// <summary>The last added device of the kind other than the one going, for "current" after a removal.</summary>
        internal static T LastOf<T>(T removed) where T : InputDevice
        {
            T last = null;
            foreach (var device in InputSystem.devices)
                if (device is T typed && device != removed) last = typed;
            return last;
        }

        internal static IReadOnlyList<T> AllOf<T>() where T : InputDevice
        {
            var all = new List<T>();
            foreach (var device in InputSystem.devices)
                if (device is T typed) all.Add(typed);
            return all;
        }
    }

    public class Gamepad : InputDevice
    {
        private GamepadState _state, _previous;

        public static Gamepad current { get; private set; }
        public static IReadOnlyList<Gamepad> all => AllOf<Gamepad>();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth", GamepadButton.South);
            buttonEast = Button("buttonEast", GamepadButton.East);
            buttonWest = Button("buttonWest", GamepadButton.West);
            buttonNorth = Button("buttonNorth", GamepadButton.North);
            leftShoulder = Button("leftShoulder", GamepadButton.LeftShoulder);
            rightShoulder = Button("rightShoulder", GamepadButton.RightShoulder);
            leftStickButton = Button("leftStickPress", GamepadButton.LeftStick);
            rightStickButton = Button("rightStickPress", GamepadButton.RightStick);
            startButton = Button("start", GamepadButton.Start);
            selectButton = Button("select", GamepadButton.Select);
            leftTrigger = Add(new ButtonControl("leftTrigger", this, previous => State(previous).leftTrigger));
            rightTrigger = Add(new ButtonControl("rightTrigger", this, previous => State(previous).rightTrigger));
            leftStick = Add(new StickControl("leftStick", this, previous => State(previous).leftStick));
            rightStick = Add(new StickControl("rightStick", this, previous => State(previous).rightStick));
            dpad = Add(new DpadControl("dpad", this, previous =>
            {
                var s = State(previous);
                return DpadControl.Vector(s.Has(GamepadButton.DpadUp), s.Has(GamepadButton.DpadDown),
                    s.Has(GamepadButton.DpadLeft), s.Has(GamepadButton.DpadRight));
            }));
        }

        public ButtonControl this[GamepadButton button] => button switch
        {
            GamepadButton.DpadUp => dpad.up,
            GamepadButton.DpadDown => dpad.down,
            GamepadButton.DpadLeft => dpad.left,
            GamepadButton.DpadRight => dpad.right,
            GamepadButton.North => buttonNorth,
            GamepadButton.East => buttonEast,
            GamepadButton.South => buttonSouth,
            GamepadButton.West => buttonWest,
            GamepadButton.LeftStick => leftStickButton,
            GamepadButton.RightStick => rightStickButton,
            GamepadButton.LeftShoulder => leftShoulder,
            GamepadButton.RightShoulder => rightShoulder,
            GamepadButton.Start => startButton,
            GamepadButton.Select => selectButton,
            GamepadButton.LeftTrigger => leftTrigger,
            GamepadButton.RightTrigger => rightTrigger,
            _ => throw new ArgumentOutOfRangeException(nameof(button)),
        };

        private ButtonControl Button(string name, GamepadButton button) =>
            Add(new ButtonControl(name, this, previous => State(previous).Has(button) ? 1f : 0f));

        private GamepadState State(bool previous) => previous ? _previous : _state;

        public override void MakeCurrent() => current = this;

        protected override void OnRemoved()
        {
            if (current == this) current = LastOf(this);
        }

        internal override bool Accepts(IInputStateTypeInfo state) => state is GamepadState;
        internal override void Apply(IInputStateTypeInfo state) => _state = (GamepadState)state;
        internal override void BeginUpdate() => _previous = _state;
    }

    public class Keyboard : InputDevice
    {
        /// <summary>The number of keys, Key.Space to Key.OEM5.</summary>
        public const int KeyCount = (int)Key.OEM5;

        private readonly KeyControl[] _keys = new KeyControl[KeyCount];
        private KeyboardState _state, _previous;

        public static Keyboard current { get; private set; }

        public IReadOnlyList<KeyControl> allKeys => _keys;

        public Keyboard()
        {
            for (int i = 0; i < KeyCount; i++)
            {
                var key = (Key)(i + 1);
                _keys[i] = Add(new KeyControl(key, this, previous => (previous ? _previous : _state).Get(key) ? 1f : 0f));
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

        protected override void OnRemoved()
        {
            if (current == this) current = LastOf(this);
        }

        internal override bool Accepts(IInputStateTypeInfo state) => state is KeyboardState;
        internal override void Apply(IInputStateTypeInfo state) => _state = (KeyboardState)state;
        internal override void BeginUpdate() => _previous = _state;
    }

    public class Mouse : InputDevice
    {
        private MouseState _state, _previous;

        public static Mouse current { get; private set; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            position = Add(new Vector2Control("position", this, previous => State(previous).position));
            delta = Add(new Vector2Control("delta", this, previous => State(previous).delta));
            scroll = Add(new Vector2Control("scroll", this, previous => State(previous).scroll));
            leftButton = Button("leftButton", MouseButton.Left);
            rightButton = Button("rightButton", MouseButton.Right);
            middleButton = Button("middleButton", MouseButton.Middle);
        }

        private ButtonControl Button(string name, MouseButton button) =>
            Add(new ButtonControl(name, this, previous => (State(previous).buttons & (1 << (int)button)) != 0 ? 1f : 0f));

        private MouseState State(bool previous) => previous ? _previous : _state;

        public override void MakeCurrent() => current = this;

        protected override void OnRemoved()
        {
            if (current == this) current = LastOf(this);
        }

        internal override bool Accepts(IInputStateTypeInfo state) => state is MouseState;
        internal override void Apply(IInputStateTypeInfo state) => _state = (MouseState)state;

        internal override void BeginUpdate()
        {
            _previous = _state;
            // Motion is per update: without a new event the mouse has not moved.
            _state.delta = Vector2.zero;
            _state.scroll = Vector2.zero;
        }
    }
}
