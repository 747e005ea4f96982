/*
 * These tests drive the game's aiming and motion-camera code through simulated XR controllers.
 * They check which direction items and weapons aim, which controller pose is used, and how the
 * orbit and first-person cameras turn with the hand. Each test first calls Play, which starts the
 * host, builds a local player holding an item, plugs in both controllers, starts VR and presses a
 * button so that motion controls count as in use. Pose then sets a controller's rotation and
 * position, and Frames advances the engine. xUnit builds a new instance for each test and disposes
 * it afterwards, so Dispose undoes the shared static state a test changed: devices, tracking mode,
 * headset rotation and recentre rotation.
 */
using System;
using HarmonyLib;
using Mirror;
using SBGVR.Controls;
using SBGVR.View;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.XR;
using Xunit;
using InputSystem = UnityEngine.InputSystem.InputSystem;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Gamepad = UnityEngine.InputSystem.Gamepad;
using Key = UnityEngine.InputSystem.Key;
using Tracking = Uuvr.ModConfiguration.CameraTrackingMode;
using U = UnityEngine.XR.CommonUsages;

namespace SBGVR.Tests
{
    /// <summary>
    /// The Game collection stops these tests from running in parallel with other tests in that
    /// collection, which share the host and the static settings.
    /// </summary>
    [Collection("Game")]
    public class AimingTests : IDisposable
    {
        /// <summary>
        /// These are the two controllers plugged in by Play; Dispose unplugs them.
        /// </summary>
        private (InputDevice Left, InputDevice Right) _hands;
        private PlayerInfo _player;
        private Keyboard _keyboard;
        /// <summary>
        /// These are set only by the gamepad and keyboard cases of
        /// GameAimsAlongItsCameraWhenNotAimingWithATrackedControllerInUse. Dispose removes them if
        /// they are still added.
        /// </summary>
        private Gamepad _pad;

