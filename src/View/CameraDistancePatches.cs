using HarmonyLib;
using static GameSettings;

namespace SBGVR.View
{
    /// <summary>Sets the third-person camera's distance in VR from the CameraDistance setting, and
    /// pins the game's field of view while VR runs, so the flat-screen value is left untouched.</summary>
    [HarmonyPatch]
    internal static class CameraDistancePatches
    {
        /// <summary>
        /// The single field of view used for every read while VR runs.
        /// </summary>
        internal const int VrFov = 60;

        /// <summary>The field of view the game reads: VR pins it, so the flat screen's field of
        /// view is never used or shown while VR runs.</summary>
        [HarmonyPatch(typeof(GraphicsSettings), nameof(GraphicsSettings.FieldOfView), MethodType.Getter)]
        [HarmonyPostfix]
        private static void ReadFov(ref int __result)
        {
            // Only the value the getter returns changes. The stored flat-screen value is
            // untouched.
            if (VrState.IsRunning) __result = VrFov;
        }

        /// <summary>While VR runs, the game can't change the flat screen's field of view.</summary>
        [HarmonyPatch(typeof(GraphicsSettings), nameof(GraphicsSettings.FieldOfView), MethodType.Setter)]
        [HarmonyPrefix]
        private static bool WriteFov()
        {
            // Returning false skips the original setter, so writes made while VR runs are dropped
            // rather than saved.
            return !VrState.IsRunning;
        }

        /// <summary>Scales the Orbit module's chase distance by CameraDistance while VR runs.</summary>
        [HarmonyPatch(typeof(OrbitCameraModule), nameof(OrbitCameraModule.GetFovCorrectedDistance))]
        [HarmonyPostfix]
        private static void Distance(ref float __result)
        {
            // Applied after the game's own field-of-view correction. With CameraDistance at 0.5, a
            // distance of 4 becomes 2.
            if (VrState.IsRunning) __result *= Settings.CameraDistance.Value;
        }
    }
}
