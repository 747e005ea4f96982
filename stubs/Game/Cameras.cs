// Stand-in for the game's gameplay camera: CameraModuleController (the component on the gameplay camera that runs
// one camera module at a time, the transitions between them and the screen shake), GameplayCameraManager, the
// orbit and first-person modules and CameraModuleType.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum CameraModuleType
{
    Orbit,
    FirstPerson,
}

/// <summary>A way of placing the camera. UpdateModule works out the pose and field of view it wants.</summary>
public abstract class CameraModule
{
    public Vector3 Position { get; protected set; }
    public Quaternion Rotation { get; protected set; } = Quaternion.identity;
    public abstract float FieldOfView { get; }

    public abstract void UpdateModule();
}

/// <summary>
/// Sits on the gameplay camera. Each LateUpdate it updates the current module and puts the camera where the module
/// wants it; during a transition it blends from where the camera was to the new module, which becomes current when
/// the transition ends. Screen shake is applied on top, scaled by the General settings' Screen shake.
/// </summary>
[DefaultExecutionOrder(1000)]
public class CameraModuleController : MonoBehaviour
{
    /// <summary>How fast the shake wobbles, in radians per second.</summary>
    private const float ShakeFrequency = 40f;

    private static CameraModuleController instance;

    internal static CameraModuleController Instance => instance;

    private readonly OrbitCameraModule orbitModule = new OrbitCameraModule();
    private readonly FirstPersonCameraModule firstPersonModule = new FirstPersonCameraModule();
    private CameraModuleType currentModuleType = CameraModuleType.Orbit;
    private Camera gameCamera;

    // The camera's pose before shake, which a transition starts from.
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private float fieldOfView = 60f;

    private bool transitioning;
    private CameraModuleType transitionTarget;
    private AnimationCurve transitionCurve;
    private float transitionDuration;
    private float transitionTime;
    private Vector3 transitionFromPosition;
    private Quaternion transitionFromRotation;
    private float transitionFromFieldOfView;

    private float shakeIntensity;
    private float shakeDuration;
    private float shakeTimeLeft;

    public static CameraModuleType CurrentModuleType => instance != null ? instance.currentModuleType : CameraModuleType.Orbit;

    public static bool IsTransitioning => instance != null && instance.transitioning;

    /// <summary>The shake's amplitude this frame, in degrees; 0 while the camera doesn't shake.</summary>
    public float ShakeStrength { get; private set; }

    public static bool TryGetOrbitModule(out OrbitCameraModule module)
    {
        module = instance != null ? instance.orbitModule : null;
        return module != null;
    }

    public static bool TryGetFirstPersonModule(out FirstPersonCameraModule module)
    {
        module = instance != null ? instance.firstPersonModule : null;
        return module != null;
    }

