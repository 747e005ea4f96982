// Stand-in for UUVR's VR camera: the camera that follows the headset, and the tracking frame it sits in.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using TrackingMode = Uuvr.ModConfiguration.CameraTrackingMode;

namespace Uuvr.VrCamera
{
    /// <summary>
    /// Relative tracking: a camera of its own ("VrCamera") under a <see cref="VrCameraOffset"/> below the game's
    /// camera, posed at the headset's centre eye. Direct tracking: this component sits on the game's camera and
    /// turns it by the headset's rotation on top of the rotation the game gives it. Late in the frame and before
    /// rendering it takes the headset's current pose.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class VrCamera : MonoBehaviour
    {
        private static readonly List<VrCamera> Enabled = new List<VrCamera>();

        /// <summary>While true, the view keeps to the game camera: the headset neither turns nor moves it.</summary>
        public static bool LookWhereGameCameraLooks { get; set; }

        /// <summary>The enabled VR camera whose camera has the highest depth, or null.</summary>
        public static VrCamera HighestDepthVrCamera
        {
            get
            {
                VrCamera best = null;
                foreach (VrCamera vr in Enabled)
                    if (vr != null && vr.Camera != null && (best == null || vr.Camera.depth > best.Camera.depth))
                        best = vr;
                return best;
            }
        }

        /// <summary>The game's camera this VR camera belongs to.</summary>
        public Camera ParentCamera { get; private set; }

        /// <summary>The camera that draws into the headset (in direct tracking, the game's camera itself).</summary>
        public Camera Camera { get; private set; }

        public TrackingMode TrackingMode { get; private set; }

        private VrCameraOffset _offset;
        private StereoTargetEyeMask _parentEye;
        private Quaternion _gameRotation;
        private Quaternion _appliedRotation;
        private bool _applied;

        internal static VrCamera Create(Camera parent, TrackingMode mode)
        {
            VrCamera vr;
            if (mode == TrackingMode.Direct)
            {
                vr = parent.gameObject.AddComponent<VrCamera>();
                vr.Camera = parent;
            }
            else
            {
                var offset = new GameObject("VrCameraOffset");
                offset.transform.SetParent(parent.transform, false);
                var cameraObject = new GameObject("VrCamera");
                cameraObject.transform.SetParent(offset.transform, false);
                Camera camera = cameraObject.AddComponent<Camera>();
                camera.depth = parent.depth;
                camera.nearClipPlane = parent.nearClipPlane;
                camera.farClipPlane = parent.farClipPlane;
                camera.fieldOfView = parent.fieldOfView;
                camera.clearFlags = parent.clearFlags;
                camera.backgroundColor = parent.backgroundColor;
                camera.cullingMask = parent.cullingMask | (1 << LayerHelper.GetVrUiLayer());
                camera.stereoTargetEye = StereoTargetEyeMask.Both;
                vr = cameraObject.AddComponent<VrCamera>();
                vr.Camera = camera;
                vr._offset = offset.AddComponent<VrCameraOffset>();
                // The game's camera now draws only to the flat screen.
                vr._parentEye = parent.stereoTargetEye;
                parent.stereoTargetEye = StereoTargetEyeMask.None;
            }

            vr.ParentCamera = parent;
            vr.TrackingMode = mode;
            vr.UpdatePose();
            return vr;
        }

        /// <summary>Takes the rig off the game's camera (at once for the lookups, destroyed at the end of the frame).</summary>
        internal void Remove()
        {
            enabled = false;
            if (TrackingMode == TrackingMode.Direct)
            {
                if (_applied && ParentCamera != null) ParentCamera.transform.localRotation = _gameRotation;
                Destroy(this);
                return;
            }

            if (ParentCamera != null) ParentCamera.stereoTargetEye = _parentEye;
            if (_offset != null) Destroy(_offset.gameObject);
        }

        /// <summary>The tracking space in the world: where the headset's local pose is measured from.</summary>
        public void GetTrackingFrame(out Vector3 position, out Quaternion rotation)
        {
            if (TrackingMode == TrackingMode.Direct || _offset == null)
            {
                Transform parent = ParentCamera.transform;
                position = parent.position;
                rotation = parent.rotation * Quaternion.Inverse(InputTracking.GetLocalRotation(XRNode.CenterEye));
                return;
            }

            position = _offset.transform.position;
            rotation = _offset.transform.rotation;
        }

        private void OnEnable()
        {
            Enabled.Add(this);
            Application.onBeforeRender += UpdatePose;
        }

        private void OnDisable()
        {
            Enabled.Remove(this);
            Application.onBeforeRender -= UpdatePose;
        }

        private void LateUpdate() => UpdatePose();

        private void UpdatePose()
        {
            if (ParentCamera == null) return;
            Quaternion head = InputTracking.GetLocalRotation(XRNode.CenterEye);
            if (TrackingMode == TrackingMode.Direct)
            {
                // A rotation other than the one applied last is the game's own: the headset goes on top of it.
                Transform t = transform;
                if (!_applied || t.localRotation != _appliedRotation) _gameRotation = t.localRotation;
                _appliedRotation = LookWhereGameCameraLooks ? _gameRotation : _gameRotation * VrCameraOffset.RecenterRotation * head;
                t.localRotation = _appliedRotation;
                _applied = true;
                return;
            }

            _offset.Apply();
            if (LookWhereGameCameraLooks)
            {
                Transform parent = ParentCamera.transform;
                transform.SetPositionAndRotation(parent.position, parent.rotation);
                return;
            }

            transform.localPosition = InputTracking.GetLocalPosition(XRNode.CenterEye);
            transform.localRotation = head;
        }
    }

    /// <summary>The tracking frame under the game's camera; its rotation is the recenter offset.</summary>
    public class VrCameraOffset : MonoBehaviour
    {
        /// <summary>Turns the tracking space; identity = the headset's own forward is the game camera's forward.</summary>
        public static Quaternion RecenterRotation { get; set; } = Quaternion.identity;

        internal void Apply()
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = RecenterRotation;
        }

        private void LateUpdate() => Apply();
    }
}