        private PlayerInventory Inv => _player.Inventory;
        /// <summary>
        /// This is null when no orbit module is current, so tests that read Orbit.Yaw need the
        /// orbit camera active.
        /// </summary>
        private static OrbitCameraModule Orbit => CameraModuleController.TryGetOrbitModule(out var o) ? o : null;
        /// <summary>
        /// Gives a compass heading in degrees: 0 along +z, positive toward +x. For example, (1, 0,
        /// 1) gives 45.
        /// </summary>
        private static float Heading(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        /// <summary>
        /// Gives the elevation in degrees, positive upward. The vector is normalised first, so its
        /// length doesn't matter.
        /// </summary>
        private static float Tilt(Vector3 d) => Mathf.Asin(d.normalized.y) * Mathf.Rad2Deg;
        /// <summary>
        /// The default step is one 60 Hz frame.
        /// </summary>
        private static void Frames(int n, float dt = 1f / 60f) => EngineLoop.RunFrames(n, dt);

        // The game camera (orbit, level, facing +z), a local player holding the item, VR on, controllers in use.
        private void Play(ItemType item = ItemType.FreezeBomb, bool motionCamera = false, Tracking tracking = Tracking.Relative)
        {
            Host.Start();
            Settings.MotionCamera.Value = motionCamera;
            Uuvr.ModConfiguration.Instance.CameraTracking.Value = tracking;
            Host.Camera.gameObject.AddComponent<CameraModuleController>();
            new GameObject("Input").AddComponent<InputManager>();
            var go = new GameObject("Player", typeof(NetworkIdentity), typeof(PlayerInfo), typeof(PlayerInventory),
                typeof(PlayerMovement), typeof(PlayerGolfer), typeof(PlayerAnimatorIo));
            go.GetComponent<NetworkIdentity>().isLocalPlayer = true;
            _player = go.GetComponent<PlayerInfo>();
            _player.NetworkedEquippedItem = item;
            // A level orbit pitch makes the camera look straight along +z, so aim headings and
            // tilts can be compared against 0.
            Orbit.SetPitch(0f);
            _hands = Controllers.Plug();
            Host.StartVr();
            // Runs 12 frames of 0.1 s (1.2 s of game time) after VR starts, before the
            // controllers' first button press.
            Frames(12, 0.1f);
            UseControllers();
            // Every test starts with motion controls in use. The gamepad and keyboard cases below
            // rely on this to see it switch off.
            Assert.True(MotionControls.InUse);
        }

        private void UseControllers()
        {
            // Presses and releases the right primary button over two frames. This input marks the
            // controllers as in use; Play uses it, and so does the gamepad case's restore.
            _hands.Right.SetFeatureValue(U.primaryButton, true);
            Frames(1);
            _hands.Right.SetFeatureValue(U.primaryButton, false);
            Frames(1);
        }

        private static FirstPersonCameraModule FirstPerson()
        {
            Settings.FirstPerson.Value = true;
            // Runs 40 frames at 60 Hz (about 0.67 s) so the switch to first person can finish
            // before the module is checked.
            Frames(40);
            // Fails unless the first-person module exists and is the one being shown.
            Assert.True(CameraModuleController.TryGetFirstPersonModule(out var module) && FirstPersonView.Shows(module));
            return module;
        }

        // Degrees right, degrees down, position in tracking space.
        private static void Pose(InputDevice hand, float yaw, float pitch = 0f, Vector3 at = default)
        {
            // Euler order is pitch then yaw. Positive pitch tips the controller down and negative
            // pitch tips it up, so Pose(hand, 9f, -9f) points 9 degrees right and 9 degrees up.
            hand.SetFeatureValue(U.deviceRotation, Quaternion.Euler(pitch, yaw, 0f));
            hand.SetFeatureValue(U.devicePosition, at);
        }

        public void Dispose()
        {
            Host.StopVr();
            Controllers.Unplug(_hands);
            // The keyboard is removed whenever it was created. The gamepad is removed only while
            // still added, because the gamepad case's On action already removes it.
            if (_keyboard != null) InputSystem.RemoveDevice(_keyboard);
            if (_pad?.added == true) InputSystem.RemoveDevice(_pad);
            // Resets the shared static state touched by Direct tracking and recentring, so the
            // next test starts from Relative tracking with an unturned head.
            Uuvr.ModConfiguration.Instance.CameraTracking.Value = Tracking.Relative;
            Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.identity);
            Uuvr.VrCamera.VrCameraOffset.RecenterRotation = Quaternion.identity;
        }

        [Fact]
        public void WeaponsAimWhereTheDominantControllerPoints()
        {
            Play();
            // The log line asserted below confirms the right controller is used by default, so
            // this 30-degree yaw is what aiming follows.
            Pose(_hands.Right, 30f);
            Inv.IsAimingItem = true;
            Frames(2);
            Vector3 aim = Inv.GetFreezeBombAimDirection();
            Assert.Equal(30f, Heading(aim), 2);
            // A level hand still gives a 15-degree upward tilt with the default
            // ControllerAimPitch. Setting that value to 15 below brings the tilt to 0.
            Assert.Equal(15f, Tilt(aim), 2);
            // A box 30 degrees right: only the hand's ray meets it.
            Vector3 eye = Host.Camera.transform.position;
            // Puts a cube 10 units from the camera at heading 30. A ray along the camera's own +z
            // would miss it, so a hit there shows the thunderstorm point comes from the hand's
            // ray.
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.position = eye + Quaternion.Euler(0f, 30f, 0f) * Vector3.forward * 10f;
            Assert.True(Inv.TryGetThunderstormAimPoint(out Vector3 strike));
            Assert.Equal(30f, Heading(strike - eye), 1);
            // The firearm aim point ignores the forward direction passed in and returns the same
            // hand-ray hit.
            Assert.Equal(strike, Inv.GetFirearmAimPoint(eye, Vector3.forward, 50f, ~0, out _));
            // When aligned with the camera, the player's body also turns to the hand's 30-degree
            // heading.
            _player.Movement.AlignWithCameraImmediately();
            Assert.Equal(30f, _player.Movement.TargetYaw, 2);
            Assert.Contains("[Info:SBGVR] Controller aiming: aiming with the right controller (\"Oculus Touch Controller\"), using its grip pose.", Host.Lines());

            Settings.ControllerAimPitch.Value = 15f;
            Frames(1);
            Assert.Equal(0f, Tilt(Inv.GetFreezeBombAimDirection()), 2);
            // With ControllerAimPitch at 15, the aim is level while the animator's aiming angle
            // reads -15.
            Assert.Equal(-15f, _player.GetComponent<PlayerAnimatorIo>().AimingAngle, 2);
        }

