using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.XR;
using SBGVR.View;
using CommonUsages = UnityEngine.XR.CommonUsages;
using InputDevice = UnityEngine.XR.InputDevice;

namespace SBGVR.Controls
{
    /// <summary>
    /// Feeds the VR controllers into the game as a gamepad.
    /// </summary>
    internal sealed class MotionControls : MonoBehaviour
    {
        /// <summary>
        /// The name the virtual device is added to the input system under.
        /// </summary>
        const string GamepadName = "SBGVR Motion Controls";

        /// <summary>
        /// Triggers don't start from an exact zero, and the dead zone is shallow enough to feel like
        /// nothing between them and a press.
        /// </summary>
        const float StickDeadZone = 0.12f;
        const float TriggerDeadZone = 0.05f;

        /// <summary>Past this much push from centre, a thumbstick counts as a d-pad press.</summary>
        const float DPadThreshold = 0.6f;

        /// <summary>How long the primary grip may be held and released for it to read as a quick tap.</summary>
        const float GripTapTime = 0.6f;

        /// <summary>How long the left shoulder stays reported as pressed after that tap.</summary>
        const float GripTapPressTime = 0.06f;

        /// <summary>
        /// Lets the static TryGetController reach the hands. It's cleared on disable only if it
        /// still points here, so another instance's registration is left alone.
        /// </summary>
        static MotionControls _instance;

        readonly Hand _left = new Hand(InputDeviceCharacteristics.Left, "Left");
        readonly Hand _right = new Hand(InputDeviceCharacteristics.Right, "Right");

        Gamepad _gamepad;
        bool _started;
        bool _subscribed;
        GamepadState _lastSent;
        bool _hasSent;

        /// <summary>The virtual gamepad's own device.</summary>
        internal static Gamepad VirtualGamepad { get; private set; }

        /// <summary>Whether the game is currently being played with the virtual gamepad.</summary>
        internal static bool InUse =>
            VirtualGamepad != null && InputManager.UsingGamepad && InputManager.CurrentGamepad == VirtualGamepad;

        /// <summary>Whether either tracked controller is an Oculus Touch controller.</summary>
        internal static bool TouchControllers { get; private set; }

        internal static bool TryGetController(ControllerHand hand, out InputDevice device)
        {
            device = default;
            if (_instance == null) return false;

            device = (hand == ControllerHand.Left ? _instance._left : _instance._right).Device;
            return device.isValid;
        }

        void OnEnable()
        {
            _instance = this;
            VrState.Changed += OnVrChanged;

            // On the first enable, Start does the subscribing. After that, each re-enable
            // subscribes again, because OnDisable unsubscribed.
            if (_started) Subscribe();
        }

        void Start()
        {
            _started = true;
            Subscribe();
        }

        void OnDisable()
        {
            if (_instance == this) _instance = null;
            if (_subscribed)
            {
                InputSystem.onBeforeUpdate -= BeforeInputUpdate;
                _subscribed = false;
            }

            VrState.Changed -= OnVrChanged;
            RemoveGamepad();
        }

        void Subscribe()
        {
            if (_subscribed) return;

            try
            {
                // Registers the callback only - the controllers are read whenever the input system updates.
                InputSystem.onBeforeUpdate += BeforeInputUpdate;
                _subscribed = true;

                Plugin.Log.LogInfo("Motion controls: reading the controllers.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[FAILED] Motion controls: couldn't read the controllers: {e.GetBaseException().Message}");
            }
        }

        void OnVrChanged(bool running)
        {
            // A gamepad left over from a previous VR session would keep driving the game after you've
            // switched back to the flat screen.
            if (!running) RemoveGamepad();
        }

        void BeforeInputUpdate()
        {
            // The before-render and editor updates don't feed the gamepad.
            var update = InputState.currentUpdateType;
            // onBeforeUpdate fires for every update type. The gamepad is fed only from the
            // remaining ones.
            if (update == InputUpdateType.BeforeRender || update == InputUpdateType.Editor) return;

            if (!VrState.IsRunning)
            {
                TouchControllers = false;
                // RemoveGamepad also clears _hasSent. When VR runs again, nothing is sent until a
                // controller leaves rest.
                RemoveGamepad();
                return;
            }

            _left.Refresh();
            _right.Refresh();

            TouchControllers = (_left.IsValid && _left.IsTouch) || (_right.IsValid && _right.IsTouch);

            GamepadState state;
            if (!_left.IsValid && !_right.IsValid)
            {
                // Neither controller is being tracked, so the gamepad is left at rest.
                state = default;
            }
            else
            {
                state = ReadState();
            }

            // Don't bother rewriting an unchanged state every frame, and don't release a resting gamepad
            // that the game was never using in the first place.
            if (_hasSent ? SameState(state, _lastSent) : IsAtRest(state)) return;
            // If the device can't be added, the component disables itself, and OnDisable
            // unsubscribes. There are no further attempts every frame.
            if (!EnsureGamepad()) return;

            InputSystem.QueueStateEvent(_gamepad, state);
            _lastSent = state;
            _hasSent = true;
        }

