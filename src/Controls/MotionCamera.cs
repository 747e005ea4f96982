using UnityEngine;

namespace SBGVR.Controls
{
    /// <summary>
    /// Lets you turn the golf camera while aiming a shot, by turning or moving the controller.
    /// </summary>
    internal sealed class MotionCamera : MonoBehaviour
    {
        /// <summary>How far the controller can wander, in meters and degrees, before it applies anything.</summary>
        const float RotationDeadZone = 1.0f;
        /// <summary>
        /// In meters of sideways travel. RotationDeadZone is in degrees.
        /// </summary>
        const float MovementDeadZone = 0.01f; // meters

        /// <summary>The aim and the hands the camera started from, taken again whenever you stop aiming.</summary>
        bool _hasReference;
        Vector3 _referencePosition;
        Vector3 _referenceForward;
        float _referencePitch;

        /// <summary>How far the camera has been turned so far, which is what gets unwound before re-aiming.</summary>
        float _appliedYaw;
        float _appliedPitch;

        /// <summary>Below this many degrees either way, a swing's camera turn isn't logged.</summary>
        const float LogThreshold = 0.5f;

        /// <summary>
        /// Being re-enabled then takes a fresh reference instead of measuring from a stale one.
        /// </summary>
        void OnDisable()
        {
            Reset();
        }

        void Update()
        {
            var golfer = LocalAimingGolfer();
            if (golfer == null || golfer.IsSwinging)
            {
                // This has to come before Reset, which clears the turn that gets logged. Once a
                // swing starts, the motion stops. The camera keeps the turn it already has, and
                // the next aim takes a new reference.
                LogSwing();
                Reset();
                return;
            }

            // The reference and the applied turn are kept, so aiming carries on once the
            // transition ends.
            if (CameraModuleController.IsTransitioning) return;

            OrbitCameraModule orbit = null;
            FirstPersonCameraModule firstPerson = null;
            switch (CameraModuleController.CurrentModuleType)
            {
                case CameraModuleType.Orbit:
                    if (!CameraModuleController.TryGetOrbitModule(out orbit) || orbit == null) return;
                    break;
                case CameraModuleType.FirstPerson:
                    if (!CameraModuleController.TryGetFirstPersonModule(out firstPerson)
                        || !View.FirstPersonView.Shows(firstPerson)) return;
                    break;
                default:
                    return; // a lead-in or a victory lap decides its own angle
            }

            if (!ControllerAim.TryGetControllerPose(out var controllerPosition, out var controllerRotation)) return;

            var forward = controllerRotation * Vector3.forward;
            // The first tracked frame only records where the controller started. The camera isn't
            // turned until the next frame.
            if (!_hasReference)
            {
                _hasReference = true;
                _referencePosition = controllerPosition;
                _referenceForward = AimAngles.Horizontal(forward);
                _referencePitch = AimAngles.TiltOf(forward);
                _appliedYaw = 0;
                _appliedPitch = 0;
                return;
            }

            float strength = Settings.MotionCameraStrength.Value;

            // How far the controller has turned about the vertical axis since aiming started, plus how far
            // it has moved sideways across that first aim.
            var wander = Vector3.SignedAngle(_referenceForward, AimAngles.Horizontal(forward), Vector3.up);
            // A horizontal direction at right angles to the first aim, pointing to its right. For
            // an aim along +z it is +x, so moving the controller right gives a positive value
            // across it.
            var right = Vector3.Cross(Vector3.up, _referenceForward);
            float across = Vector3.Dot(controllerPosition - _referencePosition, right);

            float maxYaw = Settings.MotionCameraMaxYaw.Value;
            // With strength 1 and movement 1, turning 5° and moving 0.05 m right gives (5 - 1) * 1
            // + (0.05 - 0.01) * 10 * 1 = 4.4°. The result is then clamped to plus or minus maxYaw.
            float yaw = Mathf.Clamp(
                DeadZone(wander, RotationDeadZone) * strength
                + DeadZone(across, MovementDeadZone) * 10.0f * Settings.MotionCameraMovement.Value,
                -maxYaw,
                maxYaw);

            // How far the controller has tilted up or down since aiming started.
            float tilting = Mathf.DeltaAngle(_referencePitch, AimAngles.TiltOf(forward));
            // DeltaAngle wraps the difference into -180..180, so tilting across the wrap-around
            // doesn't jump by 360°.
            float maxPitch = Settings.MotionCameraMaxPitch.Value;
            float pitch = Mathf.Clamp(DeadZone(tilting, RotationDeadZone) * strength, -maxPitch, maxPitch);

            // First person only turns sideways.
            if (firstPerson != null) pitch = 0.0f;

            // Measured against what this component has already applied, not against the camera's
            // current angle.
            var sideways = yaw - _appliedYaw;
            var upwards = pitch - _appliedPitch;

            // Only the change since the last frame is applied, so the camera keeps whatever else turned it.
            if (orbit != null)
            {
                if (sideways != 0.0f) orbit.SetYaw(orbit.Yaw + sideways);
                if (upwards != 0.0f) orbit.SetPitch(orbit.Pitch - upwards); // up is negative pitch
            }
            else if (sideways != 0.0f)
            {
                firstPerson.SetYaw(firstPerson.Yaw + sideways);
            }

            // Stored after applying, so the next frame only adds the difference.
            _appliedYaw = yaw;
            _appliedPitch = pitch;
        }

        /// <summary>The local golfer, but only while they're aiming with the controllers.</summary>
        static PlayerGolfer LocalAimingGolfer()
        {
            if (!VrState.IsRunning || !Settings.MotionControls.Value || !Settings.MotionCamera.Value) return null;
            if (!MotionControls.InUse) return null; // a mouse and keyboard can't be thrown

            var info = GameManager.LocalPlayerInfo;
            var golfer = info != null ? info.AsGolfer : null;
            if (golfer == null) return null;

            // Only while a swing is being aimed, charged or made.
            if (!golfer.IsAimingSwing && !golfer.IsChargingSwing && !golfer.IsSwinging) return null;

            return golfer;
        }

        /// <summary>Logs how far the camera was turned while aiming the swing that just ended, for diagnostics.</summary>
        void LogSwing()
        {
            if (!_hasReference || !Settings.DiagnosticsEnabled.Value) return;

            // Only once it has turned a noticeable amount.
            if (Mathf.Abs(_appliedYaw) < LogThreshold && Mathf.Abs(_appliedPitch) < LogThreshold) return;

            Plugin.Log.LogInfo(
                $"Motion camera: turned the camera {_appliedYaw:+0.0;-0.0;0}° sideways and "
                + $"{_appliedPitch:+0.0;-0.0;0}° up while aiming.");
        }

        void Reset()
        {
            _hasReference = false;
            _appliedYaw = 0;
            _appliedPitch = 0;
        }

        /// <summary>Zero inside the dead zone and measured from its edge outside it, so resting the controller doesn't drift the camera.</summary>
        static float DeadZone(float value, float deadZone)
        {
            // With a dead zone of 1, 0.8 gives 0 and -3 gives -2. The output starts from 0 at the
            // edge instead of jumping to 1.
            return Mathf.Abs(value) <= deadZone ? 0.0f : value - Mathf.Sign(value) * deadZone;
        }
    }
}