        [Fact]
        public void UsingAnItemAimsWithTheLeftPointerPoseInDirectTrackingUnderATurnedHead()
        {
            Play(tracking: Tracking.Direct);
            // Turns the head 40 degrees. In Direct tracking the game camera follows this turn
            // (asserted below), yet the aim must not pick it up.
            Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.Euler(0f, 40f, 0f));
            Settings.DominantHand.Value = ControllerHand.Left;
            Pose(_hands.Right, 30f);
            Pose(_hands.Left, 50f);
            // The left controller's pointer pose (-20) differs from its grip pose (50). Aiming at
            // -20 shows that item use picks the pointer pose of the left-dominant hand, and the
            // right hand's 30 is ignored.
            _hands.Left.SetFeatureValue(new InputFeatureUsage<Vector3>("PointerPosition"), Vector3.zero);
            _hands.Left.SetFeatureValue(new InputFeatureUsage<Quaternion>("PointerRotation"), Quaternion.Euler(0f, -20f, 0f));
            // In this test, using the item, rather than setting IsAimingItem, is what makes the
            // game aim.
            Inv.CurrentItemUse = ItemUseType.PRIMARY_USE;
            Frames(1);
            Assert.Equal(40f, Heading(Host.Camera.transform.forward), 2);
            Assert.Equal(-20f, Heading(Inv.GetFreezeBombAimDirection()), 2);
            Assert.Contains("[Info:SBGVR] Controller aiming: aiming with the left controller (\"Oculus Touch Controller\"), using its pointing pose.", Host.Lines());
        }

        [Fact]
        public void GameAimsAlongItsCameraWhenNotAimingWithATrackedControllerInUse()
        {
            Play();
            Pose(_hands.Right, 30f);
            Inv.IsAimingItem = true;
            // Each pair turns one condition off and back on: aiming, the ControllerAiming setting,
            // right-hand tracking, a gamepad button press and a keyboard press. While a condition
            // is off, the aim falls back to the camera's heading of 0.
            var cases = new (Action Off, Action On)[]
            {
                (() => Inv.IsAimingItem = false, () => Inv.IsAimingItem = true),
                (() => Settings.ControllerAiming.Value = false, () => Settings.ControllerAiming.Value = true),
                (() => _hands.Right.SetFeatureValue(U.isTracked, false), () => _hands.Right.SetFeatureValue(U.isTracked, true)),
                (() => InputSystem.QueueStateEvent(_pad = InputSystem.AddDevice<Gamepad>(), new GamepadState(GamepadButton.A)), () => { InputSystem.RemoveDevice(_pad); UseControllers(); }),
                (() => InputSystem.QueueStateEvent(_keyboard = InputSystem.AddDevice<Keyboard>(), new KeyboardState(Key.Space)), () => { }),
            };
            // Each case first checks the hand's 30 degrees, so every On action must bring
            // controller aiming back. The keyboard case's On is empty and comes last, which leaves
            // motion controls out of use, as the final assertion checks.
            foreach (var (off, on) in cases)
            {
                Frames(1);
                Assert.Equal(30f, Heading(Inv.GetFreezeBombAimDirection()), 2);
                off();
                Frames(1);
                Assert.Equal(0f, Heading(Inv.GetFreezeBombAimDirection()), 2);
                on();
            }
            Assert.False(MotionControls.InUse);
        }

