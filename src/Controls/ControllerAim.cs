using System.Linq;
using Uuvr;
using VrCamera = Uuvr.VrCamera;
using HarmonyLib;
using UnityEngine;
using UnityEngine.XR;

namespace SBGVR.Controls;

/// <summary>
/// Bearing and elevation of a direction.
/// </summary>
internal static class AimAngles
{
    /// <summary>
    /// Flattens onto the ground plane; a direction within about 0.001 of vertical has no bearing
    /// and gives +z.
    /// </summary>
    internal static Vector3 Horizontal(Vector3 direction)
    {
        direction.y = 0f;
        return direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
    }

    /// <summary>Degrees from north (+z), toward east (+x).</summary>
    internal static float HeadingOf(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

    /// <summary>Degrees above horizontal, from the direction itself.</summary>
    internal static float TiltOf(Vector3 forward) => Mathf.Asin(Mathf.Clamp(forward.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
}

/// <summary>
/// Aiming with the motion controller. The game's aim reads of its camera's transform
/// are handed a stand-in transform whose forward is the controller's pointing line,
/// converted into world space through the frame the tracked pose is expressed in.
///
/// Every condition that can go wrong gives back nothing, and the game then keeps its
/// own aim for that frame.
/// </summary>
internal static class ControllerAim
{
    /// <summary>
    /// Pointer pose usages, looked up by name; a device that lacks them makes TryGetControllerPose
    /// fall back to the grip pose.
    /// </summary>
    private static readonly InputFeatureUsage<Vector3> PointerPosition = new InputFeatureUsage<Vector3>("PointerPosition");
    private static readonly InputFeatureUsage<Quaternion> PointerRotation = new InputFeatureUsage<Quaternion>("PointerRotation");
    /// <summary>
    /// The last device announced in the log, so each switch of controller is logged once.
    /// </summary>
    private static InputDevice _loggedDevice;
    private static Transform? _standIn;
    /// <summary>
    /// The squared horizontal length below which a direction has no heading.
    /// </summary>
    internal const float HorizontalEpsilonSquared = 0.0001f;

    /// <summary>
    /// Called in place of Component.transform inside the patched methods, so it receives every
    /// component whose transform they read; only the game camera is swapped, the rest pass through.
    /// </summary>
    internal static Transform TransformOf(Component component)
    {
        // Reads of the game camera's transform get the stand-in while a weapon ray is available.
        if (component != null
            && ReferenceEquals(component, GameManager.Camera)
            && TryGetWeaponRay(out Vector3 origin, out Vector3 direction))
        {
            Transform proxy = StandIn();
            // The up vector changes when the ray is near vertical, where LookRotation with world
            // up would leave the roll undefined.
            proxy.SetPositionAndRotation(origin, Quaternion.LookRotation(direction, Up(direction)));
            return proxy;
        }

        return component.transform;
    }

    /// <summary>
    /// The stand-in pose, only while the rocket launcher target is being picked.
    /// </summary>
    internal static Transform TransformOfForRocketLauncher(Component component)
    {
        // While not picking, the real transform comes back even if a weapon ray exists.
        return PickingRocketLauncherTarget ? TransformOf(component) : component.transform;
    }

    internal static bool PickingRocketLauncherTarget;

    internal static bool TryGetWeaponRay(out Vector3 origin, out Vector3 direction)
    {
        // The controller ray wins; FirstPersonView's head ray is asked only when it gives nothing.
        return TryGetAimRay(out origin, out direction)
               || SBGVR.View.FirstPersonView.TryGetHeadAimRay(out origin, out direction);
    }

    /// <summary>
    /// The headset's pose in Unity world space, or nothing.
    /// </summary>
    internal static bool TryGetHeadPose(out Vector3 position, out Quaternion rotation)
    {
        position = default;
        rotation = default;
        Camera camera = GameManager.Camera;
        if (camera == null || !TryGetTrackingFrame(camera, out position, out Quaternion frame))
        {
            return false;
        }

        Quaternion local = InputTracking.GetLocalRotation(XRNode.CenterEye);
        // In direct tracking the frame is the camera rotation times the inverse of this same local
        // rotation, so the product is the camera's own rotation.
        rotation = frame * local;
        return true;
    }

    /// <summary>
    /// The dominant controller's pointing ray in Unity world space, while VR, motion
    /// controls and controller aiming are on and the local player is aiming or using an item.
    /// The controller's pitch is corrected by the configured aim pitch.
    /// </summary>
    internal static bool TryGetAimRay(out Vector3 origin, out Vector3 direction)
    {
        origin = default;
        direction = default;

        if (!VrState.IsRunning || !Settings.MotionControls.Value || !Settings.ControllerAiming.Value)
        {
            return false;
        }

        if (!MotionControls.InUse)
        {
            return false;
        }

        PlayerInventory inventory = GameManager.LocalPlayerInventory;
        if (inventory == null || (!inventory.IsAimingItem && !inventory.IsUsingItemAtAll))
        {
            return false;
        }

        Camera camera = GameManager.Camera;
        if (camera == null || !TryGetTrackingFrame(camera, out Vector3 framePosition, out Quaternion headInFrame))
        {
            return false;
        }

        if (!TryGetControllerPose(out Vector3 controllerPosition, out Quaternion controllerRotation))
        {
            return false;
        }

        // The head comes from the same InputTracking read as the controller's pose,
        // so the two share a frame.
        Vector3 head = InputTracking.GetLocalPosition(XRNode.CenterEye);
        // Applied rightmost first: the pitch turns the controller's own forward before its pose
        // and the frame apply. Euler x of 30 sends forward to (0, -0.5, 0.87), so positive values
        // aim lower.
        Quaternion tilt = Quaternion.Euler(Settings.ControllerAimPitch.Value, 0f, 0f);

        // The controller's offset from the head in tracking space, turned into world space by the
        // frame.
        origin = framePosition + headInFrame * (controllerPosition - head);
        direction = headInFrame * controllerRotation * tilt * Vector3.forward;

        // The weapon motion camera's aim takes over where it has one.
        if (WeaponMotionCamera.TryGetCameraAim(out Quaternion cameraAim))
        {
            // Only the direction is replaced; the origin stays the controller's.
            direction = cameraAim * Vector3.forward;
        }

        // With the scope view locked, the ray starts at the tracking frame's origin.
        if (SBGVR.View.RailgunScopeZoom.ViewLocked)
        {
            origin = framePosition;
        }

        // A unit direction has squared length 1; a zero or degenerate rotation falls under 0.5 and
        // is refused.
        return direction.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// The controller's own pointing line in world space, with the configured pitch correction.
    /// </summary>
    internal static bool TryGetPointingDirection(out Vector3 direction)
    {
        direction = default;
        Camera camera = GameManager.Camera;
        if (camera == null || !TryGetTrackingFrame(camera, out _, out Quaternion headInFrame))
        {
            return false;
        }

        if (!TryGetControllerPose(out _, out Quaternion rotation))
        {
            return false;
        }

        Quaternion tilt = Quaternion.Euler(Settings.ControllerAimPitch.Value, 0f, 0f);
        direction = headInFrame * rotation * tilt * Vector3.forward;
        return direction.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// Cached offset lookup, searched again when the camera changes, the offset is destroyed, or it
    /// is no longer under the camera.
    /// </summary>
    private static Camera? _offsetCamera;
    private static VrCamera.VrCameraOffset? _offset;

    /// <summary>
    /// The frame the InputTracking pose is expressed in. In direct tracking it is the
    /// camera's pose with the head's local rotation taken out; otherwise it is UUVR's
    /// offset transform under the camera, and without one there is no frame.
    /// </summary>
    private static bool TryGetTrackingFrame(Camera camera, out Vector3 position, out Quaternion rotation)
    {
        position = default;
        rotation = default;
        if (ModConfiguration.Instance.CameraTracking.Value == ModConfiguration.CameraTrackingMode.Direct)
        {
            Quaternion local = InputTracking.GetLocalRotation(XRNode.CenterEye);
            position = camera.transform.position;
            rotation = camera.transform.rotation * Quaternion.Inverse(local);
            return true;
        }

        if (_offsetCamera != camera || _offset == null || !_offset.transform.IsChildOf(camera.transform))
        {
            _offsetCamera = camera;
            // true includes inactive children.
            _offset = camera.GetComponentInChildren<VrCamera.VrCameraOffset>(true);
        }

        if (_offset == null)
        {
            return false;
        }

        position = _offset.transform.position;
        rotation = _offset.transform.rotation;
        return true;
    }

    /// <summary>
    /// The dominant hand's controller pose: its pointing pose where the device has one,
    /// its grip pose otherwise. An untracked controller gives nothing.
    /// </summary>
    internal static bool TryGetControllerPose(out Vector3 position, out Quaternion rotation)
    {
        position = default;
        rotation = default;

        if (!MotionControls.TryGetController(Settings.DominantHand.Value, out InputDevice device))
        {
            return false;
        }

        // Only a device that reports isTracked as false is refused; one without the usage is taken
        // as tracked.
        if (device.TryGetFeatureValue(CommonUsages.isTracked, out bool tracked) && !tracked)
        {
            return false;
        }

        // Both pointer features must read; if either fails, position and rotation are both taken
        // from the grip pose.
        bool pointerPose = device.TryGetFeatureValue(PointerPosition, out position)
                           && device.TryGetFeatureValue(PointerRotation, out rotation);
        if (!pointerPose && (!device.TryGetFeatureValue(CommonUsages.devicePosition, out position)
                             || !device.TryGetFeatureValue(CommonUsages.deviceRotation, out rotation)))
        {
            return false;
        }

        if (device != _loggedDevice)
        {
            _loggedDevice = device;
            Plugin.Log.LogInfo(
                "Controller aiming: aiming with the " + Settings.DominantHand.Value.ToString().ToLowerInvariant()
                + $" controller (\"{device.name}\"), using its " + (pointerPose ? "pointing" : "grip") + " pose.");
        }

        // The dot of a quaternion with itself is its squared length: 1 for a valid rotation, 0 for
        // the default one.
        return Quaternion.Dot(rotation, rotation) > 0.5f; // else there is no axis to aim with
    }

    private static Vector3 Up(Vector3 direction) =>
        Mathf.Abs(Vector3.Dot(direction.normalized, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up;

    private static Transform StandIn()
    {
        if (_standIn != null)
        {
            return _standIn;
        }

        // Hidden, never saved and kept across scene loads, so one object serves the whole session.
        var standIn = new GameObject("SBGVR Controller Aim") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(standIn);
        _standIn = standIn.transform;
        return _standIn;
    }
}

/// <summary>
/// Reroutes the game's aim reads of its camera's transform to ControllerAim.TransformOf,
/// so the players' aim goes with the controller.
///
/// Transpiled rather than prefixed: a transpile replaces only the transform reads and
/// refuses to install when the camera read it expects is gone.
/// </summary>
[HarmonyPatch]
internal static class ControllerAimPatches
{
    /// <summary>
    /// A method that can't be found throws rather than being left out of the list.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return Method(typeof(PlayerInventory), "GetFirearmAimPoint");
        yield return Method(typeof(PlayerInventory), "GetFreezeBombAimDirection");
        yield return Method(typeof(PlayerInventory), "TryGetThunderstormAimPoint");
        yield return Method(typeof(PlayerAnimatorIo), "UpdateAimingAngle");
        yield return Method(typeof(PlayerMovement), "AlignWithCameraImmediately");
    }

    private static readonly System.Reflection.MethodInfo GetTransform =
        HarmonyLib.AccessTools.PropertyGetter(typeof(UnityEngine.Component), "transform");

    private static readonly System.Reflection.MethodInfo GetCamera =
        HarmonyLib.AccessTools.PropertyGetter(typeof(GameManager), "Camera");

    private static readonly System.Reflection.MethodInfo TransformOf =
        HarmonyLib.AccessTools.Method(typeof(ControllerAim), "TransformOf");

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        return Redirect(instructions, original, TransformOf);
    }

    internal static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Redirect(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
        System.Reflection.MethodBase original, System.Reflection.MethodInfo replacement)
    {
        // Copied into a list because it is scanned twice and edited in place.
        var list = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
        // The Camera read is checked too: a method that no longer reads the camera
        // must not have its other transform reads redirected.
        bool readsCamera = list.Any(i => i.Calls(GetCamera));
        if (!readsCamera)
        {
            throw new System.InvalidOperationException(
                original.DeclaringType?.Name + "." + original.Name + " no longer reads GameManager.Camera.");
        }

        int redirected = 0;
        foreach (var instruction in list)
        {
            if (instruction.Calls(GetTransform))
            {
                // A static call taking the component as its only argument uses the stack the same
                // way as the instance getter: component in, Transform out.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                redirected++;
            }
        }
        if (redirected == 0)
        {
            throw new System.InvalidOperationException(
                original.DeclaringType?.Name + "." + original.Name + " reads no transforms.");
        }
        return list;
    }

    internal static System.Reflection.MethodBase Method(System.Type type, string name) =>
        HarmonyLib.AccessTools.Method(type, name)
        ?? throw new System.MissingMethodException(type.Name, name);
}