        /// <summary>
        /// Builds a gamepad report from the two controllers.
        /// </summary>
        GamepadState ReadState()
        {
            bool mirror = Settings.MirrorButtons.Value;

            // Mirrored swaps which hand is primary.
            var primary = mirror ? _right : _left;
            // The left menu button and the left and right device lookups ignore this swap.
            var secondary = mirror ? _left : _right;

            var state = default(GamepadState);
            state.leftStick = Stick(primary.Axis(CommonUsages.primary2DAxis));
            state.leftTrigger = Trigger(primary.Value(CommonUsages.trigger));
            state.rightTrigger = Trigger(secondary.Value(CommonUsages.trigger));

            var rightStick = Stick(secondary.Axis(CommonUsages.primary2DAxis));
            bool aButton = secondary.Button(CommonUsages.primaryButton);
            bool bButton = secondary.Button(CommonUsages.secondaryButton);
            bool xButton = primary.Button(CommonUsages.primaryButton);
            bool yButton = primary.Button(CommonUsages.secondaryButton);

            // Controllers without face buttons still need a way of pressing A/B and X/Y, so their
            // touchpad's four sides stand in for them.
            var padPress = Vector2.zero;
            if (!secondary.HasFaceButtons && secondary.PadClick(out var clicked))
            {
                // The pad's sides form a diamond: top is Y, right is B, bottom is A, left is X.
                switch (Direction(clicked))
                {
                    case 0: yButton = true; break;
                    case 1: bButton = true; break;
                    case 2: aButton = true; break;
                    case 3: xButton = true; break;
                }
            }
            // The primary pad press only becomes a d-pad press outside the grip layer.
            if (!primary.HasFaceButtons && primary.PadClick(out var primaryClicked)) padPress = primaryClicked;

            // Holding the primary grip switches the right stick and face buttons to a second layer;
            // a quick tap of it that used nothing in that layer pulses the left shoulder instead.
            bool primaryGrip = primary.Button(CommonUsages.gripButton);

            float now = Time.unscaledTime;
            // A tap is a press followed by a release within GripTapTime with nothing used in the
            // layer. Pressed at 10.0 and released at 10.4, LeftShoulder reads pressed until 10.46.
            if (primaryGrip && !_layerGripHeld)
            {
                _layerGripPressedAt = now;
                _layerGripLayerUsed = false;
            }
            else if (!primaryGrip && _layerGripHeld && !_layerGripLayerUsed
                && now - _layerGripPressedAt <= GripTapTime)
            {
                _leftShoulderPulseUntil = now + GripTapPressTime;
            }
            _layerGripHeld = primaryGrip;

            if (primaryGrip)
            {
                // In the layer, the right stick is a d-pad and A/B are start and select.
                int direction = rightStick.magnitude >= DPadThreshold ? Direction(rightStick) : -1;
                SetDPad(ref state, direction);
                // The right stick's movement isn't sent while in the layer, so it reads as
                // centred.
                if (aButton) state = state.WithButton(GamepadButton.Start, true);
                if (bButton) state = state.WithButton(GamepadButton.Select, true);
                if (direction >= 0 || aButton || bButton) _layerGripLayerUsed = true;
            }
            else
            {
                state.rightStick = rightStick;
                if (aButton) state = state.WithButton(GamepadButton.A, true);
                if (bButton) state = state.WithButton(GamepadButton.B, true);
                if (padPress != Vector2.zero) SetDPad(ref state, Direction(padPress));
            }

            // X and Y work the same with or without the grip held.
            if (xButton) state = state.WithButton(GamepadButton.X, true);
            if (yButton) state = state.WithButton(GamepadButton.Y, true);
            if (secondary.Button(CommonUsages.gripButton)) state = state.WithButton(GamepadButton.RightShoulder, true);
            if (now < _leftShoulderPulseUntil) state = state.WithButton(GamepadButton.LeftShoulder, true);

            // The left menu button is the game's start button.
            if (_left.Button(CommonUsages.menuButton)) state = state.WithButton(GamepadButton.Start, true);

            // Clicking the primary thumbstick presses X.
            if (primary.HasFaceButtons && primary.Button(CommonUsages.primary2DAxisClick))
                state = state.WithButton(GamepadButton.X, true);
            // On controllers without face buttons, the stick click is used as the pad click, so it
            // isn't also sent as a stick press.
            bool secondaryStickClick = secondary.HasFaceButtons && secondary.Button(CommonUsages.primary2DAxisClick);

            // Clicking the secondary thumbstick while holding the primary grip toggles the first person
            // view, if that's enabled; otherwise the click is the right stick press.
            bool viewToggle = secondaryStickClick && primaryGrip && Settings.FirstPersonControllerToggle.Value;
            // Toggles once per press of the combination, not every frame it's held.
            if (viewToggle && !_viewToggleHeld) FirstPersonView.Toggle();
            _viewToggleHeld = viewToggle;
            if (viewToggle) _layerGripLayerUsed = true; // toggling must not also fire a layer tap-shoulder
            else if (secondaryStickClick) state = state.WithButton(GamepadButton.RightStick, true);

            return state;
        }

