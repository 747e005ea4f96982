// Stand-in for the game's player classes: GameManager (the local player, the other players, the gameplay camera and
// the shared settings), PlayerInfo, PlayerMovement, PlayerGolfer, PlayerAnimatorIo, PlayerSpectator, and the golf
// cart a player can sit in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

/// <summary>What the whole game shares: the players, the gameplay camera and the settings assets.</summary>
public static class GameManager
{
    private static readonly List<PlayerInfo> players = new List<PlayerInfo>();
    private static readonly List<PlayerInfo> remotePlayers = new List<PlayerInfo>();

    /// <summary>The camera the gameplay camera controller drives, otherwise the main camera.</summary>
    public static Camera Camera
    {
        get
        {
            CameraModuleController controller = CameraModuleController.Instance;
            Camera camera = controller != null ? controller.GetComponent<Camera>() : null;
            return camera != null ? camera : Camera.main;
        }
    }

    public static ItemSettings ItemSettings { get; set; } = new ItemSettings();
    public static LayerSettings LayerSettings { get; set; } = new LayerSettings();

    /// <summary>The enabled player this client owns.</summary>
    public static PlayerInfo LocalPlayerInfo
    {
        get
        {
            foreach (PlayerInfo player in players)
            {
                if (player != null && player.isLocalPlayer)
                    return player;
            }
            return null;
        }
    }

    public static PlayerInventory LocalPlayerInventory => Part(LocalPlayerInfo, p => p.Inventory);
    public static PlayerMovement LocalPlayerMovement => Part(LocalPlayerInfo, p => p.Movement);
    public static PlayerGolfer LocalPlayerAsGolfer => Part(LocalPlayerInfo, p => p.AsGolfer);
    public static PlayerSpectator LocalPlayerAsSpectator => Part(LocalPlayerInfo, p => p.AsSpectator);

    /// <summary>The enabled players other than the local one; the same list is refilled on each read.</summary>
    public static List<PlayerInfo> RemotePlayers
    {
        get
        {
            remotePlayers.Clear();
            foreach (PlayerInfo player in players)
            {
                if (player != null && !player.isLocalPlayer)
                    remotePlayers.Add(player);
            }
            return remotePlayers;
        }
    }

    internal static void AddPlayer(PlayerInfo player)
    {
        if (!players.Contains(player))
            players.Add(player);
    }

    internal static void RemovePlayer(PlayerInfo player) => players.Remove(player);

    private static T Part<T>(PlayerInfo player, System.Func<PlayerInfo, T> part) where T : Object =>
        player != null ? part(player) : null;
}

/// <summary>A player: the root of the player object, with its equipped item and where its parts are.</summary>
public class PlayerInfo : NetworkBehaviour
{
    private PlayerInventory inventory;
    private PlayerMovement movement;
    private PlayerGolfer golfer;
    private PlayerSpectator spectator;
    private EquipmentSwitcher rightHand;

    /// <summary>The item in the player's hand, as every client sees it.</summary>
    public ItemType NetworkedEquippedItem { get; set; }

    public Transform HeadBone { get; set; }

    /// <summary>The golf cart seat the player sits in; an invalid seat when on foot.</summary>
    public GolfCartSeat ActiveGolfCartSeat { get; set; }

    public PlayerInventory Inventory => inventory != null ? inventory : inventory = GetComponent<PlayerInventory>();
    public PlayerMovement Movement => movement != null ? movement : movement = GetComponent<PlayerMovement>();
    public PlayerGolfer AsGolfer => golfer != null ? golfer : golfer = GetComponent<PlayerGolfer>();
    public PlayerSpectator AsSpectator => spectator != null ? spectator : spectator = GetComponent<PlayerSpectator>();

    /// <summary>The hand that holds the equipped item: the first EquipmentSwitcher below the player.</summary>
    public EquipmentSwitcher RightHandEquipmentSwitcher =>
        rightHand != null ? rightHand : rightHand = GetComponentInChildren<EquipmentSwitcher>(true);

    private void OnEnable() => GameManager.AddPlayer(this);

    private void OnDisable() => GameManager.RemovePlayer(this);
}

