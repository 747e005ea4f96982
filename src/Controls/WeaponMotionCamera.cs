using System;
using HarmonyLib;
using UnityEngine;
using SBGVR.View;

namespace SBGVR.Controls
{
    /// <summary>
    /// While an item is aimed with motion controls, turns the third-person, first-person or
    /// railgun scope camera with the controller's heading and tilt, and eases the pitch back
    /// to where it was once the item comes down.
    /// </summary>
    internal sealed class WeaponMotionCamera : MonoBehaviour
    {
        /// <summary>
        /// Which camera is turned: the orbit module's, the first-person pitch this class keeps, or
        /// the first-person module's own angles when the railgun scope is used.
        /// </summary>
        private enum CameraView
        {
            None,
            ThirdPerson,
            FirstPerson,
            RailgunScope
        }

        /// <summary>
        /// Resolved in Awake. If either field is not found, the component disables itself, so
        /// Update never reads a null accessor.
        /// </summary>
        private static AccessTools.FieldRef<OrbitCameraModule, bool> _yawLocked;
        private static AccessTools.FieldRef<FirstPersonCameraModule, float> _firstPersonMaxPitch;
        private static bool _steering;
        /// <summary>
        /// Frame of the last steered Update. With -1, IsSteering stays false until the first
        /// steered frame.
        /// </summary>
        private static int _steeringFrame = -1;
        private static CameraView _steeringView;
        internal static bool SteersFirstPerson => IsSteering && _steeringView == CameraView.FirstPerson;

        // the pitch applied to the first-person view while it is steered; it goes back to
        // level once the steering is over.
        internal static float FirstPersonPitch { get; private set; }

        /// <summary>
        /// Counts for this frame and the next only. If Update stops running without calling
        /// StopSteering, the static flag goes stale after one frame and readers such as
        /// TryGetCameraAim stop trusting it.
        /// </summary>
        private static bool IsSteering =>
            _steering && Time.frameCount - _steeringFrame <= 1;

        // a filter that lets fast motion through with little lag and removes jitter when
        // the hand is still (1€ filter).
        private struct OneEuroFilter
        {
            private const float MinCutoff = 1f; // Hz: low = more removal at standstill
            private const float Beta = 0.04f;   // speeding up raises the cutoff
            private const float SpeedCutoff = 1f;
            private bool _primed;
            private float _value;
            private float _speed;

            internal void Reset() => _primed = false;

            internal float Filter(float value, float dt)
            {
                // The first sample, or a zero or negative frame time, seeds the filter with the
                // raw value instead of dividing by dt.
                if (!_primed || dt <= 0f)
                {
                    _primed = true;
                    _value = value;
                    _speed = 0f;
                    return value;
                }
                // The speed is smoothed at a fixed 1 Hz cutoff before it sets the value's cutoff.
                _speed += Alpha(SpeedCutoff, dt) * ((value - _value) / dt - _speed);
                // The cutoff rises with speed. At 100°/s it is 1 + 0.04 × 100 = 5 Hz, and at 90
                // fps alpha is about 0.26 instead of about 0.065 at standstill.
                _value += Alpha(MinCutoff + Beta * Mathf.Abs(_speed), dt) * (value - _value);
                return _value;
            }

            private static float Alpha(float cutoff, float dt)
            {
                // Alpha = 2π·fc·dt / (2π·fc·dt + 1). It stays below 1, so the value never
                // overshoots the sample.
                float transitionTime = 2f * Mathf.PI * cutoff * dt;
                return transitionTime / (transitionTime + 1f);
            }
        }

        private OneEuroFilter _yawFilter;
        private OneEuroFilter _tiltFilter;

        private CameraView _view;
        private Vector3 _referenceForward;
        private float _appliedYaw;
        private float _referenceTilt;
        private float _appliedTilt;
        // the heading unwrapped continuously, so crossing the +-180 wrap of SignedAngle
        // does not jump
        private float _rawYaw;
        private float _lastWrappedYaw;

        // the aim is moved onto where the hand points over the first moments after the
        // item comes out, so the camera does not lurch.
        private float _acquireYaw;
        private float _acquirePitch;
        private float _acquireTime;
        private float _acquireApplied;

