using HarmonyLib;

namespace SBGVR.Hud
{
    // Re-applies the button prompt set after the game refreshes its current device type.
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.RefreshCurrentDeviceType))]
    internal static class MetaButtonPromptPatches
    {
        /// <summary>
        /// The game may reselect its icon set here, so ours is put back at once.
        /// </summary>
        [HarmonyPostfix]
        private static void AfterRefreshCurrentDeviceType() => MetaButtonPrompts.Refresh();
    }
}
