using UnityEngine;
using UnityEngine.InputSystem;
using SBGVR.Controls;
using Uuvr.VrCamera;

namespace SBGVR.View;

/// First person: the first-person camera module hangs from an eye-height anchor above the
/// player (or the golf cart they sit in), and outside a shot the view follows the head.
internal sealed class FirstPersonView : MonoBehaviour
{
	/// Settling time of the eye-height track, so stand-ups and crouches ease over rather
	/// than step.
	private const float EyeHeightSmoothing = 0.2f;
	/// The game's eye height - the eyes sit this far above the feet at scale 1.
	private const float EyeHeight = 1.5f;
	/// Stick mapping of the one-snap-per-push rule: a stick at rest or being released
	/// re-arms, snaps fire while pushed. The thresholds keep some distance apart so noise
	/// near the edge cannot flutter the state.
	private const float SnapThreshold = 0.7f;
	/// <summary>
	/// SnapReset sits below SnapThreshold. Between 0.3 and 0.7 the armed state holds, for example
	/// at 0.5 neither re-arming nor a snap happens.
	/// </summary>
	private const float SnapReset = 0.3f;

	private static Transform _anchor;
	private static FirstPersonCameraModule _anchoredModule;
	private static bool _owns;
	private static float _eyeHeight;
	private static string _lastStatus;
	private static bool _loggedEyeHeight;
	private static bool _wasAimingShot;
	private static bool _snapArmed = true;

	internal static bool Owns => _owns;

	internal static bool Shows(FirstPersonCameraModule module) =>
		_owns && module != null && ReferenceEquals(module, _anchoredModule);

	internal static void Toggle()
	{
		if (!VrState.IsRunning) return;
		Settings.FirstPerson.Value = !Settings.FirstPerson.Value;
		Plugin.Log.LogInfo(Settings.FirstPerson.Value
			? "First person: on." : "First person: off.");
	}

	private void OnEnable() => VrState.Changed += OnVrChanged;

	private void OnDisable() => VrState.Changed -= OnVrChanged;

	/// <summary>
	/// Re-arming on a VR change means a stick held across the change cannot snap straight away.
	/// </summary>
	private static void OnVrChanged(bool running) => _snapArmed = true;

	private void Update()
	{
		HandleKey();
		Refresh();
		StartShotAimWhereLooking();
	}

	/// When a shot's aim starts, the module is turned to where the player is looking and
	/// the VR recenter is turned back by the same amount, so the view stays put.
	private static void StartShotAimWhereLooking()
	{
		var aiming = _owns && IsAimingShot();
		var started = aiming && !_wasAimingShot;
		_wasAimingShot = aiming;
		if (!started) return;
		var module = _anchoredModule;
		if (!Shows(module) || !ControllerAim.TryGetHeadPose(out _, out var pose)) return;

		// DeltaAngle gives the shortest signed turn, for example from a yaw of 170 to a head yaw
		// of -170 the turn is +20.
		var turn = Mathf.DeltaAngle(module.Yaw, HorizontalYaw(pose));
		// Turns under 0.1 degree are ignored.
		if (Mathf.Abs(turn) < 0.1f) return;
		module.SetYaw(module.Yaw + turn);
		// The recenter is rotated by -turn, so the module's turn and the recenter cancel and the
		// image does not jump.
		VrCameraOffset.RecenterRotation = Quaternion.Euler(0f, -turn, 0f) * VrCameraOffset.RecenterRotation;
		if (Settings.DiagnosticsEnabled.Value)
			Plugin.Log.LogInfo($"First person: shot aim starts where you're looking"
				+ $" ({turn:+0;-0;0}° from the view's forward).");
	}

	/// The first-person key toggles the mode while VR runs. WasPressedThisFrame, not
	/// IsPressed - a held key flips the mode once.
	private static void HandleKey()
	{
		if (!VrState.IsRunning) return;
		var key = Settings.FirstPersonKey.Value;
		if (key == Key.None) return;
		var keyboard = Keyboard.current;
		if (keyboard == null) return;
		if (keyboard[key] is { wasPressedThisFrame: true }) Toggle();
	}

	/// Decides, applies and (dis)owns, once per frame.
	private static void Refresh()
	{
		// Once the game has left first person on its own, the ownership goes with it.
		var moduleType = CameraModuleController.CurrentModuleType;
		// Ownership lapses if the game switched away from first person itself, for example on
		// respawn.
		if (_owns && moduleType != CameraModuleType.FirstPerson) _owns = false;

		var wanted = Settings.FirstPerson.Value;
		var allowed = IsAllowed(out var awayReason);
		LogStatus(wanted, allowed, awayReason);

		if (wanted && allowed)
		{
			// Nothing is taken over mid-transition. From orbit the mode is entered with a
			// transition; an existing first person is adopted as it stands.
			if (!_owns && !CameraModuleController.IsTransitioning)
			{
				if (moduleType == CameraModuleType.Orbit) Enter();
				else if (moduleType == CameraModuleType.FirstPerson) Adopt();
			}
		}
		// The railgun's scope keeps first person until it is put away.
		else if (_owns && !InRailgunScope()) Exit();

		// The viewer is given back to the player only once no transition runs, and only once.
		if (!_owns && _anchoredModule != null && !CameraModuleController.IsTransitioning)
			ReleaseViewer();

		if (!_owns) _snapArmed = true;
	}

