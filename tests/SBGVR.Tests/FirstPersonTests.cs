/*
 * Checks the VR first-person camera against the game's camera controller and player movement. Each
 * test builds its scene with Play, switches the view with FirstPerson or a queued F5 press, and
 * drives input through queued keyboard, gamepad and mouse states or headset and controller feature
 * values. It then advances the engine with Frames and reads the first-person module's yaw and
 * pitch, the camera position, the player's walking heading and the log. Play must run first
 * because it sets _player and _keyboard. Dispose removes every device a test added and levels the
 * headset and recenter rotations so the next test starts facing forward.
 */
using System;
using System.IO;
using Mirror;
using SBGVR.View;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using U = UnityEngine.XR.CommonUsages;

namespace SBGVR.Tests
{
    /// <summary>
    /// Belonging to the "Game" collection keeps xUnit from running these tests in parallel with the
    /// other classes in it, which share the static Host, Settings and input system.
    /// </summary>
    [Collection("Game")]
    public class FirstPersonTests : IDisposable
    {
        /// <summary>
        /// Set by Play; the helpers and tests use it without null checks, so Play has to come
        /// first.
        /// </summary>
        private PlayerInfo _player;
        private Keyboard _keyboard;
        /// <summary>
        /// Created on the first Pad call and kept, so later Pad calls queue states on the same
        /// device.
        /// </summary>
        private Gamepad _pad;
        /// <summary>
        /// Only the mouse test fills this; Dispose skips it while it is null.
        /// </summary>
        private Mouse _mouse;

        /// <summary>
        /// Null when the controller reports no first-person module.
        /// </summary>
        private static FirstPersonCameraModule Fp => CameraModuleController.TryGetFirstPersonModule(out var m) ? m : null;
        private static OrbitCameraModule Orbit => CameraModuleController.TryGetOrbitModule(out var o) ? o : null;
        private static CameraModuleType Current => CameraModuleController.CurrentModuleType;
        private static Transform View => Host.Camera.transform;
        /// <summary>
        /// Compass heading of a direction in degrees, clockwise from +Z: (0, 0, 1) gives 0 and (1,
        /// 0, 0) gives 90; y is ignored.
        /// </summary>
        private static float Heading(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        /// <summary>
        /// Each frame defaults to 1/60 s, so Frames(40) advances about 0.67 s of game time.
        /// </summary>
        private static void Frames(int n, float dt = 1f / 60f) => EngineLoop.RunFrames(n, dt);
        /// <summary>
        /// Passes when the two points are under a millimetre apart, and prints both otherwise.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

        // The game's camera controller and input manager, a local player at the origin, a keyboard; VR on unless said.
        private void Play(bool vr = true)
        {
            Host.Start();
            Host.Camera.gameObject.AddComponent<CameraModuleController>();
            new GameObject("Input").AddComponent<InputManager>();
            var go = new GameObject("Player", typeof(NetworkIdentity), typeof(PlayerInfo), typeof(PlayerInventory),
                typeof(PlayerMovement), typeof(PlayerGolfer), typeof(PlayerSpectator));
            // Flagged so this object counts as the local player.
            go.GetComponent<NetworkIdentity>().isLocalPlayer = true;
            _player = go.GetComponent<PlayerInfo>();
            _keyboard = InputSystem.AddDevice<Keyboard>();
            // VR starts only after the scene is complete; the first test passes false so it can
            // press F5 before VR and start VR itself.
            if (vr) Host.StartVr();
        }

        /// <summary>
        /// Turns first person on through the setting and gives the switch 40 frames to finish
        /// before checking that the first-person view owns the camera.
        /// </summary>
        private void FirstPerson()
        {
            Settings.FirstPerson.Value = true;
            Frames(40);
            Assert.True(FirstPersonView.Owns && Current == CameraModuleType.FirstPerson);
        }

        private void PressF5()
        {
            // F5 is held for exactly one frame and then an all-keys-up state is queued, so the
            // toggle sees one press and one release; the 40 frames afterwards let the camera
            // switch settle.
            InputSystem.QueueStateEvent(_keyboard, new KeyboardState(Key.F5));
            Frames(1);
            InputSystem.QueueStateEvent(_keyboard, new KeyboardState());
            Frames(40);
        }

        /// <summary>
        /// A queued state stays on the device until another is queued, so frames: 120 holds the
        /// sticks for 120 frames; sticks that aren't given are centred.
        /// </summary>
        private void Pad(Vector2 left = default, Vector2 right = default, int frames = 1, float dt = 1f / 60f)
        {
            _pad ??= InputSystem.AddDevice<Gamepad>();
            InputSystem.QueueStateEvent(_pad, new GamepadState { leftStick = left, rightStick = right });
            Frames(frames, dt);
        }

        /// <summary>
        /// The walking heading must match on both the actual velocity and the movement's target
        /// yaw, to three decimal places.
        /// </summary>
        private void Walks(float yaw)
        {
            Assert.Equal(yaw, Heading(_player.Movement.Velocity), 3);
            Assert.Equal(yaw, _player.Movement.TargetYaw, 3);
        }

        /// <summary>
        /// Runs after every test: stops VR, removes the added input devices, and zeroes the
        /// headset's eye rotation and the VR camera's recenter rotation, which the head-turning
        /// tests change.
        /// </summary>
        public void Dispose()
        {
            Host.StopVr();
            foreach (var d in new InputDevice[] { _keyboard, _pad, _mouse })
                if (d != null) InputSystem.RemoveDevice(d);
            Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.identity);
            Uuvr.VrCamera.VrCameraOffset.RecenterRotation = Quaternion.identity;
        }

