// Stand-in for Unity's Input System controls (InputControl, ButtonControl, AxisControl, KeyControl, Vector2Control,
// StickControl, DpadControl): each reads its value from its device's current or previous state.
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

        /// <summary>The child control of that name ("x", "up" ...), if the control has one.</summary>
        internal virtual InputControl Child(string childName) => null;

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

        public TValue value => ReadValue();
        public TValue ReadValue() => _read(false);
        public TValue ReadValueFromPreviousFrame() => _read(true);
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name, InputDevice device, Func<bool, float> read) : base(name, device, read) { }
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>The value at which the button counts as pressed (the Input System's default press point).</summary>
        public float pressPoint = 0.5f;

        public ButtonControl(string name, InputDevice device, Func<bool, float> read) : base(name, device, read) { }

        public bool isPressed => ReadValue() >= pressPoint;
        public bool wasPressedThisFrame => isPressed && ReadValueFromPreviousFrame() < pressPoint;
        public bool wasReleasedThisFrame => !isPressed && ReadValueFromPreviousFrame() >= pressPoint;
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key, InputDevice device, Func<bool, float> read) : base(KeyName(key), device, read)
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        private static string KeyName(Key key)
        {
            string text = key.ToString();
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name, InputDevice device, Func<bool, Vector2> read) : base(name, device, read)
        {
            x = new AxisControl("x", device, previous => read(previous).x);
            y = new AxisControl("y", device, previous => read(previous).y);
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        internal override InputControl Child(string childName) => childName == "x" ? x : childName == "y" ? y : null;
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name, InputDevice device, Func<bool, Vector2> read) : base(name, device, read)
        {
            up = new ButtonControl("up", device, previous => Mathf.Clamp01(read(previous).y));
            down = new ButtonControl("down", device, previous => Mathf.Clamp01(-read(previous).y));
            left = new ButtonControl("left", device, previous => Mathf.Clamp01(-read(previous).x));
            right = new ButtonControl("right", device, previous => Mathf.Clamp01(read(previous).x));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal override InputControl Child(string childName) => childName switch
        {
            "up" => up,
            "down" => down,
            "left" => left,
            "right" => right,
            _ => base.Child(childName),
        };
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

        internal override InputControl Child(string childName) => childName switch
        {
            "up" => up,
            "down" => down,
            "left" => left,
            "right" => right,
            _ => base.Child(childName),
        };

        /// <summary>The d-pad's direction from its four buttons; a diagonal is normalized.</summary>
        internal static Vector2 Vector(bool up, bool down, bool left, bool right)
        {
            var v = new Vector2((right ? 1f : 0f) - (left ? 1f : 0f), (up ? 1f : 0f) - (down ? 1f : 0f));
            return v.x != 0f && v.y != 0f ? v.normalized : v;
        }
    }
}
