/*
 * Swaps screen-space menu masks for rectangle masks while VR runs, and restores them when it
 * stops. Harmony postfixes on `Mask.OnEnable` and `Mask.OnDisable` feed masks that appear or
 * vanish later into `TrySwap` and `OnMaskDisabled`. `Swapped` is shared state: it maps each
 * switched-off `Mask` to the `RectMask2D` added for it, or to null when the object already had
 * one. `_changing` is raised while this code toggles masks itself, so its own `OnDisable` side
 * effects are ignored.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SBGVR.Hud
{
    // While VR runs, each enabled clip-only mask on a screen-space menu canvas is
    // switched off and a rectangle mask on the same object clips in its place.
    // When VR stops, the added rectangle masks are removed and the original masks
    // are switched back on.
    internal sealed class VrUiMasks : MonoBehaviour
    {
        /// <summary>
        /// Swapping only happens while an enabled instance exists.
        /// </summary>
        private static VrUiMasks _instance;
        private static readonly Dictionary<Mask, RectMask2D> Swapped = new Dictionary<Mask, RectMask2D>();
        /// <summary>
        /// Prevents the `OnDisable` raised by `mask.enabled = false` from removing the entry being
        /// added.
        /// </summary>
        private static bool _changing;

        private void OnEnable()
        {
            _instance = this;
            VrState.Changed += OnVrChanged;
            // Masks already enabled when the component starts mid-VR are swapped here.
            if (VrState.IsRunning)
                SwapAll();
        }

        private void OnDisable()
        {
            VrState.Changed -= OnVrChanged;
            RestoreAll();
            // Cleared only if still this instance, since another may have registered since.
            if (_instance == this)
                _instance = null;
        }

        private static void OnVrChanged(bool running)
        {
            if (running)
                SwapAll();
            else
                RestoreAll();
        }

        internal static void TrySwap(Mask mask)
        {
            if (_instance == null || _changing || !VrState.IsRunning)
                return;
            // `showMaskGraphic` means the mask draws its graphic, so it is not clip-only. Masks
            // already tracked are skipped.
            if (mask == null || !mask.isActiveAndEnabled || mask.showMaskGraphic || Swapped.ContainsKey(mask))
                return;
            if (!OnScreenSpaceMenu(mask))
                return;

            RectMask2D existing = mask.GetComponent<RectMask2D>();
            _changing = true;
            try
            {
                mask.enabled = false;
                // A null value records that nothing was added. Restore then re-enables the mask
                // without destroying the object's own `RectMask2D`.
                Swapped[mask] = existing != null ? null : mask.gameObject.AddComponent<RectMask2D>();
            }
            finally
            {
                _changing = false;
            }
        }

        /// <summary>
        /// When a tracked mask's `OnDisable` runs outside this code's own changes, the entry is
        /// dropped and any added `RectMask2D` is destroyed. `RestoreAll` will no longer re-enable
        /// that mask.
        /// </summary>
        internal static void OnMaskDisabled(Mask mask)
        {
            if (_changing || mask == null)
                return;
            if (!Swapped.TryGetValue(mask, out RectMask2D added))
                return;

            Swapped.Remove(mask);
            if (added != null)
                Destroy(added);
        }

        private static bool OnScreenSpaceMenu(Mask mask)
        {
            Canvas canvas = mask.GetComponentInParent<Canvas>();
            if (canvas == null)
                return false;
            Canvas root = canvas.rootCanvas;
            // A camera-mode canvas with no camera is drawn like an overlay.
            return root.renderMode == RenderMode.ScreenSpaceOverlay
                || (root.renderMode == RenderMode.ScreenSpaceCamera && root.worldCamera == null);
        }

        private static void SwapAll()
        {
            // Inactive masks are skipped here. The `OnEnable` postfix catches them when they
            // activate.
            foreach (Mask mask in FindObjectsByType<Mask>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                TrySwap(mask);
            if (Settings.DiagnosticsEnabled.Value)
                Plugin.Log.LogInfo($"[diag] Menu masks: {Swapped.Count} clip-only mask(s) on screen-space menus clip by rectangle while VR runs.");
        }

        private static void RestoreAll()
        {
            _changing = true;
            try
            {
                foreach (KeyValuePair<Mask, RectMask2D> entry in Swapped)
                {
                    // Null checks cover masks or added components destroyed while swapped.
                    if (entry.Value != null)
                        Destroy(entry.Value);
                    if (entry.Key != null)
                        entry.Key.enabled = true;
                }
            }
            finally
            {
                _changing = false;
                // Cleared in `finally` so the map is empty even if a restore step throws.
                Swapped.Clear();
            }
        }
    }

    [HarmonyPatch]
    internal static class VrUiMaskPatches
    {
        /// <summary>
        /// Runs after `Mask`'s own `OnEnable`, so the swap disables an already enabled mask.
        /// </summary>
        [HarmonyPatch(typeof(Mask), "OnEnable")]
        [HarmonyPostfix]
        private static void MaskEnabled(Mask __instance)
        {
            VrUiMasks.TrySwap(__instance);
        }

        [HarmonyPatch(typeof(Mask), "OnDisable")]
        [HarmonyPostfix]
        private static void MaskDisabled(Mask __instance)
        {
            VrUiMasks.OnMaskDisabled(__instance);
        }
    }
}