        private bool _wasUsing;

        private float _sensitivity = 1f;

        private CameraView _keptView;
        private float _keptPitch;

        private const float RestoreSeconds = 0.12f; // unscaled, exponential approach
        private const float AcquireSeconds = 0.15f; // unscaled, eased in after the item comes out
        private const float RestoreSnapDegrees = 0.05f;

        private bool _restoring;

        private void Awake()
        {
            try
            {
                _yawLocked = AccessTools.FieldRefAccess<OrbitCameraModule, bool>("yawLockedToSubjectForward");
                _firstPersonMaxPitch = AccessTools.FieldRefAccess<FirstPersonCameraModule, float>("maxPitch");
            }
            catch (Exception ex)
            {
                // Logged once, and the feature stays off for the rest of the run.
                Plugin.Log.LogError("[FAILED] Motion camera for weapons: " + ex.GetBaseException().Message + ". It's off.");
                enabled = false;
            }
        }

        private void OnDisable()
        {
            // Order matters: StopSteering marks a kept pitch for restoring, so FinishRestoreNow
            // then puts it back at once instead of leaving the camera tilted.
            StopSteering();
            FinishRestoreNow();
        }

        // the aim of the camera being steered, if any
        internal static bool TryGetCameraAim(out Quaternion rotation)
        {
            rotation = Quaternion.identity;
            if (!IsSteering)
            {
                return false;
            }
            switch (_steeringView)
            {
                case CameraView.ThirdPerson:
                {
                    // read the module itself, so everything turned this frame is in it
                    if (!CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit)
                        || orbit == null)
                    {
                        return false;
                    }
                    rotation = Quaternion.Euler(orbit.Pitch, orbit.Yaw, 0f);
                    return true;
                }
                case CameraView.FirstPerson:
                {
                    if (!CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule firstPerson)
                        || firstPerson == null)
                    {
                        return false;
                    }
                    rotation = Quaternion.Euler(FirstPersonPitch, firstPerson.Yaw, 0f);
                    return true;
                }
                case CameraView.RailgunScope:
                {
                    // the scope looks through the first-person module's own yaw and pitch
                    if (!CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule firstPerson)
                        || firstPerson == null)
                    {
                        return false;
                    }
                    rotation = Quaternion.Euler(firstPerson.Pitch, firstPerson.Yaw, 0f);
                    return true;
                }
            }
            return false;
        }

        private void Update()
        {
            // the view this frame steers, if any
            CameraView view = SteeredView(_view != CameraView.None,
                out PlayerInventory inventory, out OrbitCameraModule orbit,
                out FirstPersonCameraModule firstPerson);
            // Switching straight from one view to another ends the old steer, so the start block
            // below takes fresh references for the new view.
            if (view != _view && _view != CameraView.None)
            {
                StopSteering();
            }
            // nothing to steer or no controller pose: stop and ease the pitch back
            if (view == CameraView.None
                || !ControllerAim.TryGetControllerPose(out Vector3 pivot, out Quaternion hand))
            {
                StopSteering();
                UpdateRestore();
                return;
            }
            Vector3 direction = hand * Vector3.forward;
            // the filter reads real seconds, whatever the game clock is running at
            float frame = Time.unscaledDeltaTime;
            bool starting = _view == CameraView.None;
            if (starting)
            {
                // a new aim starts the tilt filter afresh
                _tiltFilter.Reset();
            }
            // The tilt is filtered before the start block because that block takes the filtered
            // value as the tilt reference.
            float tilt = _tiltFilter.Filter(AimAngles.TiltOf(direction), frame);
            if (starting)
            {
                ResolveKeptView();
                // a scope opened while the third-person pitch is kept keeps that pitch as
                // its baseline; an ease of another view is finished at once.
                if (_keptView == CameraView.ThirdPerson && view == CameraView.RailgunScope)
                {
                    _keptView = view;
                }
                // This runs before _keptView is overwritten, so the other view still gets its
                // pitch back.
                if (_restoring && _keptView != view)
                {
                    FinishRestoreNow();
                }
                _view = view;
                _referenceForward = AimAngles.Horizontal(direction);
                _appliedYaw = 0f;
                _rawYaw = 0f;
                _lastWrappedYaw = 0f;
                _yawFilter.Reset();
                _referenceTilt = tilt;
                _appliedTilt = 0f;
                _wasUsing = false;
                _sensitivity = Settings.ControllerAimSensitivity.Value;
                // A baseline still kept for this view is reused. An item raised again mid-ease
                // then returns to the pitch from before the first raise, not the half-eased one.
                if (_keptView != view)
                {
                    _keptView = view;
                    // Only the out parameter for the chosen view is set. The first-person baseline
                    // is level (0).
                    _keptPitch = view == CameraView.RailgunScope ? firstPerson.Pitch
                        : view == CameraView.ThirdPerson ? orbit.Pitch
                        : 0f;
                }
                // From here steering owns the pitch, so no ease may run against it.
                _restoring = false;
                StartAimWherePointing(view, orbit, firstPerson);
            }
            UpdateAcquire(view, orbit, firstPerson, frame);
            // heading only, and none through a dead-straight-up hand: it points nowhere
            if (new Vector2(direction.x, direction.z).sqrMagnitude >= 0.01f)
            {
                float wrapped = Vector3.SignedAngle(_referenceForward, AimAngles.Horizontal(direction), Vector3.up);
                // Unwrapping: from 179° to -179°, DeltaAngle gives +2, so _rawYaw goes to 181°
                // instead of jumping by 358°.
                _rawYaw += Mathf.DeltaAngle(_lastWrappedYaw, wrapped);
                _lastWrappedYaw = wrapped;
                // Sensitivity scales the filtered heading. At 1.5, a 20° turn of the hand turns
                // the camera 30°.
                float goal = _yawFilter.Filter(_rawYaw, frame) * _sensitivity;
                // the camera is moved by the difference between this frame's goal and the
                // one already applied. The same is done below with the tilt.
                float step = goal - _appliedYaw;
                if (step != 0f)
                {
                    if (view == CameraView.ThirdPerson)
                    {
                        orbit.SetYaw(orbit.Yaw + step);
                    }
                    else
                    {
                        firstPerson.SetYaw(firstPerson.Yaw + step);
                    }
                }
                // The camera is only ever moved by the difference, so other yaw input the game
                // applies meanwhile is kept.
                _appliedYaw = goal;
            }
            bool usingItem = IsFiring(inventory);
            // Only on the frame the use ends.
            if (_wasUsing && !usingItem)
            {
                ReturnAimToPointing(view, orbit, firstPerson, tilt);
            }
            _wasUsing = usingItem;

            // the tilt leaves the pitch alone while the item is in use
            if (!usingItem)
            {
                // The step is subtracted: pitch is the negative of tilt (see AcquirePointing), so
                // raising the hand lowers the pitch and looks up.
                float goal = Mathf.DeltaAngle(_referenceTilt, tilt) * _sensitivity;
                float step = goal - _appliedTilt;
                if (step != 0f)
                {
                    SetPitch(view, GetPitch(view) - step);
                }
                _appliedTilt = goal;
            }
            // Published for TryGetCameraAim and SteersFirstPerson. The frame stamp lets IsSteering
            // expire if this stops running.
            _steering = true;
            _steeringFrame = Time.frameCount;
            _steeringView = view;
        }

        /// <summary>
        /// Turns the camera onto where the controller points when an item comes out, so
        /// the first shot already goes where the hand points. Only the local camera moves.
        /// </summary>
        private void StartAimWherePointing(CameraView view, OrbitCameraModule orbit, FirstPersonCameraModule firstPerson)
        {
            if (!AcquirePointing(view, orbit, firstPerson))
            {
                return;
            }
            if (Settings.DiagnosticsEnabled.Value)
            {
                Plugin.Log.LogInfo(
                    $"Motion camera: aim starts where the controller points, {_acquireYaw:+0.0;-0.0;0}° and " +
                    $"{-_acquirePitch:+0.0;-0.0;0}° from where the camera looked.");
            }
        }

        /// <summary>
        /// Once the item is no longer in use, the tilt reference starts again from the
        /// hand's current tilt, and at sensitivity 1 the aim is brought back to where the
        /// controller points.
        /// </summary>
        private void ReturnAimToPointing(CameraView view, OrbitCameraModule orbit, FirstPersonCameraModule firstPerson, float tilt)
        {
            _referenceTilt = tilt;
            _appliedTilt = 0f;
            // At other sensitivities only the tilt reference is reset, and the aim stays where it
            // is.
            if (_sensitivity != 1f)
            {
                return;
            }
            if (!AcquirePointing(view, orbit, firstPerson))
            {
                return;
            }
            if (Settings.DiagnosticsEnabled.Value)
            {
                Plugin.Log.LogInfo(
                    $"Motion camera: after the shot, the aim goes back to where the controller points ({-_acquirePitch:+0.0;-0.0;0}°).");
            }
        }

        /// <summary>
        /// Measures the gap between where the controller points and where the camera's
        /// aim already is; UpdateAcquire moves it out over AcquireSeconds.
        /// </summary>
        private bool AcquirePointing(CameraView view, OrbitCameraModule orbit, FirstPersonCameraModule firstPerson)
        {
            // Cleared first, so a failed read leaves nothing for UpdateAcquire, which skips when
            // both gaps are zero.
            _acquireYaw = 0f;
            _acquirePitch = 0f;
            _acquireTime = 0f;
            _acquireApplied = 0f;
            if (!ControllerAim.TryGetPointingDirection(out Vector3 pointing))
            {
                return false;
            }
            float yaw = view == CameraView.ThirdPerson ? orbit.Yaw : firstPerson.Yaw;
            float pitch = GetPitch(view);
            Vector3 aim = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
            // HeadingOf is meaningless for a vertical vector. 0.0001 is a horizontal length of
            // 0.01 on the camera's forward.
            if (new Vector2(pointing.x, pointing.z).sqrMagnitude >= ControllerAim.HorizontalEpsilonSquared && new Vector2(aim.x, aim.z).sqrMagnitude >= ControllerAim.HorizontalEpsilonSquared)
            {
                // the heading is only compared when both point somewhere level
                _acquireYaw = Mathf.DeltaAngle(AimAngles.HeadingOf(aim), AimAngles.HeadingOf(pointing));
            }
            // The target pitch is the negated tilt, so this is the pitch still to be covered.
            _acquirePitch = -AimAngles.TiltOf(pointing) - pitch;
            return true;
        }

        private void UpdateAcquire(CameraView view, OrbitCameraModule orbit, FirstPersonCameraModule firstPerson, float dt)
        {
            // Done once the full gap is applied, or when there is no gap.
            if (_acquireApplied >= 1f || (_acquireYaw == 0f && _acquirePitch == 0f))
            {
                return;
            }
            _acquireTime += dt;
            // SmoothStep eases in and out, and only its increase is applied each frame, so the
            // steps add up to exactly the gap. At 0.075 s half the gap is in.
            float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_acquireTime / AcquireSeconds));
            float step = f - _acquireApplied;
            _acquireApplied = f;
            if (view == CameraView.ThirdPerson)
            {
                orbit.SetYaw(orbit.Yaw + _acquireYaw * step);
            }
            else
            {
                firstPerson.SetYaw(firstPerson.Yaw + _acquireYaw * step);
            }
            SetPitch(view, GetPitch(view) + _acquirePitch * step);
        }

        // the railgun's own scope counts as a ranged item too
        private static CameraView SteeredView(bool alreadySteering, out PlayerInventory inventory, out OrbitCameraModule orbit, out FirstPersonCameraModule firstPerson)
        {
            inventory = null;
            orbit = null;
            firstPerson = null;
            if (!VrState.IsRunning || !Settings.MotionControls.Value
                || !Settings.MotionCamera.Value || !Settings.ControllerAiming.Value
                || !MotionControls.InUse)
            {
                return CameraView.None;
            }
            inventory = GameManager.LocalPlayerInventory;
            if (inventory == null)
            {
                return CameraView.None;
            }
            // a view already being steered keeps going while the item is in use
            if (!inventory.IsAimingItem && !(alreadySteering && inventory.IsUsingItemAtAll))
            {
                return CameraView.None;
            }
            // no steering while the camera swaps modules
            if (CameraModuleController.IsTransitioning)
            {
                return CameraView.None;
            }
            switch (CameraModuleController.CurrentModuleType)
            {
                case CameraModuleType.Orbit:
                    // Yaw locked to the subject's forward is driven by the game, so it is not
                    // steered.
                    if (!CameraModuleController.TryGetOrbitModule(out orbit) || orbit == null
                        || _yawLocked(orbit))
                    {
                        return CameraView.None;
                    }
                    // the railgun in third person is only steered when it aims in third person
                    PlayerInfo railgunInfo = GameManager.LocalPlayerInfo;
                    if (railgunInfo != null && railgunInfo.NetworkedEquippedItem == ItemType.Railgun
                        && !RailgunThirdPersonPatches.AimsInThirdPerson)
                    {
                        return CameraView.None;
                    }
                    return CameraView.ThirdPerson;
                case CameraModuleType.FirstPerson:
                    if (!CameraModuleController.TryGetFirstPersonModule(out firstPerson) || firstPerson == null)
                    {
                        return CameraView.None;
                    }
                    // the shown first-person view is steered, but not from the golf cart
                    if (FirstPersonView.Shows(firstPerson))
                    {
                        if (FirstPersonView.InGolfCart())
                        {
                            return CameraView.None;
                        }
                        return CameraView.FirstPerson;
                    }
                    // otherwise the railgun scope, when the first-person view does not own the camera
                    if (!FirstPersonView.Owns && inventory.IsInFirstPersonAim)
                    {
                        return CameraView.RailgunScope;
                    }
                    return CameraView.None;
            }
            return CameraView.None;
        }

        /// <summary>
        /// Only primary and secondary use count as firing. Any other use leaves the tilt steering
        /// active.
        /// </summary>
        private static bool IsFiring(PlayerInventory inventory)
        {
            ItemUseType use = inventory.CurrentItemUse;
            return use == ItemUseType.PRIMARY_USE || use == ItemUseType.SECONDARY_USE;
        }

        /// <summary>
        /// First-person pitch is this class's own value, not the module's. If a module is missing,
        /// 0 is returned.
        /// </summary>
        private static float GetPitch(CameraView view)
        {
            if (view == CameraView.FirstPerson)
            {
                return FirstPersonPitch;
            }
            if (view == CameraView.RailgunScope)
            {
                // the railgun scope's pitch is the module's own
                return CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule fp) && fp != null
                    ? fp.Pitch : 0f;
            }
            return CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit) && orbit != null
                ? orbit.Pitch
                : 0f;
        }

        private static void SetPitch(CameraView view, float pitch)
        {
            if (view == CameraView.None)
            {
                return;
            }
            if (view == CameraView.FirstPerson)
            {
                // 89° is used only when the module cannot be read.
                float limit = CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule fp) && fp != null
                    ? _firstPersonMaxPitch(fp)
                    : 89f;
                FirstPersonPitch = Mathf.Clamp(pitch, -limit, limit);
            }
            else if (view == CameraView.RailgunScope)
            {
                if (CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule railgun)
                    && railgun != null)
                {
                    railgun.SetPitch(pitch);
                }
            }
            else if (CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit) && orbit != null)
            {
                orbit.SetPitch(pitch);
            }
        }

        /// <summary>
        /// Whether an ease of the given view may still run. If not, UpdateRestore puts the baseline
        /// back at once.
        /// </summary>
        private static bool CanEase(CameraView view)
        {
            if (!VrState.IsRunning)
            {
                return false;
            }
            // no ease while a swing is being aimed, charged or made
            PlayerGolfer golfer = GameManager.LocalPlayerAsGolfer;
            if (golfer != null && (golfer.IsAimingSwing || golfer.IsChargingSwing || golfer.IsSwinging))
            {
                return false;
            }
            switch (view)
            {
                case CameraView.ThirdPerson:
                    return CameraModuleController.CurrentModuleType == CameraModuleType.Orbit;
                case CameraView.FirstPerson:
                    return CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson && CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule m)
                        // only while the first-person view is shown
                        && FirstPersonView.Shows(m);
                case CameraView.RailgunScope:
                    PlayerInventory inv = GameManager.LocalPlayerInventory;
                    return CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson && !FirstPersonView.Owns && inv != null
                        && inv.IsInFirstPersonAim;
            }
            return false;
        }

        private void UpdateRestore()
        {
            if (!_restoring)
            {
                return;
            }
            // a transition is in flight: wait until the swap is done
            if (CameraModuleController.IsTransitioning)
            {
                return;
            }
            ResolveKeptView();
            if (!CanEase(_keptView))
            {
                FinishRestoreNow();
                return;
            }
            CameraView view = _keptView;
            // Exponential approach independent of frame rate. At 90 fps, 1 − e^(−0.0111/0.12) ≈
            // 0.088 of the gap closes per frame, and about 63% after 0.12 s.
            float pitch = Mathf.Lerp(GetPitch(view), _keptPitch,
                1f - Mathf.Exp(-Time.unscaledDeltaTime / RestoreSeconds));
            // The approach never arrives on its own, so within 0.05° it snaps and ends.
            if (Mathf.Abs(pitch - _keptPitch) <= RestoreSnapDegrees)
            {
                pitch = _keptPitch;
                _restoring = false;
                // with another item still aimed the baseline stays for when that one comes
                // down; with nothing aimed it is forgotten, so a new item takes the current one.
                if (_view == CameraView.None)
                {
                    _keptView = CameraView.None;
                }
            }
            SetPitch(view, pitch);
        }

        /// <summary>
        /// A baseline kept for the railgun scope belongs to the third-person camera again
        /// once that camera is back.
        /// </summary>
        private void ResolveKeptView()
        {
            if (_keptView == CameraView.RailgunScope && !CameraModuleController.IsTransitioning
                && CameraModuleController.CurrentModuleType == CameraModuleType.Orbit)
            {
                _keptView = CameraView.ThirdPerson;
            }
        }

        private void FinishRestoreNow()
        {
            // While a view is steered and no restore runs, the baseline is not forced onto the
            // camera.
            if (_keptView != CameraView.None && (_restoring || _view == CameraView.None))
            {
                SetPitch(_keptView, _keptPitch);
                // a scope baseline also goes to the third-person camera once the scope is closed
                PlayerInventory inventory = GameManager.LocalPlayerInventory;
                if (_keptView == CameraView.RailgunScope)
                {
                    // If the scope is still open, the third-person camera is left alone.
                    if (inventory == null || !inventory.IsInFirstPersonAim)
                    {
                        SetPitch(CameraView.ThirdPerson, _keptPitch);
                    }
                }
            }
            // the first-person view goes back to level
            if (_keptView == CameraView.FirstPerson)
            {
                FirstPersonPitch = 0f;
            }
            _restoring = false;
            // Always cleared, so a later aim takes the then-current pitch as its baseline.
            _keptView = CameraView.None;
        }

        private void StopSteering()
        {
            if (_view == CameraView.None)
            {
                return;
            }
            if (Settings.DiagnosticsEnabled.Value)
            {
                Plugin.Log.LogInfo(
                    $"Motion camera: turned the {(_view == CameraView.FirstPerson ? "first-person" : _view == CameraView.RailgunScope ? "railgun scope's" : "third-person")} " +
                    $"camera {_appliedYaw:+0.0;-0.0;0}° while aiming an item; tilt eases back to {_keptPitch:0.0}°.");
            }
            _view = CameraView.None;
            _appliedYaw = 0f;
            _appliedTilt = 0f;
            _wasUsing = false;
            // _keptView is left as is so that UpdateRestore can ease back to it.
            _steering = false;
            if (_keptView != CameraView.None)
            {
                _restoring = true;
            }
        }
    }
}