/// <summary>
/// Walks the local player with the Move input relative to where the camera looks, turns them toward their target
/// yaw, and keeps the knocked-out state and the character's scale.
/// </summary>
public class PlayerMovement : NetworkBehaviour
{
    private const float MoveSpeed = 5f;
    private const float TurnSpeed = 720f;
    private const float KnockoutRecoveryDuration = 1f;

    public float CharacterScale = 1f;

    private float knockedOutTimeLeft;
    private float recoveringTimeLeft;

    public Vector3 Velocity { get; private set; }
    public float TargetYaw { get; private set; }

    public bool IsKnockedOutOrRecovering => knockedOutTimeLeft > 0f || recoveringTimeLeft > 0f;

    /// <summary>Set by the game (here the host) while the player drowns or waits to respawn.</summary>
    public bool IsRespawningOrDrowning { get; set; }

    public float GetEffectiveCharacterScale() => CharacterScale;

    /// <summary>Knocks the player out for the duration; they then take the recovery time to get up.</summary>
    public void KnockOut(float duration)
    {
        knockedOutTimeLeft = duration;
        recoveringTimeLeft = 0f;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (knockedOutTimeLeft > 0f && (knockedOutTimeLeft -= dt) <= 0f)
            recoveringTimeLeft = KnockoutRecoveryDuration;
        else if (recoveringTimeLeft > 0f)
            recoveringTimeLeft -= dt;

        if (!isLocalPlayer)
            return;
        ProcessMovementInput();
        UpdateTargetYaw();
        transform.position += Velocity * dt;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, TargetYaw, 0f), TurnSpeed * dt);
    }

    /// <summary>The walking velocity from the Move input, relative to the first-person camera's yaw in first
    /// person and to the camera's heading otherwise. No walking while knocked out, respawning or in a cart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessMovementInput()
    {
        PlayerInfo info = GetComponent<PlayerInfo>();
        bool seated = info != null && info.ActiveGolfCartSeat.IsValid();
        Vector2 input = PlayerInput.Controls.Gameplay.Move.ReadValue<Vector2>();
        if (seated || IsKnockedOutOrRecovering || IsRespawningOrDrowning || input == Vector2.zero)
        {
            Velocity = Vector3.zero;
            return;
        }
        if (input.sqrMagnitude > 1f)
            input.Normalize();
        float yaw;
        if (CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson
            && CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule firstPerson))
            yaw = firstPerson.Yaw;
        else
            yaw = CameraHeading();
        Velocity = Quaternion.Euler(0f, yaw, 0f) * new Vector3(input.x, 0f, input.y) * (MoveSpeed * GetEffectiveCharacterScale());
    }

    /// <summary>Where the player turns to face: where the first-person camera looks in first person, the camera's
    /// heading while aiming an item, otherwise the way they walk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTargetYaw()
    {
        if (CameraModuleController.CurrentModuleType == CameraModuleType.FirstPerson
            && CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule firstPerson))
        {
            TargetYaw = firstPerson.Yaw;
            return;
        }
        PlayerInventory inventory = GetComponent<PlayerInventory>();
        if (inventory != null && inventory.IsAimingItem)
            TargetYaw = CameraHeading();
        else if (Velocity.sqrMagnitude > 0.0001f)
            TargetYaw = Mathf.Atan2(Velocity.x, Velocity.z) * Mathf.Rad2Deg;
    }

    /// <summary>Turns the player at once to the camera's heading, as when an item is raised.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AlignWithCameraImmediately()
    {
        Camera camera = GameManager.Camera;
        if (camera == null)
            return;
        Vector3 forward = camera.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 1e-6f)
            return;
        TargetYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, TargetYaw, 0f);
    }

    private float CameraHeading()
    {
        Camera camera = GameManager.Camera;
        if (camera == null)
            return transform.eulerAngles.y;
        Vector3 forward = camera.transform.forward;
        return forward.x == 0f && forward.z == 0f ? transform.eulerAngles.y : Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
    }
}

/// <summary>The player as a golfer: a swing is aimed, then charged while the button is held, then swung.</summary>
public class PlayerGolfer : NetworkBehaviour
{
    private const float SwingDuration = 0.6f;

