/*
 * Each postfix receives the patched component's private fields through Harmony's triple-underscore
 * parameter injection. It passes WorldMarker.Place the UI transform, a world position, whether the
 * marker should show, and the player the marker belongs to. The player is found by searching
 * upward from the target's transform, except for the giant form timer, which already holds one. Of
 * the four markers, only the lock-on marker is drawn on top of everything.
 */
using HarmonyLib;
using UnityEngine;

namespace SBGVR.Hud
{
    // World-space HUD markers placed through WorldMarker after the game positions them:
    // the lock-on marker, the air horn target indicator, the giant form timer and text popups.
    [HarmonyPatch]
    internal static class MoreMarkerPatches
    {
        [HarmonyPatch(typeof(LockOnTargetUi), nameof(LockOnTargetUi.OnLateUpdate))]
        [HarmonyPostfix]
        private static void LockOnTargetLateUpdate(Transform ___container, Vector3 ___worldPosition, bool ___isVisible, LockOnTarget ___target)
        {
            // The marker shows only where the game itself shows it.
            var enabled = WorldMarker.Enabled && ___isVisible;
            // The parent search runs only when the marker is shown; a hidden marker gets a null
            // player.
            WorldMarker.Place(___container, ___worldPosition, enabled, enabled ? PlayerOf(___target) : null, reticle: false, alwaysOnTop: true);
        }

        [HarmonyPatch(typeof(AirhornTargetIndicator), nameof(AirhornTargetIndicator.OnBUpdate))]
        [HarmonyPostfix]
        private static void AirhornTarget(RectTransform ___rectTransform, Transform ___target, Vector3 ___targetWorldOffset)
        {
            var enabled = WorldMarker.Enabled && ___target != null;
            // Without a target, the position is zero and enabled is false, so the position is
            // unused.
            var position = ___target != null ? ___target.position + ___targetWorldOffset : Vector3.zero;
            WorldMarker.Place(___rectTransform, position, enabled, enabled ? PlayerOf(___target) : null, reticle: false, alwaysOnTop: false);
        }

        [HarmonyPatch(typeof(JumboBurgerGiantFormTimerUi), nameof(JumboBurgerGiantFormTimerUi.OnPostPostLateBUpdate))]
        [HarmonyPostfix]
        private static void GiantFormTimer(RectTransform ___rectTransform, Vector3 ___worldPosition, Transform ___parent, PlayerInfo ___parentPlayer)
        {
            // The stored player is passed even when the marker is hidden.
            WorldMarker.Place(___rectTransform, ___worldPosition, WorldMarker.Enabled && ___parent != null, ___parentPlayer, reticle: false, alwaysOnTop: false);
        }

        [HarmonyPatch(typeof(TextPopupUi), nameof(TextPopupUi.OnPostPostLateBUpdate))]
        [HarmonyPostfix]
        private static void TextPopup(RectTransform ___rectTransform, Vector3 ___worldPosition, Transform ___parent)
        {
            var enabled = WorldMarker.Enabled && ___parent != null;
            WorldMarker.Place(___rectTransform, ___worldPosition, enabled, enabled ? PlayerOf(___parent) : null, reticle: false, alwaysOnTop: false);
        }

        /// <summary>
        /// Searches the target and its parents; a null or destroyed target gives null.
        /// </summary>
        private static PlayerInfo PlayerOf(Component target) => target != null ? target.GetComponentInParent<PlayerInfo>() : null;
    }
}
