using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SBGVR.Hud
{
    /// <summary>
    /// Where a player stands in front of a marker's canvas, drawn on top with the player's own outline.
    /// </summary>
    /// <remarks>
    /// Each frame, players nearer than a marker and overlapping its area get a stencil bit, nearest first, and each
    /// marker is told which bits cover it.
    /// </remarks>
    internal static class MarkerOcclusion
    {
        /// <summary>
        /// The stencil bits available: players past the eighth nearest share the last one.
        /// </summary>
        private const int StencilBits = 8;

        internal static void Initialize()
        {
            // Touching the registry first makes its own canvas update run before this handler.
            _ = CanvasUpdateRegistry.instance;
            Canvas.willRenderCanvases += OnWillRenderCanvases;
        }

        private static void OnWillRenderCanvases()
        {
            // If any setting is off, eye is null. Every marker is then skipped, gets mask 0, and
            // every occluder is hidden.
            Camera eye = WorldMarker.Enabled && Settings.MarkersOnTop.Value
                && Settings.PlayersCoverMarkers.Value ? VrState.ViewCamera() : null;
            // These collections are reused every frame; clearing them keeps the last frame's
            // entries out.
            Markers.Clear();
            Covering.Clear();
            Masks.Clear();
            Bits.Clear();
            Drawn.Clear();
            Transform eyeTransform = eye != null ? eye.transform : null;

            foreach (WorldMarker marker in WorldMarker.InWorld)
            {
                // Markers always on top, or not drawn on top, can't be covered, so they take no
                // part.
                if (marker == null || eye == null || marker.AlwaysOnTop || !marker.DrawnOnTop
                    || !marker.TryGetArea(eyeTransform, out Rect area))
                {
                    continue;
                }

                Markers.Add(new MarkerInView
                {
                    Marker = marker,
                    Area = area,
                    Distance = Vector3.Distance(eyeTransform.position, marker.Position),
                });
            }

            if (Markers.Count > 0)
            {
                foreach (PlayerOverlap.PlayerView player in PlayerOverlap.Update(eye))
                {
                    foreach (MarkerInView marker in Markers)
                    {
                        if (IsCovering(player, marker))
                        {
                            Covering.Add(player);
                            // A player covering several markers is still added once.
                            break;
                        }
                    }
                }

                // Nearest first, so the nearest players get bits of their own.
                Covering.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                for (int i = 0; i < Covering.Count; i++)
                {
                    PlayerOverlap.PlayerView player = Covering[i];
                    // Players 0 to 6 get bits 1 to 64. Player 7 and everyone after share 128.
                    int bit = 1 << Mathf.Min(i, StencilBits - 1);
                    Bits[player] = bit;
                    if (!Occluders.TryGetValue(player.Player, out PlayerOccluder occluder))
                    {
                        occluder = new PlayerOccluder();
                        Occluders[player.Player] = occluder;
                    }

                    occluder.Draw(player, bit);
                    Drawn.Add(player.Player);
                }

                // A marker's mask is the OR of its covering players' bits. Players 0 and 2 give
                // 0b101, which is 5.
                foreach (MarkerInView marker in Markers)
                {
                    int mask = 0;
                    foreach (PlayerOverlap.PlayerView player in Covering)
                    {
                        if (IsCovering(player, marker))
                        {
                            mask |= Bits[player];
                        }
                    }

                    if (mask != 0)
                    {
                        Masks[marker.Marker] = mask;
                    }
                }
            }

            // This goes over every marker, skipped ones included, so a mask left over from an
            // earlier frame is reset to 0.
            foreach (WorldMarker marker in WorldMarker.InWorld)
            {
                if (marker != null)
                {
                    marker.SetCoveringMask(Masks.TryGetValue(marker, out int mask) ? mask : 0);
                    // This runs after the canvases' rebuild, the last pass before they're drawn.
                    marker.EnforceDrawnMaterials();
                }
            }

            foreach (KeyValuePair<PlayerInfo, PlayerOccluder> pair in Occluders)
            {
                // Unity's == reports a destroyed player as null. Removal waits for the loop below,
                // because changing the dictionary while enumerating it throws.
                if (pair.Key == null)
                {
                    Gone.Add(pair.Key);
                }
                else if (!Drawn.Contains(pair.Key))
                {
                    // Covering no marker this frame.
                    pair.Value.Hide();
                }
            }

            foreach (PlayerInfo player in Gone)
            {
                Occluders[player].Dispose();
                Occluders.Remove(player);
            }

            Gone.Clear();
        }

        private static bool IsCovering(PlayerOverlap.PlayerView player, MarkerInView marker)
        {
            // A player never covers their own marker, and must be nearer to the eye than the
            // marker.
            return player.Player != marker.Marker.Owner && player.Distance < marker.Distance
                && player.Overlaps(marker.Area);
        }

        /// <summary>
        /// One occluder per player; entries whose player has been destroyed are pruned each frame.
        /// </summary>
        private static readonly Dictionary<PlayerInfo, PlayerOccluder> Occluders
            = new();

        private static readonly List<MarkerInView> Markers = new();
        private static readonly List<PlayerOverlap.PlayerView> Covering = new();
        private static readonly Dictionary<WorldMarker, int> Masks = new();
        private static readonly Dictionary<PlayerOverlap.PlayerView, int> Bits = new();
        private static readonly HashSet<PlayerInfo> Drawn = new();
        private static readonly List<PlayerInfo> Gone = new();

        /// <summary>
        /// A marker this frame, with its area in view and its distance from the eye.
        /// </summary>
        private struct MarkerInView
        {
            internal WorldMarker Marker;
            internal Rect Area;
            internal float Distance;
        }
    }

    /// <summary>
    /// Places the game's world-space markers after the game has laid them out.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class MarkerPatches
    {
        /// <summary>
        /// The world-space icons; teammate icons are tied to their player.
        /// </summary>
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(WorldspaceIconUi), "OnPostPostLateBUpdate")]
        private static void IconLayout(WorldspaceIconUi __instance, Vector3 ___worldPosition, bool ___isOffscreen,
            Transform ___parent, WorldspaceIconUiSettings ___settings)
        {
            // Teammate icons, told apart by their settings, are parented under their player.
            bool applicable = WorldMarker.Enabled && !___isOffscreen;
            // Only teammate icons with a parent are tied to a player. Every other icon gets null.
            PlayerInfo player = applicable && ___parent != null
                && ___settings == WorldspaceIconManager.TeammateIconSettings
                    ? ___parent.GetComponentInParent<PlayerInfo>()
                    : null;
            WorldMarker.Place(__instance, ___worldPosition, applicable, player);
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(NameTagUi), "OnPostPostLateBUpdate")]
        private static void NameTagLayout(NameTagUi __instance, Vector3 ___worldPosition, PlayerInfo ___playerInfo,
            bool ___nameTagIsPlayer)
        {
            WorldMarker.Place(__instance, ___worldPosition, WorldMarker.Enabled,
                ___nameTagIsPlayer ? ___playerInfo : null);
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(TargetReticleUi), "OnPostPostLateBUpdate")]
        private static void ReticleLayout(UiVisibilityController ___reticleVisibilityController,
            ButtonPrompt ___interactButtonPrompt, Vector3 ___lastInteractableReticleWorldPosition)
        {
            // The reticle and its prompt belong to no player.
            WorldMarker.Place(___reticleVisibilityController, ___lastInteractableReticleWorldPosition, WorldMarker.Enabled, null);
            // The reticle and its prompt are placed at the same world position.
            WorldMarker.Place(___interactButtonPrompt, ___lastInteractableReticleWorldPosition, WorldMarker.Enabled, null);
        }
    }

    /// <summary>
    /// The world-space icons' off-screen test, measured as an angle from the game camera's forward.
    /// </summary>
    /// <remarks>
    /// An icon counts as off-screen once it lies further than the MarkerViewAngle setting from straight ahead.
    /// </remarks>
    [HarmonyLib.HarmonyPatch]
    internal static class MarkerViewAnglePatches
    {
        /// <summary>
        /// Part of the compiler-generated name of the game's local off-screen test.
        /// </summary>
        private const string LocalFunctionName = ">g__IsOffscreen|";

        private static MethodBase TargetMethod()
        {
            // The off-screen test is found by a name fragment plus a bool return. When none
            // matches, this throws rather than returning null.
            return HarmonyLib.AccessTools.GetDeclaredMethods(typeof(WorldspaceIconUi))
                .FirstOrDefault(m => m.Name.Contains(LocalFunctionName) && m.ReturnType == typeof(bool))
                ?? throw new System.MissingMethodException("WorldspaceIconUi", "<...>g__IsOffscreen|...");
        }

        /// <summary>
        /// Returning false skips the game's test and uses __result instead. Returning true leaves
        /// the game's test in place.
        /// </summary>
        private static bool Prefix(Vector3 ___worldPosition, ref bool __result)
        {
            if (!WorldMarker.Enabled)
            {
                return true;
            }

            Camera camera = GameManager.Camera;
            if (camera == null)
            {
                return true;
            }

            Vector3 toMarker = ___worldPosition - camera.transform.position;
            // With MarkerViewAngle at 60, a marker 70 degrees off the camera's forward counts as
            // off-screen.
            __result = Vector3.Angle(camera.transform.forward, toMarker) > Settings.MarkerViewAngle.Value;
            return false;
        }
    }
}