        [Fact]
        public void KeyTogglesFirstPersonInVrFromTheOrbitsYawAtEyeHeightAndBack()
        {
            Play(vr: false);
            Settings.FirstPersonEyeOffset.Value = 0.1f;
            _player.Movement.CharacterScale = 1.2f;
            _player.transform.localScale = new Vector3(1f, 2f, 1f);
            _player.transform.position = new Vector3(3f, 0f, 4f);
            Orbit.SetYaw(40f);
            PressF5();
            // Before VR starts, F5 leaves first person off.
            Assert.False(Settings.FirstPerson.Value);

            Host.StartVr();
            PressF5();
            Assert.True(Settings.FirstPerson.Value);
            Assert.Contains("FirstPerson = true", File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "com.sbgvr.cfg")));
            Assert.Equal(CameraModuleType.FirstPerson, Current);
            Assert.Equal(40f, Fp.Yaw);
            // Eye height is 1.5 × CharacterScale 1.2 × localScale.y 2 + eye offset 0.1 = 3.7 m, at
            // the player's x and z of (3, 4).
            Near(new Vector3(3f, 1.5f * 1.2f * 2f + 0.1f, 4f), View.position);

            // Turning in first person and then leaving hands the new 70° yaw to the orbit camera.
            Fp.SetYaw(70f);
            PressF5();
            Assert.Equal((false, CameraModuleType.Orbit, 70f), (Settings.FirstPerson.Value, Current, Orbit.Yaw));
            // Exactly one on line and one off line: the F5 press without VR logged neither.
            Assert.Equal(new[] { "[Info:SBGVR] First person: on.", "[Info:SBGVR] First person: off." },
                Array.FindAll(Host.Lines(), l => l.StartsWith("[Info:SBGVR] First person: o")));