        [Fact]
        public void RocketLauncherLocksOnInFrontOfTheHandOnlyInsideItsUpdate()
        {
            Play(ItemType.RocketLauncher);
            // Places a lock-on target 20 units from the camera at the given heading.
            LockOnTarget Target(float degrees)
            {
                var t = new GameObject("Target").AddComponent<LockOnTarget>();
                t.transform.position = Host.Camera.transform.position + Quaternion.Euler(0f, degrees, 0f) * Vector3.forward * 20f;
                return t;
            }
            // One target sits straight ahead of the camera and the other 40 degrees right, where
            // the hand points.
            LockOnTarget head = Target(0f), hand = Target(40f);
            Pose(_hands.Right, 40f);
            Inv.IsAimingItem = true;
            Frames(1);
            Assert.Same(hand, Inv.RocketLauncherLockOnTarget);
            // Outside the inventory's update, the golfer's own search still picks the target ahead
            // of the camera. The hand's direction therefore applies only while the rocket launcher
            // is picking.
            Assert.True(_player.AsGolfer.TryGetBestLockOnTarget(out var seen) && seen == head);

            ItemSettings settings = GameManager.ItemSettings;
            // Runs a frame with no ItemSettings. The finally puts the settings back even if the
            // frame throws, and the assertion after it checks that the picking flag is not left
            // set.
            GameManager.ItemSettings = null;
            try { Frames(1); }
            finally { GameManager.ItemSettings = settings; }
            Assert.False(ControllerAim.PickingRocketLauncherTarget);
        }

        [Fact]
        public void SwingAimTurnsTheOrbitCameraWithTheHandUntilTheSwing()
        {
            Play(motionCamera: true);
            PlayerGolfer golfer = _player.AsGolfer;
            golfer.StartAimingSwing();
            Frames(1);
            // Points the hand 5 degrees right and moves it 5 cm sideways. The expected camera turn
            // for this pose is 1.8 degrees.
            Pose(_hands.Right, 5f, 0f, new Vector3(0.05f, 0f, 0f));
            Frames(1);
            Assert.Equal(1.8f, Orbit.Yaw, 3);
            // After the swing is released, a new hand pose must not turn the camera any further.
            golfer.StartChargingSwing();
            golfer.ReleaseSwing();
            Pose(_hands.Right, 20f);
            Frames(1);
            Assert.Equal(1.8f, Orbit.Yaw, 3);
            Assert.Contains("[Info:SBGVR] Motion camera: turned the camera +1.8° sideways and 0° up while aiming.", Host.Lines());

            // Time passes and a new swing aim begins, yet the camera keeps its 1.8-degree yaw.
            Frames(40);
            golfer.StartAimingSwing();
            Frames(3);
            Assert.Equal(1.8f, Orbit.Yaw, 3);
        }

        [Fact]
        public void SwingAimTurnIsClampedAndTiltsOnlyWithMaxPitch()
        {
            Play(motionCamera: true);
            Settings.MotionCameraMaxYaw.Value = 1f;
            _player.AsGolfer.StartAimingSwing();
            Frames(1);
            // Points the hand 9 degrees right and 9 up. With MaxYaw at 1 the turn stops at 1
            // degree, and the pitch stays 0 until MaxPitch is given a value.
            Pose(_hands.Right, 9f, -9f);
            Frames(1);
            Assert.Equal(1f, Orbit.Yaw, 3);
            Assert.Equal(0f, Orbit.Pitch);
            Settings.MotionCameraMaxPitch.Value = 10f;
            Frames(1);
            // With MaxPitch at 10, the same pose tilts the orbit by -2 degrees.
            Assert.Equal(-2f, Orbit.Pitch, 3);
        }

        [Fact]
        public void SwingAimInFirstPersonTurnsOnlyTheYaw()
        {
            Play(motionCamera: true);
            FirstPersonCameraModule module = FirstPerson();
            Settings.MotionCameraMaxPitch.Value = 10f;
            _player.AsGolfer.StartAimingSwing();
            Frames(1);
            Pose(_hands.Right, 5f, -9f, new Vector3(0.05f, 0f, 0f));
            Frames(1);
            Assert.Equal(1.8f, module.Yaw, 3);
            // MaxPitch is 10 and the hand is raised, yet the first-person pitch stays 0. Only the
            // yaw follows, by the same 1.8 degrees as in orbit.
            Assert.Equal(0f, module.Pitch);
        }

