/*
 * Rewrites two PlayerMovement methods so that each read of the first-person camera module's Yaw
 * getter calls FirstPersonView.YawOf instead. The patch fails with an exception if a target method
 * is missing or no longer contains such a read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace SBGVR.View;

/// Walking direction and facing read the first-person camera's yaw through
/// FirstPersonView.YawOf, so the player follows the head while First Person is shown.
[HarmonyPatch]
internal static class FirstPersonMovementPatches
{
	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return Method(nameof(PlayerMovement.ProcessMovementInput));   // walking direction
		yield return Method(nameof(PlayerMovement.UpdateTargetYaw));        // facing
	}

	/// <summary>
	/// A missing method throws here, when Harmony collects the targets.
	/// </summary>
	private static MethodBase Method(string name) =>
		AccessTools.Method(typeof(PlayerMovement), name)
			?? throw new MissingMethodException(nameof(PlayerMovement), name);

	private static IEnumerable<CodeInstruction> Transpiler(
		IEnumerable<CodeInstruction> instructions, MethodBase original)
	{
		var codes = instructions.ToList();
		var rewrites = 0;
		foreach (var code in codes)
			if (code.Calls(GetYaw))
			{
				// The module instance already on the stack becomes YawOf's only argument, so the
				// static call replaces the instance getter without any other change to the IL.
				code.opcode = OpCodes.Call; code.operand = YawOf;
				rewrites++;
			}
		// No rewrite means the patch would have no effect, so this throws instead.
		if (rewrites == 0)
			throw new InvalidOperationException(
				$"PlayerMovement.{original.Name} no longer reads the first-person camera's yaw.");
		return codes;
	}

	private static readonly MethodInfo GetYaw =
		AccessTools.PropertyGetter(typeof(FirstPersonCameraModule), nameof(FirstPersonCameraModule.Yaw));

	private static readonly MethodInfo YawOf =
		AccessTools.Method(typeof(FirstPersonView), nameof(FirstPersonView.YawOf));
}