        /// <summary>The primary grip's state, tracked against its own last frame.</summary>
        bool _layerGripHeld;
        float _layerGripPressedAt;
        bool _layerGripLayerUsed;

        /// <summary>Whether the first person view toggle was held last frame.</summary>
        bool _viewToggleHeld;

        /// <summary>-1 while not pulsing, or the time (unscaled) the current pulse ends at.</summary>
        float _leftShoulderPulseUntil = -1f;

        bool EnsureGamepad()
        {
            if (_gamepad != null) return true;

            _gamepad = InputSystem.AddDevice<Gamepad>(GamepadName);
            // Set before the null check, so a failed add also clears VirtualGamepad, and InUse
            // reads false.
            VirtualGamepad = _gamepad;
            if (_gamepad == null)
            {
                Plugin.Log.LogError("Motion controls: couldn't add the virtual gamepad.");
                enabled = false;
                return false;
            }

            Plugin.Log.LogInfo(_gamepad.enabled
                ? "Motion controls: VR controller input now goes to a virtual gamepad."
                : "Motion controls: the virtual gamepad was added but the game's input settings disabled it, so the controllers won't do anything.");
            return true;
        }

        void RemoveGamepad()
        {
            // This is reset even when there's no gamepad, so a new session never starts with a
            // grip, toggle or shoulder pulse held over.
            _hasSent = false;
            _layerGripHeld = _viewToggleHeld = false;
            _leftShoulderPulseUntil = -1f;

            if (_gamepad == null) return;

            // The device may already have been removed from the input system by something else.
            if (_gamepad.added) InputSystem.RemoveDevice(_gamepad);
            _gamepad = null;
            VirtualGamepad = null;
            Plugin.Log.LogInfo("Motion controls: virtual gamepad removed.");
        }

        static Vector2 Stick(Vector2 value)
        {
            // With the 0.12 dead zone, a raw push of 0.56 becomes (0.56 - 0.12) / 0.88 = 0.5 in
            // the same direction. Pushes past full travel are capped at 1.
            float magnitude = value.magnitude;
            if (magnitude < StickDeadZone) return Vector2.zero;

            // Rescale so the stick still reaches its full travel just outside the dead zone, rather
            // than starting at 12% of it.
            float scaled = Mathf.Min(1.0f, (magnitude - StickDeadZone) / (1.0f - StickDeadZone));
            return (value / magnitude) * scaled;
        }

        static float Trigger(float value)
        {
            // Not rescaled: a pull of 0.05 reads as 0.05, and anything below it reads as 0.
            return value < TriggerDeadZone ? 0.0f : Mathf.Min(1.0f, value);
        }

        /// <summary>0 = up, 1 = right, 2 = down, 3 = left, by whichever axis is pushed further.</summary>
        static int Direction(Vector2 value)
        {
            // Ties go to the vertical axis, and a zero vector reads as up. Callers keep zero away
            // with the threshold or PadClick's centre check.
            if (Mathf.Abs(value.y) >= Mathf.Abs(value.x)) return value.y >= 0 ? 0 : 2;
            return value.x >= 0 ? 1 : 3;
        }

        static void SetDPad(ref GamepadState state, int direction)
        {
            // -1 or any other value presses nothing.
            switch (direction)
            {
                case 0: state = state.WithButton(GamepadButton.DpadUp, true); break;
                case 1: state = state.WithButton(GamepadButton.DpadRight, true); break;
                case 2: state = state.WithButton(GamepadButton.DpadDown, true); break;
                case 3: state = state.WithButton(GamepadButton.DpadLeft, true); break;
            }
        }

        static bool IsAtRest(GamepadState state)
        {
            return SameState(state, default);
        }