            // With the key set to None, F5 no longer toggles anything.
            Settings.FirstPersonKey.Value = Key.None;
            PressF5();
            Assert.False(Settings.FirstPerson.Value);
        }

        [Fact]
        public void KnockedOutShowsThirdPersonAndFirstPersonComesBackAfterwards()
        {
            Play();
            FirstPerson();
            _player.Movement.KnockOut(0.5f);
            // A 0.5 s knock-out is run in 0.1 s frames: after 1 s the view has dropped to the
            // orbit camera, and 2 s later first person is back, with both switches logged.
            Frames(10, 0.1f);
            Assert.Equal(CameraModuleType.Orbit, Current);
            Assert.Contains("[Info:SBGVR] First person: third person while knocked out.", Host.Lines());
            Frames(20, 0.1f);
            Assert.True(FirstPersonView.Owns && Current == CameraModuleType.FirstPerson);
            Assert.Contains("[Info:SBGVR] First person: back in first person.", Host.Lines());
        }

        [Fact]
        public void GameStaysInFirstPersonOnTheEyeAnchorLevelAndInACartFacesTheCart()
        {
            Play();
            FirstPerson();
            // A transition the game requests while first person owns the camera is refused:
            // nothing starts and the module stays first person.
            GameplayCameraManager.TransitionTo(CameraModuleType.Orbit);
            Assert.False(CameraModuleController.IsTransitioning);
            Assert.Equal(CameraModuleType.FirstPerson, Current);

            _player.transform.position = new Vector3(0f, 0f, 2f);
            // A pitch set on the module is flattened on the next frame, and the view sits 1.5 m
            // above the player at (0, 0, 2).
            Fp.SetPitch(30f);
            Frames(1);
            Near(new Vector3(0f, 1.5f, 2f), View.position);
            Assert.Equal(0f, Fp.Pitch);
            _player.Movement.CharacterScale = 0.5f;
            Frames(1, 0.1f);
            // Halving CharacterScale moves the target eye height from 1.5 to 0.75 m. One 0.1 s
            // frame closes 1 − e^−0.5 ≈ 39% of that 0.75 m gap, leaving y ≈ 1.205, which is easing
            // at a rate of 5 per second.
            Assert.Equal(1.5f - 0.75f * (1f - Mathf.Exp(-0.5f)), View.position.y, 3);

            var cart = new GameObject("Cart", typeof(GolfCartInfo), typeof(GolfCartMovement));
            cart.transform.position = new Vector3(5f, 0f, 0f);
            cart.GetComponent<GolfCartMovement>().SteeringRate = 45f;
            // Seat 0 of a cart standing at (5, 0, 0) with a steering rate of 45°/s.
            _player.ActiveGolfCartSeat = new GolfCartSeat(cart.GetComponent<GolfCartInfo>(), 0);
            _player.Movement.CharacterScale = 1f;
            // With the right stick held fully right for 120 frames (2 s), the view follows the
            // cart. It sits 1.5 m above the cart's position and faces the cart's heading, and the
            // module's yaw ends at 45°/s × 2 s = 90°, checked to the nearest degree.
            Pad(right: new Vector2(1f, 0f), frames: 120);
            Near(new Vector3(5f, 1.5f, 0f), View.position);
            Assert.Equal(0f, Mathf.DeltaAngle(cart.transform.eulerAngles.y, View.eulerAngles.y), 3);
            Assert.Equal(90f, Mathf.DeltaAngle(0f, Fp.Yaw), 0);
        }

        [Fact]
        public void TurningDropsThePitchAndSnapsOncePerPushOnAGamepad()
        {
            Play();
            FirstPerson();
            float yaw = Fp.Yaw;
            Pad(right: new Vector2(0.5f, 0.5f));
            // In smooth turning, a diagonal push raises the yaw and drops the pitch to 0, even
            // though the stick also points up.
            Assert.True(Fp.Yaw > yaw);
            Assert.Equal(0f, Fp.Pitch);

            Settings.FirstPersonTurn.Value = TurnMode.Snap;
            Settings.SnapTurnAngle.Value = 45f;
            yaw = Fp.Yaw;
            // Each entry is a stick x held for 3 frames, paired with the total turn since the
            // start. 0.8 snaps 45°, easing to 0.5 or pushing back to 0.8 adds nothing because the
            // push was never released, 0 releases it, and −0.8 snaps 45° back to the start.
            foreach (var (x, turned) in new[] { (0.8f, 45f), (0.5f, 45f), (0.8f, 45f), (0f, 45f), (-0.8f, 0f) })
            {
                Pad(right: new Vector2(x, 0f), frames: 3);
                Assert.Equal(yaw + turned, Fp.Yaw, 3);
            }
        }

        [Fact]
        public void SnapTurningLeavesTheMouseAndSwingAimingToTheGamesRotation()
        {
            Play();
            Settings.FirstPersonTurn.Value = TurnMode.Snap;
            FirstPerson();
            float yaw = Fp.Yaw;
            _mouse = InputSystem.AddDevice<Mouse>();
            // In snap mode the mouse still turns smoothly: a sideways delta of 50 adds 5°, and the
            // vertical 20 leaves the pitch at 0.
            InputSystem.QueueStateEvent(_mouse, new MouseState { delta = new Vector2(50f, 20f) });
            Frames(1);
            Assert.Equal((yaw + 5f, 0f), (Fp.Yaw, Fp.Pitch));

            // While a swing is being aimed, the stick also turns smoothly rather than snapping:
            // 0.8 × 180 × 1.2 × 0.1 s = 17.28° in one frame.
            _player.AsGolfer.StartAimingSwing();
            Pad(right: new Vector2(0.8f, 0f), dt: 0.1f);
            Assert.Equal(yaw + 5f + 0.8f * 180f * 1.2f * 0.1f, Fp.Yaw, 3);
        }

        [Fact]
        public void WalkingTakesTheHeadsYawOutsideAShotAndTheAimStartsWhereYouLook()
        {
            Play();
            Orbit.SetYaw(20f);
            FirstPerson();
            Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.Euler(0f, 60f, 0f));
            // The orbit's 20° becomes the module yaw; with the head turned 60°, walking forward
            // heads 20 + 60 = 80° while the module yaw stays at 20°.
            Pad(left: new Vector2(0f, 1f));
            Walks(80f);
            Assert.Equal(20f, Fp.Yaw);

            var eyes = UnityEngine.Object.FindAnyObjectByType<Uuvr.VrCamera.VrCamera>().transform;
            // Starting a swing aim moves the module yaw to 80°, where the player is looking, and
            // the eyes still face 80° as before, so the view doesn't turn.
            _player.AsGolfer.StartAimingSwing();
            Frames(1);
            Assert.Equal(80f, Fp.Yaw, 3);
            Assert.Equal(80f, Heading(eyes.forward), 3);
            Assert.Contains("[Info:SBGVR] First person: shot aim starts where you're looking (+60° from the view's forward).", Host.Lines());

            // During the shot, turning the head to 90° leaves walking at 80°. Once aiming stops,
            // walking adds the 30° the head turned since the aim began: 80 + 30 = 110°.
            Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.Euler(0f, 90f, 0f));
            Frames(1);
            Walks(80f);
            _player.AsGolfer.StopAimingSwing();
            Frames(1);
            Walks(110f);
        }

        [Fact]
        public void WalkingTakesTheModulesYawWhileTheWeaponCameraSteers()
        {
            // The controllers are unplugged in the finally, so a failing assertion can't leave
            // them connected for later tests.
            var hands = Controllers.Plug();
            try
            {
                Play();
                _player.NetworkedEquippedItem = ItemType.DuelingPistol;
                FirstPerson();
                hands.Right.SetFeatureValue(U.primaryButton, true);
                Frames(1);
                hands.Right.SetFeatureValue(U.primaryButton, false);
                // The head is turned 60° and the hand 20°. After 30 frames of aiming, the weapon
                // camera steers first person and the walking target yaw equals the module yaw,
                // with no head yaw added as in the walking test.
                Host.Headset.SetFeatureValue(U.centerEyeRotation, Quaternion.Euler(0f, 60f, 0f));
                hands.Right.SetFeatureValue(U.deviceRotation, Quaternion.Euler(0f, 20f, 0f));
                _player.Inventory.IsAimingItem = true;
                Frames(30);
                Assert.True(SBGVR.Controls.WeaponMotionCamera.SteersFirstPerson);
                Assert.Equal(Fp.Yaw, _player.Movement.TargetYaw, 3);
            }
            finally { Controllers.Unplug(hands); }
        }

        [Fact]
        public void RailgunScopeKeepsTheFirstPersonYawAndDropsItsZoomWhenPutAway()
        {
            Play();
            _player.NetworkedEquippedItem = ItemType.Railgun;
            FirstPerson();
            // Aiming the railgun enters the scope on the next frame without changing the 50° yaw,
            // the zero pitch or the 1.5 m eye position; 40 more frames bring the field of view to
            // 15.
            Fp.SetYaw(50f);
            _player.Inventory.IsAimingItem = true;
            Frames(1);
            Assert.True(_player.Inventory.IsInFirstPersonAim);
            Assert.Equal((50f, 0f), (Fp.Yaw, Fp.Pitch));
            Near(new Vector3(0f, 1.5f, 0f), View.position);
            Frames(40);
            Assert.Equal(15f, Fp.FieldOfView);

            // Leaving the scope stays in first person with no camera transition and restores the
            // game's own field-of-view setting.
            _player.Inventory.IsAimingItem = false;
            Frames(1);
            Assert.False(_player.Inventory.IsInFirstPersonAim);
            Assert.Equal((CameraModuleType.FirstPerson, false), (Current, CameraModuleController.IsTransitioning));
            Assert.Equal(GameSettings.All.Graphics.FieldOfView, Fp.FieldOfView);
        }
    }
}
