using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SBGVR.Controls
{
    /// <summary>
    /// Lets the rocket launcher lock on to what's in front of the hand, instead of what's
    /// ahead of the player, which in VR is wherever the head is looking.
    /// </summary>
    [HarmonyPatch]
    internal static class ControllerAimLockOnPatches
    {
        // Picking the lock-on target from the controller's aim rather than the player's forward.
        [HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.TryGetBestLockOnTarget))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> RedirectLockOn(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // The lock-on target search goes through TransformOfForRocketLauncher, so the choice
            // can depend on whether the rocket launcher's lock-on update is running.
            return ControllerAimPatches.Redirect(instructions, original, TransformOfForRocketLauncher);
        }

        static readonly MethodInfo TransformOfForRocketLauncher = AccessTools.Method(
            typeof(ControllerAim),
            nameof(ControllerAim.TransformOfForRocketLauncher));

        static MethodBase RocketLauncherLockOn()
        {
            // Matched by part of its name, and the first match wins. If nothing matches, patching
            // throws instead of quietly patching nothing.
            return AccessTools.GetDeclaredMethods(typeof(PlayerInventory))
                   .FirstOrDefault(m => m.Name.Contains("LocalPlayerUpdateRocketLauncherLockOnTarget"))
                   ?? throw new MissingMethodException(nameof(PlayerInventory), "LocalPlayerUpdateRocketLauncherLockOnTarget");
        }

        [HarmonyPatch]
        internal static class RocketLauncherScope
        {
            static MethodBase TargetMethod()
            {
                return RocketLauncherLockOn();
            }

            static void Prefix()
            {
                // Stays true only while the lock-on update runs.
                ControllerAim.PickingRocketLauncherTarget = true;
            }

            static Exception Finalizer(Exception __exception)
            {
                // A finalizer runs even when the method throws, so the flag can't stay stuck on.
                // Returning the exception rethrows it unchanged.
                ControllerAim.PickingRocketLauncherTarget = false;
                return __exception;
            }
        }
    }
}