    private void Awake()
    {
        instance = this;
        gameCamera = GetComponent<Camera>();
        position = transform.position;
        rotation = transform.rotation;
        if (gameCamera != null)
            fieldOfView = gameCamera.fieldOfView;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Starts a move to another module: over the curve's length when a curve is given (the curve maps time to how
    /// far along the blend is), otherwise over the duration, eased. Zero makes the new module current at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransitionToInternal(CameraModuleType cameraType, float duration, AnimationCurve explicitTransitionCurve)
    {
        if (cameraType == (transitioning ? transitionTarget : currentModuleType))
            return;
        transitionTarget = cameraType;
        transitionCurve = explicitTransitionCurve != null && explicitTransitionCurve.length > 0 ? explicitTransitionCurve : null;
        transitionDuration = transitionCurve != null ? transitionCurve[transitionCurve.length - 1].time : duration;
        transitionTime = 0f;
        transitionFromPosition = position;
        transitionFromRotation = rotation;
        transitionFromFieldOfView = fieldOfView;
        transitioning = transitionDuration > 0f;
        if (!transitioning)
            currentModuleType = cameraType;
    }

    /// <summary>Shakes the camera with the given amplitude in degrees, fading out over the duration; a weaker
    /// shake doesn't cut a stronger one short.</summary>
    public void AddShake(float intensity, float duration)
    {
        if (duration <= 0f || !CanShakeAtAll())
            return;
        if (shakeTimeLeft > 0f && intensity * duration < shakeIntensity * shakeTimeLeft)
            return;
        shakeIntensity = intensity;
        shakeDuration = duration;
        shakeTimeLeft = duration;
    }

    private CameraModule Module(CameraModuleType type) =>
        type == CameraModuleType.FirstPerson ? firstPersonModule : orbitModule;

    private void LateUpdate()
    {
        if (transitioning)
        {
            CameraModule target = Module(transitionTarget);
            target.UpdateModule();
            transitionTime += Time.deltaTime;
            float t = transitionTime >= transitionDuration ? 1f
                : transitionCurve != null ? transitionCurve.Evaluate(transitionTime)
                : Mathf.SmoothStep(0f, 1f, transitionTime / transitionDuration);
            position = Vector3.LerpUnclamped(transitionFromPosition, target.Position, t);
            rotation = Quaternion.SlerpUnclamped(transitionFromRotation, target.Rotation, t);
            fieldOfView = Mathf.LerpUnclamped(transitionFromFieldOfView, target.FieldOfView, t);
            if (transitionTime >= transitionDuration)
            {
                transitioning = false;
                currentModuleType = transitionTarget;
            }
        }
        else
        {
            CameraModule current = Module(currentModuleType);
            current.UpdateModule();
            position = current.Position;
            rotation = current.Rotation;
            fieldOfView = current.FieldOfView;
        }

        transform.SetPositionAndRotation(position, rotation);
        if (gameCamera != null)
            gameCamera.fieldOfView = fieldOfView;
        UpdateShake();
    }

    /// <summary>Turns the camera by the shake, which fades with the time left and scales with Screen shake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShake()
    {
        ShakeStrength = 0f;
        if (shakeTimeLeft <= 0f)
            return;
        shakeTimeLeft -= Time.deltaTime;
        if (shakeTimeLeft <= 0f || !CanShakeAtAll())
            return;
        ShakeStrength = shakeIntensity * GameSettings.All.General.ScreenshakeFactor * (shakeTimeLeft / shakeDuration);
        float phase = Time.time * ShakeFrequency;
        var wobble = new Vector3(Mathf.Sin(phase), Mathf.Sin(phase * 1.31f + 1.7f), 0.5f * Mathf.Sin(phase * 0.77f + 0.4f));
        transform.rotation = rotation * Quaternion.Euler(wobble * ShakeStrength);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanShakeAtAll() => GameSettings.All.General.ScreenshakeFactor > 0f;
}

/// <summary>The game's entry for moving the gameplay camera to another module.</summary>
public static class GameplayCameraManager
{
    public static void TransitionTo(CameraModuleType cameraType, float duration = 0.5f, AnimationCurve explicitTransitionCurve = null)
    {
        CameraModuleController controller = CameraModuleController.Instance;
        if (controller != null)
            controller.TransitionToInternal(cameraType, duration, explicitTransitionCurve);
    }
}

/// <summary>
/// Third person: circles the local player (or their golf cart) at a distance, looking at a point above them. The distance is measured
/// at a 60 degree field of view and corrected for the one set, so the player keeps their size on screen.
/// </summary>
public class OrbitCameraModule : CameraModule
{
    private const float ReferenceFieldOfView = 60f;
    private const float Distance = 4f;
    private const float PivotHeight = 1.5f;
    private const float MinPitch = -70f;
    private const float MaxPitch = 80f;

    /// <summary>While set (in a golf cart), the yaw follows the subject's facing.</summary>
    private bool yawLockedToSubjectForward;

    public float Yaw { get; private set; }
    public float Pitch { get; private set; } = 15f;

    public override float FieldOfView => GameSettings.All.Graphics.FieldOfView;

    public void SetYaw(float yaw) => Yaw = yaw;

    public void SetPitch(float pitch) => Pitch = Mathf.Clamp(pitch, MinPitch, MaxPitch);

    /// <summary>The distance to the subject at the field of view set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFovCorrectedDistance()
    {
        float fov = Mathf.Clamp(FieldOfView, 1f, 179f);
        return Distance * Mathf.Tan(ReferenceFieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
    }

    /// <summary>Updates the pose now, even while another module is current.</summary>
    public void ForceUpdateModule() => UpdateModule();

    public override void UpdateModule()
    {
        PlayerInfo subject = GameManager.LocalPlayerInfo;
        if (subject == null)
            return;
        // In a golf cart the camera follows the cart and looks the way it drives.
        GolfCartSeat seat = subject.ActiveGolfCartSeat;
        yawLockedToSubjectForward = seat.IsValid();
        Transform body = seat.IsValid() ? seat.golfCart.transform : subject.transform;
        if (yawLockedToSubjectForward)
            Yaw = body.eulerAngles.y;
        Rotation = Quaternion.Euler(Pitch, Yaw, 0f);
        Vector3 pivot = body.position + Vector3.up * PivotHeight;
        Position = pivot - Rotation * Vector3.forward * GetFovCorrectedDistance();
    }
}

/// <summary>
/// First person: the camera sits at a local offset from its viewer (the player, by default), turned by its own yaw,
/// pitch and roll, which the Look input rotates. An item can override its field of view, such as the railgun's scope.
/// </summary>
public class FirstPersonCameraModule : CameraModule
{
    // Degrees per second at full stick, and degrees per unit of mouse movement.
    private const float GamepadLookSpeed = 180f;
    private const float MouseLookSensitivity = 0.1f;
    // A held stick speeds the turn up to this many times over the acceleration time.
    private const float GamepadLookAcceleration = 2f;
    private const float GamepadLookAccelerationTime = 0.5f;
    // How long a cancelled field-of-view override takes to ease back.
    private const float FovReturnDuration = 0.25f;

    private float maxPitch = 85f;
    private Transform viewer;
    private Vector3 localPosition = new Vector3(0f, 1.5f, 0f);
    private float lookHeldTime;
    private float roll;

    private bool fovOverridden;
    private float fovFrom;
    private float fovTo;
    private float fovStartTime;
    private float fovChangeDuration;

    public float Yaw { get; private set; }
    public float Pitch { get; private set; }

    /// <summary>The override where there is one, otherwise the field of view set.</summary>
    public override float FieldOfView
    {
        get
        {
            float setting = GameSettings.All.Graphics.FieldOfView;
            float t = fovChangeDuration > 0f ? Mathf.Clamp01((Time.time - fovStartTime) / fovChangeDuration) : 1f;
            if (fovOverridden)
                return Mathf.Lerp(fovFrom, fovTo, t);
            // A cancelled override eases back to the setting.
            return t < 1f ? Mathf.Lerp(fovFrom, setting, t) : setting;
        }
    }

    public void SetYaw(float yaw) => Yaw = yaw;

    public void SetPitch(float pitch) => Pitch = Mathf.Clamp(pitch, -maxPitch, maxPitch);

    public void SetRoll(float roll) => this.roll = roll;

    public void SetViewer(Transform newViewer) => viewer = newViewer;

    public void SetLocalPosition(Vector3 position) => localPosition = position;

    /// <summary>Moves the field of view from one value to another over the duration and holds it there.</summary>
    public void SetFovOverride(float from, float to, float duration)
    {
        fovOverridden = true;
        fovFrom = from;
        fovTo = to;
        fovStartTime = Time.time;
        fovChangeDuration = duration;
    }

    /// <summary>Eases the field of view back to the setting.</summary>
    public void CancelFovOverride()
    {
        if (!fovOverridden)
            return;
        fovFrom = FieldOfView;
        fovOverridden = false;
        fovStartTime = Time.time;
        fovChangeDuration = FovReturnDuration;
    }

    public void CancelFovOverrideInstantly()
    {
        fovOverridden = false;
        fovChangeDuration = 0f;
    }

    /// <summary>Told that the camera didn't turn this frame: a held stick's acceleration starts over.</summary>
    public void InformNoRotation() => lookHeldTime = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateModule()
    {
        Rotate(PlayerInput.Controls.Camera.Look.ReadValue<Vector2>());

        if (viewer == null)
        {
            PlayerInfo player = GameManager.LocalPlayerInfo;
            if (player == null)
                return;
            viewer = player.transform;
        }
        Position = viewer.TransformPoint(localPosition);
        Rotation = Quaternion.Euler(Pitch, Yaw, roll);
    }

    /// <summary>Turns by the Look input: a stick turns at a speed, the mouse by its movement; up looks up. Called each
    /// update, at rest too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Rotate(Vector2 axis)
    {
        if (axis == Vector2.zero)
        {
            InformNoRotation();
            return;
        }
        float degrees;
        if (InputManager.UsingGamepad)
        {
            lookHeldTime += Time.deltaTime;
            float boost = Mathf.Lerp(1f, GamepadLookAcceleration, Mathf.Clamp01(lookHeldTime / GamepadLookAccelerationTime));
            degrees = GamepadLookSpeed * boost * Time.deltaTime;
        }
        else
        {
            degrees = MouseLookSensitivity;
        }
        SetYaw(Yaw + axis.x * degrees);
        SetPitch(Pitch - axis.y * degrees);
    }
}