    private enum SwingState
    {
        None,
        Aiming,
        Charging,
        Swinging,
    }

    private SwingState state;
    private float swingTimeLeft;

    public bool IsAimingSwing => state == SwingState.Aiming;
    public bool IsChargingSwing => state == SwingState.Charging;
    public bool IsSwinging => state == SwingState.Swinging;

    public void StartAimingSwing()
    {
        if (state == SwingState.None)
            state = SwingState.Aiming;
    }

    public void StopAimingSwing()
    {
        if (state == SwingState.Aiming)
            state = SwingState.None;
    }

    public void StartChargingSwing()
    {
        if (state == SwingState.Aiming)
            state = SwingState.Charging;
    }

    public void ReleaseSwing()
    {
        if (state != SwingState.Charging)
            return;
        state = SwingState.Swinging;
        swingTimeLeft = SwingDuration;
    }

    private void Update()
    {
        if (state == SwingState.Swinging && (swingTimeLeft -= Time.deltaTime) <= 0f)
            state = SwingState.None;
    }

    /// <summary>The lock-on target nearest the middle of the view, within the rocket launcher's lock-on angle and
    /// distance; the player's own targets don't count.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetBestLockOnTarget(out LockOnTarget target)
    {
        target = null;
        Camera camera = GameManager.Camera;
        if (camera == null)
            return false;
        Transform view = camera.transform;
        ItemSettings settings = GameManager.ItemSettings;
        float bestAngle = float.MaxValue;
        foreach (LockOnTarget candidate in LockOnTarget.Active)
        {
            if (candidate == null || candidate.transform.IsChildOf(transform))
                continue;
            Vector3 toTarget = candidate.transform.position - view.position;
            float distance = toTarget.magnitude;
            if (distance < 0.01f || distance > settings.RocketLauncherLockOnMaxDistance)
                continue;
            float angle = Vector3.Angle(view.forward, toTarget);
            if (angle > settings.RocketLauncherLockOnMaxAngle || angle >= bestAngle)
                continue;
            bestAngle = angle;
            target = candidate;
        }
        return target != null;
    }
}

/// <summary>Feeds the animator: the angle the local player aims at, up or down from the body.</summary>
public class PlayerAnimatorIo : MonoBehaviour
{
    /// <summary>Degrees above the body's horizontal, negative below.</summary>
    public float AimingAngle { get; private set; }

    private void Update()
    {
        PlayerInventory inventory = GetComponent<PlayerInventory>();
        if (inventory != null && inventory.isLocalPlayer && inventory.IsAimingItem)
            UpdateAimingAngle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAimingAngle()
    {
        Camera camera = GameManager.Camera;
        if (camera == null)
            return;
        Vector3 local = transform.InverseTransformDirection(camera.transform.forward);
        AimingAngle = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
    }
}

/// <summary>The player once out of the hole: watching the others.</summary>
public class PlayerSpectator : MonoBehaviour
{
    public bool IsSpectating { get; set; }
}

/// <summary>A golf cart players can sit in; Movement drives it where it has one.</summary>
public class GolfCartInfo : MonoBehaviour
{
    private GolfCartMovement movement;

    public GolfCartMovement Movement => movement != null ? movement : movement = GetComponentInChildren<GolfCartMovement>(true);
}

/// <summary>The driven body of a golf cart: it turns at its steering rate, in degrees per second.</summary>
public class GolfCartMovement : MonoBehaviour
{
    public float SteeringRate;

    private void Update() =>
        transform.rotation = Quaternion.Euler(0f, SteeringRate * Time.deltaTime, 0f) * transform.rotation;
}

/// <summary>A seat in a golf cart; the default is no seat.</summary>
public struct GolfCartSeat
{
    public GolfCartInfo golfCart;
    public int seatIndex;

    public GolfCartSeat(GolfCartInfo golfCart, int seatIndex)
    {
        this.golfCart = golfCart;
        this.seatIndex = seatIndex;
    }

    public bool IsValid() => golfCart != null && seatIndex >= 0;
}
