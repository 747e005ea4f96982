using System.Collections.Generic;
using HarmonyLib;
using SBGVR.Controls;
using UnityEngine;
using UnityEngine.UI;

namespace SBGVR.Hud;

/// <summary>
/// Places the game's weapon reticles in the world at the point the weapon aims at, and exposes
/// that point for the aim line.
/// </summary>
[DefaultExecutionOrder(30000)]
internal sealed class WorldReticles : MonoBehaviour
{
    // Distance used when the aim ray hits nothing.
    private const float SkyDistance = 50f;

    // Aim points are clamped so the cue neither crowds the camera nor vanishes, in meters.
    private const float MinimumDistance = 2f;
    private const float MaximumDistance = 150f;
    private const float MaximumRayDistance = 500f;

    // The aim distance eases toward its target in log space, so a depth change reads as one cue
    // gliding rather than a jump. Time constant of that easing, in seconds.
    private const float GlideSeconds = 0.12f;

    // Hits of the aim ray; the nearest one not belonging to the local player decides.
    private readonly RaycastHit[] _hits = new RaycastHit[32];

    // Reticle components and whether each one draws the aim line, in ReticleFields' order.
    private readonly List<Component> _reticles = new();
    private readonly List<bool> _drawsAimLine = new();

    // Which reticles belong to guns, which aim at the game's own aim point when it has one.
    private readonly List<bool> _isGun = new();

    /// <summary>
    /// Keyed by name, so reticles that share a name log only once.
    /// </summary>
    private readonly HashSet<string> _loggedCentres = new();

    internal static bool AimShowing { get; private set; }

    /// <summary>The aim point, consistent with <see cref="AimShowing"/>.</summary>
    internal static Vector3 AimPoint { get; private set; }

    private static readonly AccessTools.FieldRef<ReticleManager, GameObject> DisallowedReticle =
        AccessTools.FieldRefAccess<ReticleManager, GameObject>("disallowedReticle");

    /// <summary>
    /// The order matters, because the aim line ends at the first active reticle in this order.
    /// </summary>
    private static readonly string[] ReticleFields =
    [
        "duelingPistolReticle",
        "elephantGunReticle",
        "rocketLauncherReticle",
        "freezeBombReticle",
        "flashCameraReticle",
        "thunderstormReticle",
        "railgunNonZoomReticle",
        "railgunZoomReticle"
    ];

    private static readonly AccessTools.FieldRef<ReticleManager, Reticle>[] Reticles = CreateReticleRefs();
    private static readonly List<Graphic> Graphics = new();
    private static readonly Vector3[] Corners = new Vector3[4];

    private static bool IsGun(string reticleField)
    {
        return reticleField == "duelingPistolReticle" ||
               reticleField == "elephantGunReticle" ||
               reticleField == "rocketLauncherReticle" ||
               reticleField.StartsWith("railgun");
    }

    private static bool DrawsAimLine(string reticleField)
    {
        return !reticleField.StartsWith("railgun") &&
               reticleField != "thunderstormReticle" &&
               reticleField != "flashCameraReticle";
    }

    private static AccessTools.FieldRef<ReticleManager, Reticle>[] CreateReticleRefs()
    {
        var refs = new AccessTools.FieldRef<ReticleManager, Reticle>[ReticleFields.Length];
        for (var i = 0; i < refs.Length; i++)
        {
            refs[i] = AccessTools.FieldRefAccess<ReticleManager, Reticle>(ReticleFields[i]);
        }
        return refs;
    }

    private void Awake()
    {
        AfterGameLayout.Reticles = this;
    }

    private void OnDestroy()
    {
        // Clears the slot only if it still refers to this instance, so a newer instance's
        // registration survives.
        if (AfterGameLayout.Reticles == this)
        {
            AfterGameLayout.Reticles = null;
        }
    }

    private void LateUpdate()
    {
        if (!AfterGameLayout.Registered)
        {
            Place();
        }
    }

    private float _logDistance;
    private bool _wasShowing;

