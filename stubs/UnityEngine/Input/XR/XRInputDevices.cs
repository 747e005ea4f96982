// Stand-in for Unity's XR input (UnityEngine.XR: InputDevices, InputDevice, InputFeatureUsage, CommonUsages, XRNode,
// InputTracking): a headset is a list of tracked devices, each with a name, manufacturer, characteristics and
// feature values. The host plugs devices in with InputDevices.Connect and sets values with SetFeatureValue.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    /// <summary>
    /// Keeps the connected tracked devices in a static list of records, each holding an id and a
    /// dictionary from usage name to boxed value. An InputDevice holds only the id, so every read
    /// looks the record up again; after Disconnect, or for a default handle (id 0, never issued
    /// since ids start at 1), reads give invalid, null or default values and SetFeatureValue
    /// throws. A feature read succeeds only when a value of exactly the requested type is stored
    /// under the usage's name. GetDevicesWithCharacteristics keeps devices that have every
    /// requested flag. InputTracking reads the first head-mounted device and prefers centre-eye
    /// features for CenterEye.
    /// </summary>
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1 << 0,
        HeldInHand = 1 << 2,
        TrackedDevice = 1 << 5,
        Controller = 1 << 6,
        Left = 1 << 8,
        Right = 1 << 9,
    }

    /// <summary>The nodes the code reads; both are at the head-mounted device.</summary>
    public enum XRNode
    {
        CenterEye = 2,
        Head = 3,
    }

    /// <summary>A feature a device reports: its name and the type of its value.</summary>
    public struct InputFeatureUsage
    {
        internal InputFeatureUsage(string name, Type type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        /// <summary>
        /// Here this is the System.Type of the stored value, where Unity gives an InputFeatureType
        /// enum value.
        /// </summary>
        public Type type { get; }
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<bool> secondary2DAxisClick = new InputFeatureUsage<bool>("Secondary2DAxisClick");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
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

        internal InputDevices.Tracked Tracked => InputDevices.Find(m_DeviceId);

        public bool isValid => Tracked != null;
        public string name => Tracked?.name;
        public string manufacturer => Tracked?.manufacturer;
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

        public bool Equals(InputDevice other) => m_DeviceId == other.m_DeviceId;
        public override bool Equals(object obj) => obj is InputDevice other && Equals(other);
        public override int GetHashCode() => m_DeviceId.GetHashCode();
        public static bool operator ==(InputDevice a, InputDevice b) => a.m_DeviceId == b.m_DeviceId;
        public static bool operator !=(InputDevice a, InputDevice b) => a.m_DeviceId != b.m_DeviceId;
    }

    public static class InputDevices
    {
        internal sealed class Tracked
        {
            public ulong id;
            public string name, manufacturer;
            public InputDeviceCharacteristics characteristics;
            public readonly Dictionary<string, object> features = new Dictionary<string, object>();
        }

        private static readonly List<Tracked> s_Connected = new List<Tracked>();
        private static ulong s_NextId = 1;

        internal static Tracked Find(ulong id) => s_Connected.Find(tracked => tracked.id == id);

        /// <summary>Host: plugs in a tracked device; it is listed after the devices already connected.</summary>
        public static InputDevice Connect(string name, string manufacturer, InputDeviceCharacteristics characteristics)
        {
            var tracked = new Tracked { id = s_NextId++, name = name, manufacturer = manufacturer, characteristics = characteristics };
            s_Connected.Add(tracked);
            return new InputDevice(tracked.id);
        }

        /// <summary>Host: unplugs the device; its handles then read as invalid.</summary>
        public static void Disconnect(InputDevice device)
        {
            if (device.Tracked is { } tracked) s_Connected.Remove(tracked);
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            if (inputDevices == null) throw new ArgumentNullException(nameof(inputDevices));
            inputDevices.Clear();
            foreach (var tracked in s_Connected)
                if ((tracked.characteristics & desiredCharacteristics) == desiredCharacteristics)
                    inputDevices.Add(new InputDevice(tracked.id));
        }

        /// <summary>The first connected head-mounted device (the head and centre eye nodes are both on it), or an
        /// invalid device.</summary>
        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            var tracked = s_Connected.Find(t => (t.characteristics & InputDeviceCharacteristics.HeadMounted) != 0);
            return tracked != null ? new InputDevice(tracked.id) : default;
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