	private static bool IsAllowed(out string reason)
	{
		reason = null;
		if (!VrState.IsRunning) return false;
		var player = GameManager.LocalPlayerInfo;
		var movement = GameManager.LocalPlayerMovement;
		if (player == null || movement == null) return false;
		if (!CameraModuleController.TryGetFirstPersonModule(out var module) || module == null) return false;
		var spectator = GameManager.LocalPlayerAsSpectator;
		if (spectator != null && spectator.IsSpectating)
		{
			reason = "spectating";
			return false;
		}
		if (movement.IsKnockedOutOrRecovering)
		{
			reason = "knocked out";
			return false;
		}
		if (movement.IsRespawningOrDrowning)
		{
			reason = "respawning";
			return false;
		}
		return true;
	}

	private static void LogStatus(bool wanted, bool allowed, string reason)
	{
		// A status is set only when first person is wanted but blocked for a named reason. Each
		// change is logged once.
		var status = wanted && !allowed && reason != null ? reason : null;
		if (status == _lastStatus) return;
		var previous = _lastStatus;
		_lastStatus = status;
		if (status != null)
		{
			Plugin.Log.LogInfo($"First person: third person while {status}.");
			return;
		}
		if (wanted && previous != null) Plugin.Log.LogInfo("First person: back in first person.");
	}

	private static bool InRailgunScope()
	{
		var inventory = GameManager.LocalPlayerInventory;
		return inventory != null && inventory.IsInFirstPersonAim;
	}

	private static void Enter()
	{
		if (!CameraModuleController.TryGetFirstPersonModule(out var module) || module == null) return;
		Prepare(module, true);
		_owns = true;
		GameplayCameraManager.TransitionTo(CameraModuleType.FirstPerson);
	}

	private static void Adopt()
	{
		if (!CameraModuleController.TryGetFirstPersonModule(out var module) || module == null) return;
		Prepare(module, false);
		_owns = true;
	}

	/// Hands the camera back to orbit, facing where first person looked.
	private static void Exit()
	{
		_owns = false;
		if (CameraModuleController.TryGetFirstPersonModule(out var module) && module != null
			&& CameraModuleController.TryGetOrbitModule(out var orbit) && orbit != null)
		{
			// The orbit module takes first person's yaw and is updated before the transition, so
			// the transition starts from that direction.
			orbit.SetYaw(module.Yaw);
			orbit.ForceUpdateModule();
		}
		GameplayCameraManager.TransitionTo(CameraModuleType.Orbit);
	}

	internal static bool ShouldRedirectToFirstPerson()
	{
		if (!Settings.FirstPerson.Value || !IsAllowed(out _)) return false;
		if (!CameraModuleController.TryGetFirstPersonModule(out var module) || module == null) return false;
		// Prepare runs only when not owning yet, so a redirect while owning keeps the current yaw
		// and pitch.
		if (!_owns) Prepare(module, true);
		_owns = true;
		return true;
	}

	private static void Prepare(FirstPersonCameraModule module, bool fromOrbit)
	{
		if (fromOrbit)
		{
			if (CameraModuleController.TryGetOrbitModule(out var orbit) && orbit != null)
				module.SetYaw(orbit.Yaw);
			module.CancelFovOverrideInstantly();
		}
		module.SetPitch(0f);
		module.SetRoll(0f);
		// Snapping sets the eye height straight to its target instead of easing from a stale
		// value.
		UpdateAnchor(true);
		module.SetViewer(Anchor());
		module.SetLocalPosition(Vector3.zero);
		_anchoredModule = module;
		_snapArmed = true;
	}

	private static void ReleaseViewer()
	{
		var module = _anchoredModule;
		_anchoredModule = null;
		var player = GameManager.LocalPlayerInfo;
		if (module != null && player != null) module.SetViewer(player.transform);
	}

	/// Keeps the anchored module on the eye-height anchor; while owned, pitch comes from
	/// the weapon camera and, in a golf cart, the yaw from the cart.
	internal static void BeforeModuleUpdate(FirstPersonCameraModule module)
	{
		if (module == null || !ReferenceEquals(module, _anchoredModule)) return;
		UpdateAnchor(false);
		module.SetViewer(_anchor);
		module.SetLocalPosition(Vector3.zero);
		// Once released but not yet handed back, the module stays on the anchor while pitch, roll
		// and yaw are left to the game.
		if (!_owns) return;
		module.SetPitch(WeaponMotionCamera.FirstPersonPitch);
		module.SetRoll(0f);
		// In a golf cart the yaw is the cart's heading, reapplied every update.
		if (TryGetCart(out var cart)) module.SetYaw(HorizontalYaw(cart.rotation));
	}

