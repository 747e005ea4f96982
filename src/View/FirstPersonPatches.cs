using HarmonyLib;
using UnityEngine;

namespace SBGVR.View;

/// Keeps the game away while First Person owns the camera.
[HarmonyPatch]
internal static class FirstPersonPatches
{
	/// Redirects a switch back to orbit to first person while First Person is wanted and allowed.
	[HarmonyPatch(typeof(CameraModuleController), nameof(CameraModuleController.TransitionToInternal))]
	[HarmonyPrefix]
	private static void KeepFirstPerson(ref CameraModuleType cameraType)
	{
		// A prefix with ref rewrites the argument before the original runs, so the game's own
		// switch to orbit lands in first person.
		if (cameraType == CameraModuleType.Orbit && FirstPersonView.ShouldRedirectToFirstPerson())
			cameraType = CameraModuleType.FirstPerson;
	}

	[HarmonyPatch(typeof(FirstPersonCameraModule), nameof(FirstPersonCameraModule.UpdateModule))]
	[HarmonyPrefix]
	private static void BeforeUpdateModule(FirstPersonCameraModule __instance) =>
		FirstPersonView.BeforeModuleUpdate(__instance);

	/// Pitch input is dropped while first person is shown; in a golf cart there is no
	/// turning at all, and on a gamepad with snap turning the stick turns in snaps.
	[HarmonyPatch(typeof(FirstPersonCameraModule), "Rotate")]
	[HarmonyPrefix]
	private static bool Turn(FirstPersonCameraModule __instance, ref Vector2 axis)
	{
		// Returning true lets the game's Rotate run unchanged.
		if (!FirstPersonView.Shows(__instance)) return true;
		if (FirstPersonView.InGolfCart())
		{
			__instance.InformNoRotation();
			return false;
		}
		// Only the pitch is zeroed, so yaw input still reaches the original Rotate.
		axis.y = 0;
		// Smooth turning, keyboard or mouse input, and shot aiming all fall through to the game's
		// rotation.
		if (Settings.FirstPersonTurn.Value != TurnMode.Snap
			|| !InputManager.UsingGamepad
			|| FirstPersonView.IsAimingShot()) return true;
		// The snap reads the Look action directly. The x value feeds the one-snap-per-push rule.
		var look = PlayerInput.Controls.Camera.Look.ReadValue<Vector2>();
		FirstPersonView.SnapTurn(__instance, look.x);
		__instance.InformNoRotation();
		return false;
	}

	/// The railgun's scope moves the first-person module; its yaw is saved before and put
	/// back afterwards, with the pitch and position reset.
	[HarmonyPatch(typeof(PlayerInventory), "UpdateIsInFirstPersonAim")]
	[HarmonyPrefix]
	private static void BeforeRailgunScope(out float __state)
	{
		// NaN means nothing was saved, so the postfix leaves the module alone when First Person
		// did not own the camera.
		__state = float.NaN;
		if (FirstPersonView.Owns && CameraModuleController.TryGetFirstPersonModule(out var module) && module != null)
			__state = module.Yaw;
	}

	[HarmonyPatch(typeof(PlayerInventory), "UpdateIsInFirstPersonAim")]
	[HarmonyPostfix]
	private static void AfterRailgunScope(PlayerInventory __instance, float __state)
	{
		if (float.IsNaN(__state) || !FirstPersonView.Owns) return;
		if (!CameraModuleController.TryGetFirstPersonModule(out var module) || module == null) return;
		module.SetYaw(__state);
		module.SetPitch(0f);
		module.SetLocalPosition(Vector3.zero);
		// The field-of-view override is dropped once the scope is no longer in use.
		if (!__instance.IsInFirstPersonAim) module.CancelFovOverrideInstantly();
	}
}
