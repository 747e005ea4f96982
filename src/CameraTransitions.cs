using HarmonyLib;
using UnityEngine;

namespace SBGVR
{
    internal enum CameraTransitionMode
    {
        Game,
        Fast,
        Instant
    }
}

namespace SBGVR.Comfort
{
    /// <summary>
    /// Speeds up or skips the game's camera transitions while VR is running. Fast turns an
    /// explicit curve into a plain duration of the curve's length and shortens it; Instant
    /// makes the duration zero.
    /// </summary>
    [HarmonyPatch]
    internal static class CameraTransitionPatches
    {
        /// <summary>
        /// A transition takes 35% of its length. A 1 s curve becomes 0.35 s.
        /// </summary>
        private const float FastFactor = 0.35f;

        [HarmonyPatch(typeof(CameraModuleController), "TransitionToInternal")]
        [HarmonyPrefix]
        private static void TransitionToInternal(ref float duration, ref AnimationCurve explicitTransitionCurve)
        {
            if (!VrState.IsRunning)
            {
                return;
            }
            switch (Settings.CameraTransitions.Value)
            {
                case CameraTransitionMode.Fast:
                    // The time of the curve's last key is its length. The curve is dropped so the
                    // shortened plain duration applies.
                    if (explicitTransitionCurve != null && explicitTransitionCurve.length > 0)
                    {
                        duration = explicitTransitionCurve[explicitTransitionCurve.length - 1].time;
                        explicitTransitionCurve = null;
                    }
                    duration *= FastFactor;
                    break;
                case CameraTransitionMode.Instant:
                    // Dropping the curve as well leaves only the zero duration.
                    duration = 0f;
                    explicitTransitionCurve = null;
                    break;
            }
        }
    }
}
