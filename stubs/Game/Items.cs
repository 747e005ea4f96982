// Stand-in for the game's item classes: PlayerInventory (aiming and using the equipped item: the guns' aim point,
// the freeze bomb's throw, the thunderstorm's target, the rocket launcher's lock-on, the railgun's scope), ItemType,
// ItemUseType, LockOnTarget and EquipmentSwitcher.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public enum ItemType
{
    None,
    DuelingPistol,
    ElephantGun,
    RocketLauncher,
    Railgun,
    FreezeBomb,
    Thunderstorm,
}

public enum ItemUseType
{
    NONE,
    PRIMARY_USE,
    SECONDARY_USE,
}

/// <summary>Something the rocket launcher can lock on to; the enabled ones are listed in Active.</summary>
public class LockOnTarget : MonoBehaviour
{
    private static readonly List<LockOnTarget> active = new List<LockOnTarget>();

    public static IReadOnlyList<LockOnTarget> Active => active;

    private void OnEnable() => active.Add(this);

    private void OnDisable() => active.Remove(this);
}

/// <summary>The hand that holds the equipped item; the items' barrels are measured from it.</summary>
public class EquipmentSwitcher : MonoBehaviour
{
}

/// <summary>
/// The local player's use of the equipped item (PlayerInfo.NetworkedEquippedItem). The game sets IsAimingItem while
/// the aim button is held and CurrentItemUse while the item is used. Each frame the local player's inventory aims
/// the railgun through its scope in first person and picks the rocket launcher's lock-on target. The aims read the
/// gameplay camera: the guns hit what lies ahead of it, in front of their barrel.
/// </summary>
public class PlayerInventory : NetworkBehaviour
{
    private const float ScopeTransitionDuration = 0.2f;

    private static readonly RaycastHit[] Hits = new RaycastHit[64];

    // Where each barrel ends, in the hand's space; a barrel points along the hand's forward.
    private static readonly Vector3 DuelingPistolBarrelEnd = new Vector3(0f, 0.05f, 0.25f);
    private static readonly Vector3 ElephantGunBarrelEnd = new Vector3(0f, 0.05f, 0.8f);
    private static readonly Vector3 RocketLauncherBarrelFrontEnd = new Vector3(0f, 0.1f, 0.7f);
    private static readonly Vector3 RailgunBeamOrigin = new Vector3(0f, 0.05f, 0.9f);
    // Where the eye sits behind the railgun's scope, from the player.
    private static readonly Vector3 RailgunScopeEyePosition = new Vector3(0.15f, 1.5f, 0.2f);

    private bool wasAimingItem;

    public bool IsAimingItem { get; set; }
    public ItemUseType CurrentItemUse { get; set; }
    public bool IsUsingItemAtAll => CurrentItemUse != ItemUseType.NONE;
    public bool IsInFirstPersonAim { get; private set; }
    public LockOnTarget RocketLauncherLockOnTarget { get; private set; }

    private PlayerInfo Info => GetComponent<PlayerInfo>();

    private Transform Hand
    {
        get
        {
            PlayerInfo info = Info;
            EquipmentSwitcher hand = info != null ? info.RightHandEquipmentSwitcher : null;
            return hand != null ? hand.transform : transform;
        }
    }

    public Vector3 GetDuelingPistolBarrelEndPosition() => Hand.TransformPoint(DuelingPistolBarrelEnd);
    public Vector3 GetDuelingPistolBarrelForward() => Hand.forward;
    public Vector3 GetElephantGunBarrelEndPosition() => Hand.TransformPoint(ElephantGunBarrelEnd);
    public Vector3 GetElephantGunBarrelForward() => Hand.forward;
    public Vector3 GetRocketLauncherBarrelFrontEndPosition() => Hand.TransformPoint(RocketLauncherBarrelFrontEnd);
    public Vector3 GetRocketLauncherBarrelForward() => Hand.forward;
    public Vector3 GetRailgunBeamOriginPosition() => Hand.TransformPoint(RailgunBeamOrigin);
    public Vector3 GetRailgunBarrelForward() => Hand.forward;

    private void Update()
    {
        if (!isLocalPlayer)
            return;
        if (IsAimingItem && !wasAimingItem)
        {
            PlayerMovement movement = GetComponent<PlayerMovement>();
            if (movement != null)
                movement.AlignWithCameraImmediately();
        }
        wasAimingItem = IsAimingItem;
        UpdateIsInFirstPersonAim();
        LocalPlayerUpdateRocketLauncherLockOnTarget();
    }