    internal void Place()
    {
        // The three lists are rebuilt on every call and must stay index-aligned.
        _reticles.Clear();
        _drawsAimLine.Clear();
        _isGun.Clear();
        if (SingletonBehaviour<ReticleManager>.HasInstance)
        {
            var manager = SingletonBehaviour<ReticleManager>.Instance;
            for (var i = 0; i < Reticles.Length; i++)
            {
                var reticle = Reticles[i](manager);
                // Unassigned fields are skipped, so list indices need not match ReticleFields
                // indices.
                if (reticle == null)
                {
                    continue;
                }

                _reticles.Add(reticle);
                _drawsAimLine.Add(DrawsAimLine(ReticleFields[i]));
                _isGun.Add(IsGun(ReticleFields[i]));
            }

            var disallowed = DisallowedReticle(manager);
            if (disallowed != null)
            {
                _reticles.Add(disallowed.transform);
                _drawsAimLine.Add(false);
                _isGun.Add(false);
            }
        }

        // Reticles are only placed in the world while a view camera exists and the setting is on.
        var camera = WorldMarker.Enabled && Settings.WorldSpaceReticles.Value ? VrState.ViewCamera() : null;
        var showing = false;
        var aimLineShown = false;
        var gunShown = false;
        if (camera != null)
        {
            for (var i = 0; i < _reticles.Count; i++)
            {
                if (!_reticles[i].gameObject.activeSelf)
                {
                    continue;
                }

                showing = true;
                if (_drawsAimLine[i])
                {
                    aimLineShown = true;
                }

                if (_isGun[i])
                {
                    gunShown = true;
                }
            }
        }

        // The ray comes from the held weapon when there is one, otherwise from the view camera.
        var target = Vector3.zero;
        if (showing)
        {
            if (!ControllerAim.TryGetWeaponRay(out var origin, out var direction))
            {
                origin = camera.transform.position;
                direction = camera.transform.forward;
            }

            // Normalised so that direction times exp(log distance) is the distance in meters.
            direction.Normalize();

            // Gun reticles use the game's own aim point, clamped between the minimum distance and
            // the game's hit distance; everything else uses the aim ray's hit distance.
            // Both branches give at least MinimumDistance, so the log is always finite. Max keeps
            // the clamp's upper bound from falling below its lower bound when the game's hit
            // distance is under 2 m.
            var depth = Mathf.Log(gunShown && GameAimPoint.TryGet(out var game, out var hit)
                ? Mathf.Clamp(Vector3.Distance(origin, game), MinimumDistance, Mathf.Max(MinimumDistance, hit))
                : AimDistance(origin, direction));

            // Exponential easing that does not depend on frame rate. At 60 fps the step is 1 -
            // exp(-0.0167 / 0.12), about 0.13 of the remaining gap per frame. Halfway between 2 m
            // and 150 m in log space is about 17 m, not 76 m. The first frame after the reticles
            // appear snaps straight to the target.
            _logDistance = _wasShowing
                ? Mathf.Lerp(_logDistance, depth, 1f - Mathf.Exp(-Time.unscaledDeltaTime / GlideSeconds))
                : depth;
            target = origin + direction * Mathf.Exp(_logDistance);
        }

        // Updated only after the easing step, so the next frame knows whether to glide or snap.
        _wasShowing = showing;

        // Every reticle is placed, including inactive ones, which are placed as not shown.
        foreach (var reticle in _reticles)
        {
            WorldMarker.Place(reticle, target, showing && reticle.gameObject.activeSelf, reticle: true);
        }

        // If no reticle drawing the aim line is active, AimPoint stays the eased target.
        AimShowing = aimLineShown;
        AimPoint = target;
        if (!aimLineShown)
        {
            return;
        }

        // The aim line ends at the drawn centre of the first active reticle that draws it.
        for (var i = 0; i < _reticles.Count; i++)
        {
            if (!_drawsAimLine[i] || !_reticles[i].gameObject.activeSelf)
            {
                continue;
            }

            if (TryGetDrawnCentre(_reticles[i].transform, out var centre))
            {
                AimPoint = centre;
            }

            // This runs after AimPoint may have moved to the drawn centre, so the logged offset is
            // centre minus target.
            LogCentreOffset(_reticles[i], target);
            break;
        }
    }

    /// <summary>
    /// The centre of the union of the reticle's visible graphics, in world space.
    /// </summary>
    private static bool TryGetDrawnCentre(Transform reticle, out Vector3 centre)
    {
        centre = default;
        var bounds = default(Bounds);
        var found = false;
        // Fills the shared static list, skipping inactive children. The list is cleared
        // afterwards, so it holds no references between calls.
        reticle.GetComponentsInChildren(false, Graphics);
        foreach (var graphic in Graphics)
        {
            // Disabled or fully transparent graphics do not widen the drawn area.
            if (!graphic.enabled || graphic.color.a <= 0f)
            {
                continue;
            }

            graphic.rectTransform.GetWorldCorners(Corners);
            foreach (var corner in Corners)
            {
                // The bounds start from the first corner, because default(Bounds) would also
                // include the world origin.
                if (!found)
                {
                    bounds = new Bounds(corner, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(corner);
                }
                found = true;
            }
        }

        Graphics.Clear();
        if (found)
        {
            centre = bounds.center;
        }
        return found;
    }

    /// <summary>Logs, once per reticle, how far its drawn centre sits from the placed point.</summary>
    private void LogCentreOffset(Component reticle, Vector3 target)
    {
        if (!Settings.DiagnosticsEnabled.Value || !_loggedCentres.Add(reticle.name))
        {
            return;
        }

        var scale = reticle.transform.lossyScale.y;
        // The offset is in the reticle's local units. A zero scale is guarded so the inverse
        // transform is never taken through it.
        var offset = scale > 0f ? reticle.transform.InverseTransformVector(AimPoint - target) : Vector3.zero;
        Plugin.Log.LogInfo($"[diag] Aim line: '{reticle.name}' is drawn centred {offset.x:0.#}, {offset.y:0.#} " +
                           "HUD units from its origin; the line ends at the drawn centre.");
    }

    private float AimDistance(Vector3 origin, Vector3 direction)
    {
        // All layers except Ignore Raycast.
        var count = Physics.RaycastNonAlloc(origin, direction, _hits, MaximumRayDistance,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        var player = GameManager.LocalPlayerInfo;
        var distance = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            // The hits are not sorted, so the nearest one is tracked. Hits beyond the buffer's 32
            // are not seen.
            if (_hits[i].distance >= distance || _hits[i].collider == null)
            {
                continue;
            }

            // The player's own body should not stop the ray.
            if (player != null && _hits[i].collider.transform.IsChildOf(player.transform))
            {
                continue;
            }

            distance = _hits[i].distance;
        }

        // Example: a miss gives 50 m, a hit at 0.5 m gives 2 m, and a hit at 300 m gives 150 m.
        return Mathf.Clamp(distance < float.MaxValue ? distance : SkyDistance, MinimumDistance, MaximumDistance);
    }
}
