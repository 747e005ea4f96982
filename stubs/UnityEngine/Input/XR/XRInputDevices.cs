// Stand-in for Unity's XR input (UnityEngine.XR: InputDevices, InputDevice, InputFeatureUsage, CommonUsages, XRNode,
// InputTracking): a headset is a list of tracked devices, each with a name, manufacturer, characteristics and
// feature values. The host plugs devices in with InputDevices.Connect and sets values with SetFeatureValue.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1 << 0,
        Camera = 1 << 1,
        HeldInHand = 1 << 2,
        HandTracking = 1 << 3,
        EyeTracking = 1 << 4,
        TrackedDevice = 1 << 5,
        Controller = 1 << 6,
        TrackingReference = 1 << 7,
        Left = 1 << 8,
        Right = 1 << 9,
        Simulated6DOF = 1 << 10,
    }

    public enum XRNode
    {
        LeftEye,
        RightEye,
        CenterEye,
        Head,
        LeftHand,
        RightHand,
        GameController,
        TrackingReference,
        HardwareTracker,
    }

    /// <summary>A feature a device reports: its name and the type of its value.</summary>
    public struct InputFeatureUsage : IEquatable<InputFeatureUsage>
    {
        internal InputFeatureUsage(string name, Type type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public Type type { get; }

        public bool Equals(InputFeatureUsage other) => name == other.name && type == other.type;
        public override bool Equals(object obj) => obj is InputFeatureUsage other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(name, type);
        public static bool operator ==(InputFeatureUsage a, InputFeatureUsage b) => a.Equals(b);
        public static bool operator !=(InputFeatureUsage a, InputFeatureUsage b) => !a.Equals(b);
        public override string ToString() => name;
    }

    public struct InputFeatureUsage<T> : IEquatable<InputFeatureUsage<T>>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }

        public string name { get; set; }

        public static explicit operator InputFeatureUsage(InputFeatureUsage<T> usage) => new InputFeatureUsage(usage.name, typeof(T));

        public bool Equals(InputFeatureUsage<T> other) => name == other.name;
        public override bool Equals(object obj) => obj is InputFeatureUsage<T> other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(InputFeatureUsage<T> a, InputFeatureUsage<T> b) => a.Equals(b);
        public static bool operator !=(InputFeatureUsage<T> a, InputFeatureUsage<T> b) => !a.Equals(b);
        public override string ToString() => name;
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<bool> secondary2DAxisClick = new InputFeatureUsage<bool>("Secondary2DAxisClick");
        public static readonly InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static readonly InputFeatureUsage<Vector2> secondary2DAxis = new InputFeatureUsage<Vector2>("Secondary2DAxis");
        public static readonly InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static readonly InputFeatureUsage<Vector3> centerEyePosition = new InputFeatureUsage<Vector3>("CenterEyePosition");
        public static readonly InputFeatureUsage<Quaternion> centerEyeRotation = new InputFeatureUsage<Quaternion>("CenterEyeRotation");
    }

    /// <summary>A handle to a tracked device; it stays valid until the device is disconnected.</summary>
    public struct InputDevice : IEquatable<InputDevice>
    {
        private readonly ulong m_DeviceId;

        internal InputDevice(ulong deviceId) { m_DeviceId = deviceId; }

        private InputDevices.Tracked Tracked => InputDevices.Find(m_DeviceId);

        public bool isValid => Tracked != null;
        public string name => Tracked?.name;
        public string manufacturer => Tracked?.manufacturer;
        public string serialNumber => Tracked?.serialNumber;
        public InputDeviceCharacteristics characteristics => Tracked?.characteristics ?? InputDeviceCharacteristics.None;

        public bool TryGetFeatureUsages(List<InputFeatureUsage> featureUsages)
        {
            if (featureUsages == null) throw new ArgumentNullException(nameof(featureUsages));
            var tracked = Tracked;
            if (tracked == null) return false;
            featureUsages.Clear();
            foreach (var feature in tracked.features) featureUsages.Add(new InputFeatureUsage(feature.Key, feature.Value.GetType()));
            return true;
        }

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<uint> usage, out uint value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage.name, out value);

        private bool TryGet<T>(string usage, out T value)
        {
            if (usage != null && Tracked is { } tracked && tracked.features.TryGetValue(usage, out object stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>Host: sets a feature's value, adding the feature to the device if it had none of that name.</summary>
        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) where T : struct
        {
            var tracked = Tracked ?? throw new InvalidOperationException("The XR device is not connected.");
            tracked.features[usage.name] = value;
        }

        /// <summary>Host: takes a feature away from the device.</summary>
        public bool RemoveFeature(string usageName) => Tracked?.features.Remove(usageName) ?? false;

        public bool Equals(InputDevice other) => m_DeviceId == other.m_DeviceId;
        public override bool Equals(object obj) => obj is InputDevice other && Equals(other);
        public override int GetHashCode() => m_DeviceId.GetHashCode();
        public static bool operator ==(InputDevice a, InputDevice b) => a.m_DeviceId == b.m_DeviceId;
        public static bool operator !=(InputDevice a, InputDevice b) => a.m_DeviceId != b.m_DeviceId;
        public override string ToString() => isValid ? $"{name} ({characteristics})" : "(invalid XR device)";
    }

    public static class InputDevices
    {
        internal sealed class Tracked
        {
            public ulong id;
            public string name, manufacturer, serialNumber;
            public InputDeviceCharacteristics characteristics;
            public readonly Dictionary<string, object> features = new Dictionary<string, object>();
        }

        private static readonly List<Tracked> s_Connected = new List<Tracked>();
        private static ulong s_NextId = 1;

        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;

        internal static Tracked Find(ulong id)
        {
            if (id == 0) return null;
            foreach (var tracked in s_Connected)
                if (tracked.id == id) return tracked;
            return null;
        }

        /// <summary>Host: plugs in a tracked device; it is listed after the devices already connected.</summary>
        public static InputDevice Connect(string name, string manufacturer, InputDeviceCharacteristics characteristics,
            string serialNumber = "")
        {
            var tracked = new Tracked
            {
                id = s_NextId++, name = name, manufacturer = manufacturer, serialNumber = serialNumber,
                characteristics = characteristics,
            };
            s_Connected.Add(tracked);
            var device = new InputDevice(tracked.id);
            deviceConnected?.Invoke(device);
            return device;
        }

        /// <summary>Host: unplugs the device; its handles then read as invalid.</summary>
        public static void Disconnect(InputDevice device)
        {
            var tracked = s_Connected.Find(t => new InputDevice(t.id) == device);
            if (tracked == null) return;
            s_Connected.Remove(tracked);
            deviceDisconnected?.Invoke(device);
        }

        public static void GetDevices(List<InputDevice> inputDevices) =>
            Fill(inputDevices, _ => true);

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices) =>
            Fill(inputDevices, t => (t.characteristics & desiredCharacteristics) == desiredCharacteristics);

        public static void GetDevicesAtXRNode(XRNode node, List<InputDevice> inputDevices) =>
            Fill(inputDevices, t => IsAt(t.characteristics, node));

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            foreach (var tracked in s_Connected)
                if (IsAt(tracked.characteristics, node)) return new InputDevice(tracked.id);
            return default;
        }

        private static void Fill(List<InputDevice> inputDevices, Predicate<Tracked> match)
        {
            if (inputDevices == null) throw new ArgumentNullException(nameof(inputDevices));
            inputDevices.Clear();
            foreach (var tracked in s_Connected)
                if (match(tracked)) inputDevices.Add(new InputDevice(tracked.id));
        }

        /// <summary>Which node a device stands at, by its characteristics.</summary>
        private static bool IsAt(InputDeviceCharacteristics c, XRNode node)
        {
            bool Has(InputDeviceCharacteristics flags) => (c & flags) == flags;
            bool hand = Has(InputDeviceCharacteristics.HeldInHand) || Has(InputDeviceCharacteristics.Controller);
            switch (node)
            {
                case XRNode.Head:
                case XRNode.CenterEye:
                case XRNode.LeftEye:
                case XRNode.RightEye:
                    return Has(InputDeviceCharacteristics.HeadMounted);
                case XRNode.LeftHand: return hand && Has(InputDeviceCharacteristics.Left);
                case XRNode.RightHand: return hand && Has(InputDeviceCharacteristics.Right);
                case XRNode.GameController: return Has(InputDeviceCharacteristics.Controller);
                case XRNode.TrackingReference: return Has(InputDeviceCharacteristics.TrackingReference);
                case XRNode.HardwareTracker:
                    return Has(InputDeviceCharacteristics.TrackedDevice) && !hand && !Has(InputDeviceCharacteristics.HeadMounted);
                default: return false;
            }
        }
    }

    /// <summary>The pose of a node in tracking space, read from the device at that node.</summary>
    public static class InputTracking
    {
        public static Vector3 GetLocalPosition(XRNode node)
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            if (node == XRNode.CenterEye && device.TryGetFeatureValue(CommonUsages.centerEyePosition, out Vector3 eye)) return eye;
            return device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 position) ? position : Vector3.zero;
        }

        public static Quaternion GetLocalRotation(XRNode node)
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            if (node == XRNode.CenterEye && device.TryGetFeatureValue(CommonUsages.centerEyeRotation, out Quaternion eye)) return eye;
            return device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion rotation) ? rotation : Quaternion.identity;
        }
    }
}