	private static bool TryGetCart(out Transform cart)
	{
		cart = null;
		var player = GameManager.LocalPlayerInfo;
		if (player == null) return false;
		var seat = player.ActiveGolfCartSeat;
		if (!seat.IsValid() || seat.golfCart == null) return false;
		var movement = seat.golfCart.Movement;
		cart = movement != null ? movement.transform : seat.golfCart.transform;
		return true;
	}

	internal static bool InGolfCart() => _owns && TryGetCart(out _);

	private static void UpdateAnchor(bool snap)
	{
		var player = GameManager.LocalPlayerInfo;
		if (player == null) return;
		var body = player.transform;
		var movement = player.Movement;
		var scale = movement != null ? movement.GetEffectiveCharacterScale() : 1f;
		// For example, 1.5 × character scale 1 × body scale 1 + offset 0.1 gives 1.6 m above the
		// feet.
		var target = EyeHeight * scale * body.lossyScale.y + Settings.FirstPersonEyeOffset.Value;
		_eyeHeight = snap
			? target
			: Mathf.Lerp(_eyeHeight, target, 1 - Mathf.Exp(-Time.unscaledDeltaTime / EyeHeightSmoothing));
		var feet = TryGetCart(out var cart) ? cart.position : body.position;
		// The anchor carries position only. Yaw and pitch stay with the module.
		Anchor().SetPositionAndRotation(feet + Vector3.up * _eyeHeight, Quaternion.identity);
		if (snap) LogEyeHeight(player, scale);
	}

	private static void LogEyeHeight(PlayerInfo player, float scale)
	{
		if (_loggedEyeHeight || !Settings.DiagnosticsEnabled.Value) return;
		// This is logged at most once per run.
		_loggedEyeHeight = true;
		var head = player.HeadBone;
		var headHeight = head != null
			? $"{head.position.y - player.transform.position.y:0.00} m"
			: "unknown";
		Plugin.Log.LogInfo($"First person: eyes {_eyeHeight:0.00} m above the feet "
			+ $"({EyeHeight:0.00} m × scale {scale:0.##}, offset {Settings.FirstPersonEyeOffset.Value:0.00} m); "
			+ "head bone " + headHeight + " above the feet.");
	}

	private static Transform Anchor()
	{
		if (_anchor != null) return _anchor;
		// The anchor is hidden, never saved, and kept across scene loads. It is recreated lazily
		// if it was destroyed.
		var container = new GameObject("SBGVR First Person Eyes") { hideFlags = HideFlags.HideAndDontSave };
		DontDestroyOnLoad(container);
		return _anchor = container.transform;
	}

	/// Whether the local golfer is aiming, charging or swinging.
	internal static bool IsAimingShot()
	{
		var golfer = GameManager.LocalPlayerAsGolfer;
		return golfer != null
			&& (golfer.IsAimingSwing || golfer.IsChargingSwing || golfer.IsSwinging);
	}

	/// The module's yaw as the player's movement reads it: outside a shot, while first
	/// person is shown, the head's yaw.
	internal static float YawOf(FirstPersonCameraModule module)
	{
		// While a shot is aimed or the weapon camera steers, movement keeps the module's own yaw.
		if (Shows(module) && !IsAimingShot() && !WeaponMotionCamera.SteersFirstPerson
			&& ControllerAim.TryGetHeadPose(out _, out var pose))
			return HorizontalYaw(pose);
		return module.Yaw;
	}

	/// The head's ray while first person is shown and outside a shot.
	internal static bool TryGetHeadAimRay(out Vector3 origin, out Vector3 direction)
	{
		if (Shows(_anchoredModule) && !IsAimingShot() && ControllerAim.TryGetHeadPose(out origin, out var pose))
		{
			direction = pose * Vector3.forward;
			return true;
		}
		origin = default;
		direction = default;
		return false;
	}

	private static float HorizontalYaw(Quaternion rotation)
	{
		var forward = rotation * Vector3.forward;
		var planar = new Vector3(forward.x, 0, forward.z);
		// Looking near-straight up or down, the quadrant is taken from the up vector.
		if (planar.sqrMagnitude < 0.04f)
		{
			var up = rotation * Vector3.up;
			planar = forward.y < 0
				? new Vector3(up.x, 0, up.z)
				: new Vector3(-up.x, 0, -up.z);
		}
		// A yaw of 0 faces +z and a yaw of 90 faces +x.
		return Mathf.Atan2(planar.x, planar.z) * Mathf.Rad2Deg;
	}

	/// One snap of SnapTurnAngle per push of the stick.
	internal static void SnapTurn(FirstPersonCameraModule module, float stickX)
	{
		var deflection = Mathf.Abs(stickX);
		if (deflection < SnapReset)
		{
			_snapArmed = true;
			return;
		}
		// A push fires one snap, then the stick must fall below SnapReset before the next.
		if (!_snapArmed || deflection < SnapThreshold) return;
		_snapArmed = false;
		module.SetYaw(module.Yaw + Mathf.Sign(stickX) * Settings.SnapTurnAngle.Value);
	}
}
