using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SBGVR.Controls;
using UnityEngine;

namespace SBGVR.Hud
{
    /// <summary>
    /// Where the game puts the free-aim reticles and their sights: at the guns' own aim point, not where a finger is.
    /// </summary>
    internal static class GameAimPoint
    {
        /// <summary>
        /// The local yaw, in degrees, beyond which the game's answer is replaced with SBGVR's own ray.
        /// </summary>
        private const float MaxLocalYaw = 45;

        /// <summary>
        /// How often the copy of the game's aim is checked against the game's answer.
        /// </summary>
        private const float CrossCheckInterval = 1;

        /// <summary>
        /// How far apart, in metres, the two answers may be before a mismatch is logged.
        /// </summary>
        private const float CrossCheckTolerance = 0.01f;

        /// <summary>
        /// The raycast's hit buffer.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[100];

        /// <summary>
        /// Each set makes a message log only once per weapon or per distinct error.
        /// </summary>
        private static readonly HashSet<ItemType> LoggedWeapons = new HashSet<ItemType>();
        private static readonly HashSet<ItemType> LoggedMismatches = new HashSet<ItemType>();
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();

        private static float _nextCrossCheck;
        /// <summary>
        /// Once set, this is never cleared, and every later call returns false straight away.
        /// </summary>
        private static bool _unavailable;

        /// <summary>
        /// The game's aim point for the firearm in the local player's hand.
        /// </summary>
        /// <remarks>
        /// Uses the game's PlayerInventory.GetFirearmAimPoint and its barrel anchors. Where the game's answer is
        /// turned further than <see cref="MaxLocalYaw"/> to the side, SBGVR's own ray from the game camera is used.
        /// </remarks>
        /// <returns>
        /// False until the local player's firearm is held and its anchors can be read, or when the game's code fails;
        /// the caller keeps the crosshair on the finger.
        /// </returns>
        internal static bool TryGet(out Vector3 point, out float range)
        {
            point = default;
            range = 0;
            if (_unavailable)
            {
                return false;
            }

            try
            {
                return TryGetFromGame(out point, out range);
            }
            catch (System.Exception e) when (e is System.MissingMemberException or System.TypeLoadException)
            {
                _unavailable = true;
                Plugin.Log.LogError("Gun crosshairs: the game's aiming code has changed ("
                    + e.GetBaseException().Message + "). Gun crosshairs use SBGVR's own raycast instead.");
                return false;
            }
            catch (System.Exception e)
            {
                // Each distinct error, keyed by type name plus message, is logged once. Repeats
                // are silent.
                if (LoggedErrors.Add(e.GetType().FullName + e.Message))
                {
                    Plugin.Log.LogWarning($"Gun crosshairs: couldn't get the game's aim point: {e}");
                }

                return false;
            }
        }

        /// <summary>
        /// The body of TryGet, in its own method so a failure in any of it is answered there and never reaches the
        /// game's code that called the patched method.
        /// </summary>
        /// <remarks>
        /// NoInlining so that a member missing from the game fails when this method is compiled, inside TryGet's
        /// catch.
        /// </remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryGetFromGame(out Vector3 point, out float range)
        {
            point = default;
            range = 0;
            PlayerInfo player = GameManager.LocalPlayerInfo;
            ItemSettings settings = GameManager.ItemSettings;
            LayerSettings layers = GameManager.LayerSettings;
            if (player == null || settings == null || layers == null)
            {
                return false;
            }
            PlayerInventory inventory = player.Inventory;
            if (inventory == null)
            {
                return false;
            }

            // NetworkedEquippedItem is this player's weapon on every client, including the host's.
            ItemType weapon = player.NetworkedEquippedItem;
            Vector3 barrel;
            Vector3 forward;
            int layerMask;
            int layerMaskAfterTurning;
            switch (weapon)
            {
                case ItemType.DuelingPistol:
                    barrel = inventory.GetDuelingPistolBarrelEndPosition();
                    forward = inventory.GetDuelingPistolBarrelForward();
                    range = settings.DuelingPistolMaxAimingDistance;
                    layerMask = layerMaskAfterTurning = (int)layers.GunHittablesMask;
                    break;
                case ItemType.ElephantGun:
                    barrel = inventory.GetElephantGunBarrelEndPosition();
                    forward = inventory.GetElephantGunBarrelForward();
                    range = settings.ElephantGunMaxAimingDistance;
                    layerMask = layerMaskAfterTurning = (int)layers.GunHittablesMask;
                    break;
                case ItemType.RocketLauncher:
                    barrel = inventory.GetRocketLauncherBarrelFrontEndPosition();
                    forward = inventory.GetRocketLauncherBarrelForward();
                    range = settings.RocketLauncherMaxAimingDistance;
                    // The rocket launcher aims with the rocket mask but falls back to the gun mask
                    // after turning.
                    layerMask = (int)layers.RocketHittablesMask;
                    layerMaskAfterTurning = (int)layers.GunHittablesMask;
                    break;
                case ItemType.Railgun:
                    // The railgun uses its aimables mask both before and after turning.
                    barrel = inventory.GetRailgunBeamOriginPosition();
                    forward = inventory.GetRailgunBarrelForward();
                    range = settings.RailgunMaxAimingDistance;
                    layerMask = layerMaskAfterTurning = (int)layers.RailgunAimablesMask;
                    break;
                default:
                    return false;
            }

            LogWeapon(weapon, range, layerMask, layerMaskAfterTurning);
            // localDegrees is how far the game's answer turns to the side; only its size is
            // compared.
            point = inventory.GetFirearmAimPoint(barrel, forward, range, layerMask, out float localDegrees);
            // Within the limit the game's answer stands. At 30 degrees it is kept; at -50 degrees
            // it is replaced.
            if (Mathf.Abs(localDegrees) <= MaxLocalYaw)
            {
                CrossCheck(weapon, inventory, point, barrel, forward, range, layerMask);
                return true;
            }

            // Past the limit, the after-turning mask is used with the camera ray.
            point = AimWithoutTurnLimit(inventory, barrel, forward, range, layerMaskAfterTurning);
            return true;
        }

