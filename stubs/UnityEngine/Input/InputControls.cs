// Stand-in for Unity's Input System controls (InputControl, ButtonControl, KeyControl, Vector2Control,
// DpadControl): each reads its value from its device's current or previous state.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name, InputDevice device)
        {
            this.name = name;
            this.device = device;
        }

        public string name { get; }
        public InputDevice device { get; }
        public string path => "/" + device.name + "/" + name;

        public abstract object ReadValueAsObject();

        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        /// <summary>Reads the value from the device's state: true for the state before this update.</summary>
        private readonly Func<bool, TValue> _read;

        protected InputControl(string name, InputDevice device, Func<bool, TValue> read) : base(name, device)
        {
            _read = read;
        }

        public TValue ReadValue() => _read(false);
        public TValue ReadValueFromPreviousFrame() => _read(true);
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        /// <summary>The value at which the button counts as pressed (the Input System's default press point).</summary>
        private const float PressPoint = 0.5f;

        public ButtonControl(string name, InputDevice device, Func<bool, float> read) : base(name, device, read) { }

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => isPressed && ReadValueFromPreviousFrame() < PressPoint;
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>Named as the key in lower camel case ("space", "f4").</summary>
        public KeyControl(Key key, InputDevice device, Func<bool, float> read)
            : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), device, read) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name, InputDevice device, Func<bool, Vector2> read) : base(name, device, read) { }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl(string name, InputDevice device, Func<bool, Vector2> read) : base(name, device, read)
        {
            up = new ButtonControl("up", device, previous => read(previous).y > 0f ? 1f : 0f);
            down = new ButtonControl("down", device, previous => read(previous).y < 0f ? 1f : 0f);
            left = new ButtonControl("left", device, previous => read(previous).x < 0f ? 1f : 0f);
            right = new ButtonControl("right", device, previous => read(previous).x > 0f ? 1f : 0f);
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        /// <summary>The d-pad's direction from its four buttons; a diagonal is normalized.</summary>
        internal static Vector2 Vector(bool up, bool down, bool left, bool right)
        {
            var v = new Vector2((right ? 1f : 0f) - (left ? 1f : 0f), (up ? 1f : 0f) - (down ? 1f : 0f));
            return v.x != 0f && v.y != 0f ? v.normalized : v;
        }
    }
}
