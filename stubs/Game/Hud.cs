// Stand-in for the game's HUD classes: the gameplay HUD canvas, world-space icons, name tags, the interact and weapon
// reticles, the lock-on marker, air horn target indicators, the giant form timer, text popups and button prompts.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Lays HUD elements out over the game camera's view of a world point.</summary>
internal static class HudLayout
{
    /// <summary>
    /// Puts the element at the screen point of <paramref name="worldPosition"/> (on a screen-space overlay canvas a
    /// position is in pixels); false, and the element left where it is, with no game camera or the point behind it.
    /// </summary>
    internal static bool TryPlace(Transform element, Vector3 worldPosition)
    {
        Camera camera = GameManager.Camera;
        if (camera == null || element == null)
            return false;
        Vector3 screen = camera.WorldToScreenPoint(worldPosition);
        if (screen.z <= 0f)
            return false;
        element.position = new Vector3(screen.x, screen.y, 0f);
        return true;
    }

    internal static T Child<T>(Component owner, string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(owner.transform, false);
        T existing = child.GetComponent<T>();
        return existing != null ? existing : child.AddComponent<T>();
    }
}

/// <summary>The gameplay HUD's screen-space canvas, on the same object.</summary>
public class GameplayScreenspaceUiCanvas : SingletonBehaviour<GameplayScreenspaceUiCanvas>
{
    private Canvas canvas;

    public static Canvas Canvas => HasInstance ? Instance.canvas : null;

    protected override void Awake()
    {
        base.Awake();
        canvas = GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        }
    }
}

/// <summary>How a kind of world-space icon sits: its offset from the thing it follows.</summary>
public class WorldspaceIconUiSettings : ScriptableObject
{
    public Vector3 worldOffset;
}

/// <summary>An icon over a world point, placed while the point is on screen.</summary>
public class WorldspaceIconUi : MonoBehaviour, IPostPostLateBUpdateCallback
{
    [SerializeField] private WorldspaceIconUiSettings settings;
    private Transform parent;
    private Vector3 worldPosition;
    private bool isOffscreen;

    public bool IsOffscreen => isOffscreen;

    /// <summary>Follows <paramref name="parent"/> (plus the settings' offset), or stays at a fixed point without one.</summary>
    public void Initialize(Transform parent, WorldspaceIconUiSettings settings, Vector3 fixedWorldPosition = default)
    {
        this.parent = parent;
        this.settings = settings;
        worldPosition = fixedWorldPosition;
    }

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        if (parent != null)
            worldPosition = parent.position + (settings != null ? settings.worldOffset : Vector3.zero);
        isOffscreen = IsOffscreen();
        if (!isOffscreen)
            HudLayout.TryPlace(transform, worldPosition);

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsOffscreen()
        {
            Camera view = GameManager.Camera;
            if (view == null)
                return true;
            Vector3 viewport = view.WorldToViewportPoint(worldPosition);
            return viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f;
        }
    }
}

/// <summary>Makes the world-space icons, under its own object on the HUD canvas.</summary>
public class WorldspaceIconManager : SingletonBehaviour<WorldspaceIconManager>
{
    [SerializeField] private WorldspaceIconUiSettings teammateIconSettings;

    /// <summary>The settings teammates' icons are made with; null until a manager is awake.</summary>
    public static WorldspaceIconUiSettings TeammateIconSettings => HasInstance ? Instance.teammateIconSettings : null;

    protected override void Awake()
    {
        base.Awake();
        if (teammateIconSettings == null)
        {
            teammateIconSettings = ScriptableObject.CreateInstance<WorldspaceIconUiSettings>();
            teammateIconSettings.name = "Teammate icon";
            teammateIconSettings.worldOffset = new Vector3(0f, 2.2f, 0f);
        }
    }

    public WorldspaceIconUi AddIcon(Transform parent, WorldspaceIconUiSettings settings, Vector3 fixedWorldPosition = default)
    {
        var icon = HudLayout.Child<WorldspaceIconUi>(this, "Worldspace icon");
        icon.Initialize(parent, settings, fixedWorldPosition);
        return icon;
    }

    public WorldspaceIconUi AddTeammateIcon(PlayerInfo player) => AddIcon(player.transform, teammateIconSettings);
}

/// <summary>A name tag over a player (or over anything else, with no player); its text isn't kept.</summary>
public class NameTagUi : MonoBehaviour, IPostPostLateBUpdateCallback
{
    [SerializeField] private Vector3 worldOffset = new Vector3(0f, 2.5f, 0f);
    private Transform target;
    private PlayerInfo playerInfo;
    private bool nameTagIsPlayer;
    private Vector3 worldPosition;

    public void Initialize(Transform target, PlayerInfo player, string displayName)
    {
        this.target = target != null ? target : player != null ? player.transform : null;
        playerInfo = player;
        nameTagIsPlayer = player != null;
    }

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        if (target == null)
            return;
        worldPosition = target.position + worldOffset;
        HudLayout.TryPlace(transform, worldPosition);
    }
}