        /// <summary>
        /// A ray from the game camera along its forward: the nearest hit in front of the muzzle that isn't on the
        /// player's own body, or the full range where nothing is hit.
        /// </summary>
        private static Vector3 AimWithoutTurnLimit(PlayerInventory inventory, Vector3 muzzle,
            Vector3 forward, float range, int layerMask)
        {
            Transform camera = ControllerAim.TransformOf(GameManager.Camera);
            Vector3 origin = camera.position;
            Vector3 ahead = camera.forward;
            // RaycastNonAlloc gives hits in no set order, so the loop keeps the nearest itself.
            // Hits beyond the buffer's 100 are never seen.
            int hitCount = Physics.RaycastNonAlloc(new Ray(origin, ahead), Hits, range, layerMask,
                QueryTriggerInteraction.Ignore);
            float distance = float.MaxValue;
            // Nothing acceptable hit: the point stays at full range along the camera's forward.
            Vector3 point = origin + ahead * range;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = Hits[i];
                // A dot product of zero or less means the hit lies on or behind the plane through
                // the muzzle facing along the barrel.
                if (hit.distance >= distance || hit.collider == null
                    || Vector3.Dot(hit.point - muzzle, forward) <= 0f
                    || hit.collider.GetComponentInParent<PlayerInventory>(true) == inventory)
                {
                    // Further than the nearest so far, behind the muzzle, or the player's own.
                    continue;
                }

                distance = hit.distance;
                point = hit.point;
            }

            return point;
        }

        /// <summary>
        /// With diagnostics on, compares SBGVR's own ray with the game's answer at most once a second and logs the
        /// first mismatch per weapon.
        /// </summary>
        private static void CrossCheck(ItemType weapon, PlayerInventory inventory, Vector3 gamePoint,
            Vector3 muzzle, Vector3 forward, float range, int layerMask)
        {
            // This is throttled by time, and a weapon stops being checked after its first
            // mismatch.
            if (!Settings.DiagnosticsEnabled.Value || Time.unscaledTime < _nextCrossCheck
                || LoggedMismatches.Contains(weapon))
            {
                return;
            }

            // The next check time moves on even when the answers agree, so checks run at most once
            // per interval.
            _nextCrossCheck = Time.unscaledTime + CrossCheckInterval;
            Vector3 withoutLimit = AimWithoutTurnLimit(inventory, muzzle, forward, range, layerMask);
            float apart = Vector3.Distance(withoutLimit, gamePoint);
            if (apart <= CrossCheckTolerance)
            {
                return;
            }

            // From here on this weapon is skipped by the Contains test above.
            LoggedMismatches.Add(weapon);
            Plugin.Log.LogWarning($"[diag] Gun crosshairs: SBGVR's copy of the game's aim for the {weapon} is"
                + $" {apart:0.00} m off the game's own; while aiming more than {MaxLocalYaw} degrees to the side, its"
                + " crosshair may not be exact.");
        }

        private static void LogWeapon(ItemType weapon, float range, int layerMask, int layerMaskAfterTurning)
        {
            if (!Settings.DiagnosticsEnabled.Value || !LoggedWeapons.Add(weapon))
            {
                return;
            }

            Plugin.Log.LogInfo($"[diag] Gun crosshairs: the {weapon} aims up to {range:0.#} m, layers"
                + $" 0x{layerMask:X8}" + (layerMaskAfterTurning != layerMask
                    ? $" (0x{layerMaskAfterTurning:X8} after turning)" : "") + ".");
        }
    }
}