        static bool SameState(GamepadState a, GamepadState b)
        {
            // Exact float comparison, so any change in an axis counts and gets sent.
            return a.buttons == b.buttons
                && a.leftStick == b.leftStick && a.rightStick == b.rightStick
                && a.leftTrigger == b.leftTrigger && a.rightTrigger == b.rightTrigger;
        }

        /// <summary>One controller.</summary>
        sealed class Hand
        {
            const float SearchInterval = 1.0f;

            /// <summary>
            /// Shared by both hands and cleared before each use, so nothing carries over between
            /// searches.
            /// </summary>
            static readonly List<InputDevice> Found = new List<InputDevice>();
            static readonly List<InputFeatureUsage> Usages = new List<InputFeatureUsage>();

            readonly InputDeviceCharacteristics _side;
            readonly string _name;
            InputDevice _device;
            bool _wasValid;
            float _nextSearch;

            public Hand(InputDeviceCharacteristics side, string name)
            {
                _side = side;
                _name = name;
            }

            public bool IsValid => _device.isValid;
            public InputDevice Device => _device;
            public bool HasFaceButtons { get; private set; }
            public bool IsTouch { get; private set; }

            /// <summary>The touchpad input used in place of face buttons; see <see cref="PadClick"/>.</summary>
            InputFeatureUsage<bool> _padClick;
            InputFeatureUsage<Vector2> _padAxis;

            public void Refresh()
            {
                // Once a device is found, it's kept until it reports itself invalid. Only then is
                // a new one searched for.
                if (_device.isValid) return;

                if (_wasValid)
                {
                    _wasValid = false;
                    Plugin.Log.LogInfo($"Motion controls: {_name.ToLowerInvariant()} controller disconnected.");
                }

                // Looking for a controller every frame would be wasteful; once a second is plenty for
                // picking up one being switched on.
                if (Time.unscaledTime < _nextSearch) return;
                _nextSearch = Time.unscaledTime + SearchInterval;

                Found.Clear();
                InputDevices.GetDevicesWithCharacteristics(
                    InputDeviceCharacteristics.Controller | _side,
                    Found);
                if (Found.Count == 0) return;

                // If several devices match, the first one listed is used.
                _device = Found[0];
                _wasValid = true;
                OnConnected();
            }

            void OnConnected()
            {
                Usages.Clear();
                _device.TryGetFeatureUsages(Usages);
                var names = Usages.Select(u => u.name).ToList();

                HasFaceButtons = names.Contains(CommonUsages.primaryButton.name)
                    && names.Contains(CommonUsages.secondaryButton.name);

                // This needs both face buttons and a device name containing "Oculus Touch", in any
                // case.
                IsTouch = HasFaceButtons && _device.name != null
                    && _device.name.IndexOf("Oculus Touch", System.StringComparison.OrdinalIgnoreCase) >= 0;

                // Which 2D input a controller's touchpad (or whatever press stands in for one) reports.
                bool secondary2D = names.Contains(CommonUsages.secondary2DAxisClick.name);
                // Uses the secondary 2D click and axis when the controller has them, and otherwise
                // the primary ones.
                _padClick = secondary2D ? CommonUsages.secondary2DAxisClick : CommonUsages.primary2DAxisClick;
                _padAxis = secondary2D ? CommonUsages.secondary2DAxis : CommonUsages.primary2DAxis;

                Plugin.Log.LogInfo($"Motion controls: {_name.ToLowerInvariant()} controller connected: "
                    + $"\"{_device.name}\" by \"{_device.manufacturer}\" ({_device.characteristics}). "
                    + (HasFaceButtons ? "" : "No face buttons, so touchpad clicks stand in for them. ")
                    + $"Inputs: {string.Join(", ", names)}.");
            }

            /// <summary>A button or a touchpad click that's being pressed right now.</summary>
            public bool Button(InputFeatureUsage<bool> usage)
            {
                return _device.isValid && _device.TryGetFeatureValue(usage, out bool pressed) && pressed;
            }

            public float Value(InputFeatureUsage<float> usage)
            {
                return _device.isValid && _device.TryGetFeatureValue(usage, out float value) ? value : 0.0f;
            }

            public Vector2 Axis(InputFeatureUsage<Vector2> usage)
            {
                return _device.isValid && _device.TryGetFeatureValue(usage, out Vector2 value) ? value : Vector2.zero;
            }

            /// <summary>A touchpad click away from the pad's centre, with where on the pad it was.</summary>
            public bool PadClick(out Vector2 position)
            {
                position = Axis(_padAxis);
                // A click reading exactly at the centre is ignored, since Direction would
                // otherwise take it for up.
                return Button(_padClick) && position != Vector2.zero;
            }
        }
    }
}