/// <summary>Shows or hides a HUD part through a canvas group on its object.</summary>
public class UiVisibilityController : MonoBehaviour
{
    private CanvasGroup canvasGroup;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
    }

    public void SetVisible(bool visible) => canvasGroup.alpha = visible ? 1f : 0f;
}

/// <summary>A button's prompt, shown beside the interact reticle.</summary>
public class ButtonPrompt : MonoBehaviour { }

/// <summary>The interact reticle and its button prompt, over the last thing the player could interact with.</summary>
public class TargetReticleUi : MonoBehaviour, IPostPostLateBUpdateCallback
{
    [SerializeField] private UiVisibilityController reticleVisibilityController;
    [SerializeField] private ButtonPrompt interactButtonPrompt;
    private Transform interactable;
    private Vector3 lastInteractableReticleWorldPosition;

    public UiVisibilityController ReticleVisibilityController => reticleVisibilityController;
    public ButtonPrompt InteractButtonPrompt => interactButtonPrompt;

    /// <summary>What the player can interact with now; null when nothing.</summary>
    public void SetInteractable(Transform target) => interactable = target;

    private void Awake()
    {
        if (reticleVisibilityController == null)
            reticleVisibilityController = HudLayout.Child<UiVisibilityController>(this, "Interact reticle");
        if (interactButtonPrompt == null)
            interactButtonPrompt = HudLayout.Child<ButtonPrompt>(this, "Interact prompt");
    }

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        bool shown = interactable != null;
        // The position is kept after the interactable is gone, so the reticle hides where it was.
        if (shown)
            lastInteractableReticleWorldPosition = interactable.position;
        reticleVisibilityController.SetVisible(shown);
        interactButtonPrompt.gameObject.SetActive(shown);
        HudLayout.TryPlace(reticleVisibilityController.transform, lastInteractableReticleWorldPosition);
        HudLayout.TryPlace(interactButtonPrompt.transform, lastInteractableReticleWorldPosition);
    }
}

/// <summary>A weapon's reticle; shown by the reticle manager.</summary>
public class Reticle : MonoBehaviour
{
    public void SetShown(bool shown)
    {
        if (gameObject.activeSelf != shown)
            gameObject.SetActive(shown);
    }
}

/// <summary>
/// Each BUpdate shows the reticle of the local player's equipped weapon while it is aimed (the railgun's zoomed one
/// in first-person aim), or the disallowed reticle instead while aiming is disallowed, and hides the others.
/// </summary>
public class ReticleManager : SingletonBehaviour<ReticleManager>, IBUpdateCallback
{
    [SerializeField] private Reticle duelingPistolReticle;
    [SerializeField] private Reticle elephantGunReticle;
    [SerializeField] private Reticle rocketLauncherReticle;
    [SerializeField] private Reticle freezeBombReticle;
    [SerializeField] private Reticle flashCameraReticle;
    [SerializeField] private Reticle thunderstormReticle;
    [SerializeField] private Reticle railgunNonZoomReticle;
    [SerializeField] private Reticle railgunZoomReticle;
    [SerializeField] private GameObject disallowedReticle;

    /// <summary>Set by the game while the held item can't be used.</summary>
    public bool AimingDisallowed { get; set; }

    /// <summary>The reticle shown now, or null.</summary>
    public Reticle Shown { get; private set; }

    private Reticle[] All => new[]
    {
        duelingPistolReticle, elephantGunReticle, rocketLauncherReticle, freezeBombReticle, flashCameraReticle,
        thunderstormReticle, railgunNonZoomReticle, railgunZoomReticle,
    };

    protected override void Awake()
    {
        base.Awake();
        Make(ref duelingPistolReticle, nameof(duelingPistolReticle));
        Make(ref elephantGunReticle, nameof(elephantGunReticle));
        Make(ref rocketLauncherReticle, nameof(rocketLauncherReticle));
        Make(ref freezeBombReticle, nameof(freezeBombReticle));
        Make(ref flashCameraReticle, nameof(flashCameraReticle));
        Make(ref thunderstormReticle, nameof(thunderstormReticle));
        Make(ref railgunNonZoomReticle, nameof(railgunNonZoomReticle));
        Make(ref railgunZoomReticle, nameof(railgunZoomReticle));
        if (disallowedReticle == null)
        {
            disallowedReticle = new GameObject(nameof(disallowedReticle), typeof(RectTransform));
            disallowedReticle.transform.SetParent(transform, false);
            disallowedReticle.SetActive(false);
        }
    }

