using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.XR;
using Uuvr.VrCamera;

namespace SBGVR.Comfort
{
    /// <summary>
    /// On the recenter key, sets the direction the viewer faces now as the new front: the
    /// yaw offset is stacked on the camera's neutral rotation.
    /// </summary>
    internal sealed class Recenter : MonoBehaviour
    {
        private void OnEnable()
        {
            VrState.Changed += OnVrChanged;
        }

        private void OnDisable()
        {
            VrState.Changed -= OnVrChanged;
        }

        /// <summary>
        /// Leaving VR drops the offset, so the next session starts unturned.
        /// </summary>
        private static void OnVrChanged(bool running)
        {
            // the offset belongs to the running VR session
            if (!running)
            {
                VrCameraOffset.RecenterRotation = Quaternion.identity;
            }
        }

        private void Update()
        {
            if (!VrState.IsRunning)
            {
                return;
            }
            Key key = Settings.RecenterKey.Value;
            if (key == Key.None)
            {
                return;
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            KeyControl control = keyboard[key];
            if (control == null || !control.wasPressedThisFrame)
            {
                return;
            }
            // the yaw is taken in the tracking space, not in the world
            Quaternion hmd = InputTracking.GetLocalRotation(XRNode.CenterEye);
            float yaw = hmd.eulerAngles.y;
            // Only yaw is cancelled. Pitch and roll stay with the headset.
            VrCameraOffset.RecenterRotation = Quaternion.Euler(0f, -yaw, 0f);
            // DeltaAngle maps the turn into -180..180. A yaw of 300° logs 60.
            Plugin.Log.LogInfo($"View recentred (turned {Mathf.DeltaAngle(0f, -yaw):0} degrees).");
        }
    }
}
