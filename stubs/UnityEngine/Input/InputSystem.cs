// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the device list and the update that the
// engine loop runs, which fires onBeforeUpdate and then applies the queued state events to their devices.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        private static readonly List<(InputDevice device, IInputStateTypeInfo state)> s_Events =
            new List<(InputDevice, IInputStateTypeInfo)>();
        private static int s_NextDeviceId = 1;

        public static event Action onBeforeUpdate;

        /// <summary>The devices added and not yet removed, in the order they were added.</summary>
        public static IReadOnlyList<InputDevice> devices => s_Devices;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.name = string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name;
            device.deviceId = s_NextDeviceId++;
            device.added = true;
            device.enabled = true;
            s_Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!s_Devices.Remove(device)) throw new InvalidOperationException($"Device '{device.name}' is not added.");
            device.added = false;
            // Events still queued for the device go with it.
            s_Events.RemoveAll(e => e.device == device);
            device.Removed();
        }

        /// <summary>Queues a new state for the device; it is applied in the next input update (the next frame,
        /// or this one when queued from onBeforeUpdate).</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Device '{device.name}' has not been added.");
            if (!device.Accepts(state))
                throw new ArgumentException($"A {typeof(TState).Name} can't be sent to the {device.GetType().Name} '{device.name}'.");
            s_Events.Add((device, state));
        }

        /// <summary>Run by the engine loop once a frame: onBeforeUpdate, then the queued state events.</summary>
        internal static void RunUpdate()
        {
            InputState.currentUpdateType = InputUpdateType.Dynamic;
            onBeforeUpdate?.Invoke();

            // What the controls read as "last frame" is the state before this update's events.
            foreach (var device in s_Devices) device.BeginUpdate();

            var events = s_Events.ToArray();
            s_Events.Clear();
            foreach (var (device, state) in events)
            {
                device.Apply(state);
                device.MakeCurrent();
            }
        }
    }
}