        [Fact]
        public void WeaponCameraTurnsOntoTheHandFollowsItAndEasesThePitchBack()
        {
            Play(ItemType.DuelingPistol, motionCamera: true);
            Settings.ControllerAimSensitivity.Value = 1.5f;
            Pose(_hands.Right, 20f);
            Inv.IsAimingItem = true;
            // At 0.075 s after aiming starts, the camera is halfway (10) to the hand's 20 degrees;
            // at 0.15 s it has arrived. This first turn onto the hand is not scaled by
            // sensitivity.
            Frames(3, 0.025f);
            Assert.Equal(10f, Orbit.Yaw, 2);
            Frames(3, 0.025f);
            Assert.Equal(20f, Orbit.Yaw, 2);
            Assert.Contains("[Info:SBGVR] Motion camera: aim starts where the controller points, +20.0° and 0° from where the camera looked.", Host.Lines());

            // Moves after the start are scaled by 1.5. Yaw becomes 20 + (30 − 20) × 1.5 = 35 and
            // pitch becomes 0 + (−10) × 1.5 = −15 (up). The aim follows the camera's 35.
            Pose(_hands.Right, 30f, -10f);
            Frames(120);
            Assert.Equal(35f, Orbit.Yaw, 2);
            Assert.Equal(-15f, Orbit.Pitch, 2);
            Assert.Equal(35f, Heading(Inv.GetFreezeBombAimDirection()), 2);
            Inv.CurrentItemUse = ItemUseType.PRIMARY_USE;
            // While the item is being used, raising the hand further (to 30 up) leaves the pitch
            // at −15.
            Pose(_hands.Right, 30f, -30f);
            Frames(60);
            Assert.Equal(-15f, Orbit.Pitch, 2);

            Inv.CurrentItemUse = ItemUseType.NONE;
            Inv.IsAimingItem = false;
            Frames(12, 0.01f);
            // Once aiming stops, the pitch decays exponentially with a time constant of 0.12 s.
            // After 12 frames of 0.01 s it is −15 × e⁻¹, and after another second it is exactly 0.
            Assert.Equal(-15f * Mathf.Exp(-1f), Orbit.Pitch, 2);
            Frames(100, 0.01f);
            Assert.Equal(0f, Orbit.Pitch);
            // The +15.0 in the log is the 35 − 20 that the camera turned while aiming.
            Assert.Contains("[Info:SBGVR] Motion camera: turned the third-person camera +15.0° while aiming an item; tilt eases back to 0.0°.", Host.Lines());
        }

        [Fact]
        public void WeaponCameraInFirstPersonKeepsThePitchWithinTheModulesMaxPitch()
        {
            Play(ItemType.DuelingPistol, motionCamera: true);
            FirstPersonCameraModule module = FirstPerson();
            // Sets the module's private maxPitch through Harmony's field accessor, giving a
            // 60-degree limit for the pose to hit.
            AccessTools.FieldRefAccess<FirstPersonCameraModule, float>("maxPitch")(module) = 60f;
            Settings.ControllerAimSensitivity.Value = 2f;
            Inv.IsAimingItem = true;
            Frames(1);
            // Aiming started before this pose, so this counts as a move of 10 right and 50 up.
            // With sensitivity 2 that gives yaw 20 and pitch −100, which is clamped to −60.
            Pose(_hands.Right, 10f, -50f);
            Frames(120);
            Assert.Equal(20f, module.Yaw, 2);
            Assert.Equal(-60f, WeaponMotionCamera.FirstPersonPitch);
            Assert.Equal(-60f, module.Pitch);
        }

        [Fact]
        public void WeaponCameraLeavesAYawLockedOrbitAlone()
        {
            Play(ItemType.DuelingPistol, motionCamera: true);
            // With the player seated in a golf cart, the aim still follows the hand's 20 degrees
            // after 10 frames.
            _player.ActiveGolfCartSeat = new GolfCartSeat(new GameObject("Cart").AddComponent<GolfCartInfo>(), 0);
            Pose(_hands.Right, 20f);
            Inv.IsAimingItem = true;
            Frames(10);
            Assert.Equal(20f, Heading(Inv.GetFreezeBombAimDirection()), 2);
        }
    }
}