    /// <summary>
    /// Where a gun aims: the nearest hit ahead of the camera, up to the range, that lies in front of the barrel and
    /// isn't on this player, or the full range ahead. localYaw is how far that point lies to the side of the player's
    /// facing, seen from the barrel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetFirearmAimPoint(Vector3 backmostPosition, Vector3 barrelForward, float maxDistance, int layerMask,
        out float localYaw)
    {
        Transform view = GameManager.Camera.transform;
        Vector3 origin = view.position;
        Vector3 ahead = view.forward;
        Vector3 point = origin + ahead * maxDistance;
        int count = Physics.RaycastNonAlloc(new Ray(origin, ahead), Hits, maxDistance, layerMask, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            if (hit.distance >= nearest || hit.collider == null
                || Vector3.Dot(hit.point - backmostPosition, barrelForward) <= 0f
                || hit.collider.GetComponentInParent<PlayerInventory>(true) == this)
                continue;
            nearest = hit.distance;
            point = hit.point;
        }
        Vector3 local = transform.InverseTransformDirection(point - backmostPosition);
        localYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        return point;
    }

    /// <summary>A freeze bomb is thrown along the camera's forward, tilted up by the throw pitch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetFreezeBombAimDirection()
    {
        Transform view = GameManager.Camera.transform;
        return Quaternion.AngleAxis(-GameManager.ItemSettings.FreezeBombThrowPitch, view.right) * view.forward;
    }

    /// <summary>The thunderstorm strikes the nearest surface ahead of the camera within its range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetThunderstormAimPoint(out Vector3 point)
    {
        point = default;
        Camera camera = GameManager.Camera;
        if (camera == null)
            return false;
        Transform view = camera.transform;
        int count = Physics.RaycastNonAlloc(new Ray(view.position, view.forward), Hits,
            GameManager.ItemSettings.ThunderstormMaxAimingDistance, GameManager.LayerSettings.ThunderstormAimablesMask,
            QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (Hits[i].distance < nearest)
            {
                nearest = Hits[i].distance;
                point = Hits[i].point;
            }
        }
        return count > 0;
    }

    /// <summary>While the rocket launcher is aimed, keeps the best lock-on target in view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LocalPlayerUpdateRocketLauncherLockOnTarget()
    {
        PlayerInfo info = Info;
        PlayerGolfer golfer = info != null ? info.AsGolfer : null;
        if (golfer == null || info.NetworkedEquippedItem != ItemType.RocketLauncher || !IsAimingItem)
        {
            RocketLauncherLockOnTarget = null;
            return;
        }
        RocketLauncherLockOnTarget = golfer.TryGetBestLockOnTarget(out LockOnTarget target) ? target : null;
    }

    /// <summary>
    /// The railgun aims through its scope: the camera moves to first person, behind the scope, looking where the
    /// third-person camera looked, and zooms in. Putting it down goes back to third person.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIsInFirstPersonAim()
    {
        bool scoped = ShouldBeInFirstPersonAim();
        if (scoped == IsInFirstPersonAim)
            return;
        IsInFirstPersonAim = scoped;
        if (!CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule firstPerson))
            return;
        if (scoped)
        {
            if (CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit))
            {
                firstPerson.SetYaw(orbit.Yaw);
                firstPerson.SetPitch(orbit.Pitch);
            }
            firstPerson.SetViewer(transform);
            firstPerson.SetLocalPosition(RailgunScopeEyePosition);
            ItemSettings settings = GameManager.ItemSettings;
            firstPerson.SetFovOverride(settings.RailgunZoomInitialFov, settings.RailgunZoomFinalFov, settings.RailgunZoomFovChangeDuration);
            GameplayCameraManager.TransitionTo(CameraModuleType.FirstPerson, ScopeTransitionDuration);
        }
        else
        {
            firstPerson.CancelFovOverride();
            GameplayCameraManager.TransitionTo(CameraModuleType.Orbit, ScopeTransitionDuration);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ShouldBeInFirstPersonAim() =>
            IsAimingItem && Info != null && Info.NetworkedEquippedItem == ItemType.Railgun;
    }
}
