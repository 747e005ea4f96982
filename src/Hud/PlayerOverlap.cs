/*
 * Tracks, frame by frame, which players have meshes wholly in front of a camera, and the
 * rectangles those meshes cover on the camera's image plane. `Update` first drops destroyed
 * players. It then passes the local player and each remote player to `Consider`. `Consider`
 * projects the eight corners of each drawn renderer's bounds through `TryProject` and
 * `Encapsulate`. Renderer lists are searched again at most once per `RendererRefreshSeconds`, or
 * when a player is first seen. All working lists are static and reused. The list `Update` returns
 * is the same `Visible` instance, cleared at the start of the next call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SBGVR.Hud
{
    internal static class PlayerOverlap
    {
        /// <summary>
        /// Measured in unscaled time, so the refresh keeps running while the game's time scale is
        /// zero.
        /// </summary>
        private const float RendererRefreshSeconds = 1f;

        // Points nearer to the eye than this are not projected.
        private const float MinimumDepth = 0.01f;

        /// <summary>
        /// Entries persist across frames so renderer lists need not be searched every frame.
        /// Destroyed players are pruned in `Update`.
        /// </summary>
        private static readonly Dictionary<PlayerInfo, PlayerView> Views = new Dictionary<PlayerInfo, PlayerView>();
        private static readonly List<PlayerView> Visible = new List<PlayerView>();
        private static readonly List<PlayerInfo> Gone = new List<PlayerInfo>();
        /// <summary>
        /// Scratch buffers shared by every call, reused to avoid allocating each frame.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();
        private static readonly Vector3[] Corners = new Vector3[8];

        /// <summary>
        /// Starts at zero, so the first `Update` always refreshes.
        /// </summary>
        private static float _nextRefresh;

        // What is known about each player: its renderers, the rectangles they
        // cover in camera space this frame, and its distance from the eye.
        internal sealed class PlayerView
        {
            internal PlayerInfo Player;
            internal readonly List<Renderer> Renderers = new List<Renderer>();
            internal readonly List<Rect> Areas = new List<Rect>();
            internal float Distance;

            /// <summary>
            /// True when any renderer rectangle from this frame intersects `area`. With no
            /// rectangles the answer is false.
            /// </summary>
            internal bool Overlaps(Rect area)
            {
                foreach (Rect part in Areas)
                {
                    if (part.Overlaps(area))
                        return true;
                }
                return false;
            }
        }

        // The players that are on screen and in front of the eye this frame, with
        // the renderers found for each kept up to date as the game adds and loses
        // them.
        internal static List<PlayerView> Update(Camera camera)
        {
            Visible.Clear();
            bool refresh = Time.unscaledTime >= _nextRefresh;
            if (refresh)
                _nextRefresh = Time.unscaledTime + RendererRefreshSeconds;

            // A destroyed player tests false but still works as a key. Keys are collected into
            // `Gone` first, because removing entries while enumerating `Keys` would throw.
            foreach (PlayerInfo player in Views.Keys)
            {
                if (!player)
                    Gone.Add(player);
            }
            foreach (PlayerInfo player in Gone)
                Views.Remove(player);
            Gone.Clear();

            // The local player is considered first, so when visible it comes first in `Visible`.
            Consider(camera, GameManager.LocalPlayerInfo, refresh);
            List<PlayerInfo> remote = GameManager.RemotePlayers;
            if (remote != null)
            {
                foreach (PlayerInfo player in remote)
                    Consider(camera, player, refresh);
            }
            return Visible;
        }

        private static void Consider(Camera camera, PlayerInfo player, bool refresh)
        {
            if (!player)
                return;

            if (!Views.TryGetValue(player, out PlayerView view))
            {
                view = new PlayerView { Player = player };
                Views[player] = view;
                // A newly seen player gets its renderers searched immediately, even between
                // refresh ticks.
                refresh = true;
            }
            if (refresh)
                FindRenderers(view);

            // Cleared even when the player ends up not visible. `Distance` then keeps its old
            // value.
            view.Areas.Clear();
            Transform eye = camera.transform;

            // The first accepted bounds replace this placeholder rather than being merged into it.
            // Merging would pull the world origin into the union.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (Renderer renderer in view.Renderers)
            {
                if (!IsDrawn(renderer))
                    continue;
                Bounds b = renderer.bounds;
                if (TryProject(eye, b, out Rect area))
                {
                    view.Areas.Add(area);
                    if (any) bounds.Encapsulate(b);
                    else bounds = b;
                    any = true;
                }
            }
            // A player with no drawn renderer wholly in front of the eye is left out of `Visible`.
            if (!any)
                return;

            // Measured to the centre of the union of the contributing renderers' world bounds.
            view.Distance = Vector3.Distance(eye.position, bounds.center);
            Visible.Add(view);
        }

        // A renderer counts when it can put something on the screen: enabled,
        // in an active object, not switched off, and not drawing shadows only
        // (a shadow-only renderer puts nothing on the screen).
        internal static bool IsDrawn(Renderer renderer)
        {
            return renderer != null
                && renderer.enabled
                && renderer.gameObject.activeInHierarchy
                && !renderer.forceRenderingOff
                && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
        }

        // Only skinned and plain mesh renderers are kept; those whose material
        // draws after the opaque queue (above 2500) are skipped.
        private static void FindRenderers(PlayerView view)
        {
            view.Renderers.Clear();
            // `true` includes inactive children, so renderers that become active later are already
            // listed. `IsDrawn` filters them each frame.
            view.Player.GetComponentsInChildren(true, Found);
            foreach (Renderer renderer in Found)
            {
                Material material = renderer.sharedMaterial;
                // A renderer with no shared material passes this test.
                if (material != null && material.renderQueue > (int)RenderQueue.GeometryLast)
                    continue;
                if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                    view.Renderers.Add(renderer);
            }
            Found.Clear();
        }

        /// <summary>
        /// Moves `worldPoint` into camera space, divides x and y by depth, and grows `rect` to
        /// include the result. On the first point (`empty`) the rect starts at zero size there.
        /// Example: local (1, 0.5, 2) gives (0.5, 0.25); then (-2, 0, 4) gives (-0.5, 0). The rect
        /// is now x -0.5..0.5, y 0..0.25.
        /// </summary>
        internal static bool Encapsulate(Transform camera, Vector3 worldPoint, ref Rect rect, ref bool empty)
        {
            Vector3 local = camera.InverseTransformPoint(worldPoint);
            // Points at or behind this depth return false and leave `rect` unchanged, since
            // dividing by a tiny or negative z would blow up or flip the point.
            if (local.z <= MinimumDepth)
                return false;

            // Not scaled by field of view or aspect, so rectangles are in tangent units. They can
            // only be compared with rectangles made the same way.
            Vector2 c = new Vector2(local.x / local.z, local.y / local.z);
            if (empty)
            {
                rect = new Rect(c, Vector2.zero);
                empty = false;
            }
            else
            {
                rect.xMin = Mathf.Min(rect.xMin, c.x);
                rect.yMin = Mathf.Min(rect.yMin, c.y);
                rect.xMax = Mathf.Max(rect.xMax, c.x);
                rect.yMax = Mathf.Max(rect.yMax, c.y);
            }
            return true;
        }

        private static bool TryProject(Transform camera, Bounds bounds, out Rect rect)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Corners[0] = new Vector3(min.x, min.y, min.z);
            Corners[1] = new Vector3(max.x, min.y, min.z);
            Corners[2] = new Vector3(min.x, max.y, min.z);
            Corners[3] = new Vector3(max.x, max.y, min.z);
            Corners[4] = new Vector3(min.x, min.y, max.z);
            Corners[5] = new Vector3(max.x, min.y, max.z);
            Corners[6] = new Vector3(min.x, max.y, max.z);
            Corners[7] = new Vector3(max.x, max.y, max.z);

            rect = default(Rect);
            bool empty = true;
            foreach (Vector3 corner in Corners)
            {
                // One corner too near or behind the eye rejects the whole renderer, rather than
                // clipping it.
                if (!Encapsulate(camera, corner, ref rect, ref empty))
                    return false;
            }
            // After all eight corners succeed, `empty` is already false.
            return !empty;
        }
    }
}