    private void Make(ref Reticle reticle, string name)
    {
        if (reticle != null)
            return;
        reticle = HudLayout.Child<Reticle>(this, name);
        reticle.gameObject.SetActive(false);
    }

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.BUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.BUpdate);

    public void OnBUpdate()
    {
        Reticle wanted = null;
        PlayerInfo player = GameManager.LocalPlayerInfo;
        PlayerInventory inventory = GameManager.LocalPlayerInventory;
        if (player != null && inventory != null && (inventory.IsAimingItem || inventory.IsInFirstPersonAim))
            wanted = ReticleFor(player.NetworkedEquippedItem, inventory.IsInFirstPersonAim);
        bool disallowed = wanted != null && AimingDisallowed;
        Shown = disallowed ? null : wanted;
        foreach (Reticle reticle in All)
        {
            if (reticle != null)
                reticle.SetShown(reticle == Shown);
        }
        if (disallowedReticle != null && disallowedReticle.activeSelf != disallowed)
            disallowedReticle.SetActive(disallowed);
    }

    private Reticle ReticleFor(ItemType item, bool firstPersonAim) => item switch
    {
        ItemType.DuelingPistol => duelingPistolReticle,
        ItemType.ElephantGun => elephantGunReticle,
        ItemType.RocketLauncher => rocketLauncherReticle,
        ItemType.FreezeBomb => freezeBombReticle,
        ItemType.Thunderstorm => thunderstormReticle,
        ItemType.Railgun => firstPersonAim ? railgunZoomReticle : railgunNonZoomReticle,
        _ => null,
    };
}

/// <summary>The rocket launcher's lock-on marker over its target; hidden while the target is behind the camera.</summary>
public class LockOnTargetUi : MonoBehaviour, ILateBUpdateCallback
{
    [SerializeField] private Transform container;
    private LockOnTarget target;
    private Vector3 worldPosition;
    private bool isVisible;

    public Transform Container => container;

    public void SetTarget(LockOnTarget target) => this.target = target;

    private void Awake()
    {
        if (container == null)
            container = HudLayout.Child<RectTransform>(this, "Container");
    }

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.LateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.LateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate()
    {
        isVisible = false;
        if (target != null && target.isActiveAndEnabled)
        {
            worldPosition = target.transform.position;
            isVisible = HudLayout.TryPlace(container, worldPosition);
        }
        if (container.gameObject.activeSelf != isVisible)
            container.gameObject.SetActive(isVisible);
    }
}

/// <summary>Points at what the air horn will hit.</summary>
public class AirhornTargetIndicator : MonoBehaviour, IBUpdateCallback
{
    private RectTransform rectTransform;
    private Transform target;
    private Vector3 targetWorldOffset;

    public void SetTarget(Transform target, Vector3 worldOffset)
    {
        this.target = target;
        targetWorldOffset = worldOffset;
    }

    private void Awake() => rectTransform = transform as RectTransform;

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.BUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.BUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBUpdate()
    {
        if (target != null)
            HudLayout.TryPlace(rectTransform, target.position + targetWorldOffset);
    }
}

/// <summary>The time left in a player's giant form, over that player.</summary>
public class JumboBurgerGiantFormTimerUi : MonoBehaviour, IPostPostLateBUpdateCallback
{
    [SerializeField] private Vector3 worldOffset = new Vector3(0f, 4f, 0f);
    private RectTransform rectTransform;
    private Transform parent;
    private PlayerInfo parentPlayer;
    private Vector3 worldPosition;

    public void Initialize(PlayerInfo player)
    {
        parentPlayer = player;
        parent = player != null ? player.transform : null;
    }

    private void Awake() => rectTransform = transform as RectTransform;

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        if (parent == null)
            return;
        worldPosition = parent.position + worldOffset;
        HudLayout.TryPlace(rectTransform, worldPosition);
    }
}

/// <summary>A short text that rises from a point (following a parent, if it has one) and goes away after its time.</summary>
public class TextPopupUi : MonoBehaviour, IPostPostLateBUpdateCallback
{
    [SerializeField] private float riseSpeed = 0.5f;
    private RectTransform rectTransform;
    private Transform parent;
    private Vector3 offset;
    private Vector3 worldPosition;
    private float duration;
    private float elapsed;

    /// <summary><paramref name="offset"/> is from the parent, or the world point with no parent.</summary>
    public void Initialize(Transform parent, Vector3 offset, float duration)
    {
        this.parent = parent;
        this.offset = offset;
        this.duration = duration;
        elapsed = 0f;
    }

    private void Awake() => rectTransform = transform as RectTransform;

    private void OnEnable() => BUpdate.RegisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    private void OnDisable() => BUpdate.DeregisterCallback(this, BUpdateLoopType.PostPostLateBUpdate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPostPostLateBUpdate()
    {
        elapsed += Time.deltaTime;
        worldPosition = (parent != null ? parent.position : Vector3.zero) + offset + Vector3.up * (riseSpeed * elapsed);
        HudLayout.TryPlace(rectTransform, worldPosition);
        if (elapsed >= duration)
            Destroy(gameObject);
    }
}
