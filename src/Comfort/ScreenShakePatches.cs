using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace SBGVR.Comfort
{
    /// <summary>
    /// While VR is running, the game's Screen shake setting is multiplied by the mod's own
    /// factor, both in the camera's shake update and in its check whether it shakes at all.
    /// </summary>
    [HarmonyPatch]
    internal static class ScreenShakePatches
    {
        /// <summary>
        /// Resolved at type initialization and used to find the getter calls to replace.
        /// </summary>
        private static readonly MethodInfo ScreenshakeFactorGetter =
            AccessTools.PropertyGetter(typeof(GameSettings.GeneralSettings), "ScreenshakeFactor");

        private static readonly MethodInfo FactorMethod =
            AccessTools.Method(typeof(ScreenShakePatches), nameof(Factor));

        /// <summary>
        /// The game's Screen shake setting, multiplied by the mod's own while VR is running.
        /// </summary>
        internal static float Factor(GameSettings.GeneralSettings settings)
        {
            // The game's value passes through unchanged outside VR. Inside, 0.8 × 0.5 gives 0.4.
            float factor = settings.ScreenshakeFactor;
            if (!VrState.IsRunning)
            {
                return factor;
            }
            return factor * Settings.ScreenShake.Value;
        }

        [HarmonyPatch(typeof(CameraModuleController), "UpdateShake")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdateShake(IEnumerable<CodeInstruction> instructions)
        {
            // Both methods must use the same scaled factor, or a factor of 0 could still pass the
            // shake check.
            return ReplaceFactorReads(instructions, "CameraModuleController.UpdateShake");
        }

        [HarmonyPatch(typeof(CameraModuleController), "CanShakeAtAll")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CanShakeAtAll(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceFactorReads(instructions, "CameraModuleController.CanShakeAtAll");
        }

        // each ScreenshakeFactor read becomes a call to Factor, with the settings already on
        // the stack. A method with no such read left throws, so the patch fails loudly.
        private static IEnumerable<CodeInstruction> ReplaceFactorReads(IEnumerable<CodeInstruction> instructions, string method)
        {
            List<CodeInstruction> list = new List<CodeInstruction>();
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(ScreenshakeFactorGetter))
                {
                    // The static Factor takes the settings the instance getter would have consumed
                    // and returns the same float, so the stack stays balanced.
                    CodeInstruction replacement = new CodeInstruction(OpCodes.Call, FactorMethod);
                    // Labels and exception blocks move to the replacement, so jumps and try
                    // regions aimed at the old call still land on it.
                    replacement.labels.AddRange(instruction.labels);
                    replacement.blocks.AddRange(instruction.blocks);
                    list.Add(replacement);
                    replaced++;
                    continue;
                }
                list.Add(instruction);
            }
            if (replaced == 0)
            {
                // Throwing fails the patch instead of leaving shake unscaled without notice.
                throw new System.InvalidOperationException(method + " no longer reads the Screen shake setting");
            }
            return list;
        }
    }
}
