// Stand-in for Unity's Input System actions (UnityEngine.InputSystem.InputAction): an action bound to control paths
// such as "<Gamepad>/rightStick", whose value is read from the most actuated bound control of the added devices.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
    }

    public class InputAction
    {
        private readonly List<string> _bindings = new List<string>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(binding);
        }

        public string name { get; }
        public bool enabled { get; private set; }

        public void AddBinding(string path) => _bindings.Add(path);
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>The controls the bindings resolve to on the devices added now.</summary>
        public IReadOnlyList<InputControl> controls
        {
            get
            {
                var found = new List<InputControl>();
                foreach (string binding in _bindings)
                {
                    // "<Layout>/control": the layout is the device's class or one it derives from.
                    int close = binding.IndexOf('>');
                    if (!binding.StartsWith("<") || close < 0 || close + 2 > binding.Length) continue;
                    string layout = binding.Substring(1, close - 1);
                    string path = binding.Substring(close + 2);
                    foreach (var device in InputSystem.devices)
                    {
                        if (!IsLayout(device.GetType(), layout)) continue;
                        var control = device.TryGetChildControl(path);
                        if (control != null) found.Add(control);
                    }
                }
                return found;
            }
        }

        /// <summary>The value of the most actuated bound control, or default while disabled or unbound.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object best = null;
            float bestActuation = -1f;
            foreach (var control in controls)
            {
                object value = control.ReadValueAsObject();
                if (!(value is TValue))
                    throw new InvalidOperationException($"Cannot read a {typeof(TValue).Name} from {control.path}, a {value.GetType().Name} control.");
                float actuation = value is Vector2 v ? v.magnitude : value is float f ? Mathf.Abs(f) : 0f;
                if (actuation > bestActuation)
                {
                    best = value;
                    bestActuation = actuation;
                }
            }
            return best is TValue result ? result : default;
        }

        private static bool IsLayout(Type type, string layout)
        {
            for (; type != null && type != typeof(object); type = type.BaseType)
                if (string.Equals(type.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public override string ToString() => name;
    }
}
