using HarmonyLib;

namespace SBGVR.Comfort
{
    /// <summary>
    /// The game's screen-space effects run against the real camera and read as a second image
    /// inside the headset. They stay off while VR is running.
    /// </summary>
    [HarmonyPatch]
    internal static class ScreenEffectPatches
    {
        /// <summary>
        /// A Harmony prefix returning false skips the game's method, so the effect is not played or
        /// added while VR runs.
        /// </summary>
        [HarmonyPatch(typeof(ImpactFrameController), "PlayImpactFrame")]
        [HarmonyPrefix]
        private static bool PlayImpactFrame()
        {
            return !VrState.IsRunning || Settings.ImpactFrames.Value;
        }

        [HarmonyPatch(typeof(Game.Rendering.FlashFrame.FlashFrameFeature), "AddRenderPasses")]
        [HarmonyPrefix]
        private static bool FlashFrameAddRenderPasses()
        {
            return !VrState.IsRunning || Settings.FlashFrames.Value;
        }

        /// <summary>
        /// The CRT and blur effects have no setting and are always off in VR.
        /// </summary>
        [HarmonyPatch(typeof(Game.Rendering.CRT.CRTFeature), "AddRenderPasses")]
        [HarmonyPrefix]
        private static bool CrtAddRenderPasses()
        {
            return !VrState.IsRunning;
        }

        [HarmonyPatch(typeof(Game.Rendering.Blur.BlurFeature), "AddRenderPasses")]
        [HarmonyPrefix]
        private static bool BlurAddRenderPasses()
        {
            return !VrState.IsRunning;
        }
    }
}
