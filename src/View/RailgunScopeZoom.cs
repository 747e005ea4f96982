using HarmonyLib;
using SBGVR.Controls;
using SBGVR.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace SBGVR.View;

/// <summary>Lets the railgun's scope get magnified when playing in VR.</summary>
internal sealed class RailgunScopeZoom : MonoBehaviour
{
    /// <summary>
    /// Caps the magnification so that a very narrow scope field of view can't blow the projection
    /// up past 20x.
    /// </summary>
    private const float MaxFactor = 20f;

    /// <remarks>
    /// Only used for the log line, so we log once when the zoom starts instead of once a frame.
    /// </remarks>
    private static bool _wasZoomed;

    /// <summary>
    /// The factor is cached per frame so that the projection patch for each eye and LateUpdate all
    /// see the same value within a frame.
    /// </summary>
    private static int _factorFrame = -1;
    private static float _factor = 1f;

    internal static bool ZoomAvailable;

    private Transform _screen;
    private Renderer _screenRenderer;
    private Material _screenMaterial;
    private Material _onTopMaterial;
    private Vector3 _screenPosition;
    private bool _screenMoved;
    private bool _loggedLock;

    /// <summary>Whether the view is locked to the game camera while the railgun is aimed, computed once per frame.</summary>
    internal static bool ViewLocked
    {
        get
        {
            if (_lockFrame != Time.frameCount)
            {
                _lockFrame = Time.frameCount;
                // The checks are ordered so that the railgun check short-circuits the rest when
                // the player isn't aiming it.
                _locked = IsAimingRailgun() && !AimsFromThirdPerson() && CameraIsTheAim();
            }

            return _locked;
        }
    }

    private static int _lockFrame = -1;
    private static bool _locked;

    /// <summary>Magnification of the scope, computed once per frame; 1 when it isn't zoomed</summary>
    internal static float Factor
    {
        get
        {
            if (_factorFrame != Time.frameCount)
            {
                _factorFrame = Time.frameCount;
                _factor = ComputeFactor();
            }

            return _factor;
        }
    }

    /// <summary>The inverse of <see cref="Factor"/></summary>
    internal static float HudScale => 1f / Factor;

    private static float ComputeFactor()
    {
        float setting = 0f, scope = 0f;
        var zoomed = ZoomAvailable && ViewLocked && TryGetScopeFov(out setting, out scope);
        // Magnification is the ratio of the half-angle tangents, clamped to 1..20. For example, a
        // setting of 90° and a scope of 30° gives tan 45° / tan 15° = 1 / 0.268 ≈ 3.73x. A scope
        // wider than the setting clamps to 1.
        var zoom = zoomed ? Mathf.Clamp(Mathf.Tan(setting * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(scope * 0.5f * Mathf.Deg2Rad), 1f, MaxFactor) : 1f;
        // Logs only on the frame the zoom starts, not while it stays on.
        if (zoomed != _wasZoomed && zoomed)
            LogZoom(setting);

        _wasZoomed = zoomed;
        return zoom;
    }

    /// <summary>The field of view setting and the scope's, if the local player aims in first person with both known</summary>
    private static bool TryGetScopeFov(out float setting, out float scope)
    {
        setting = scope = 0f;
        if (!VrState.IsRunning)
            return false;
        var inventory = GameManager.LocalPlayerInventory;
        if (inventory == null || !inventory.IsInFirstPersonAim)
            return false;
        if (!CameraModuleController.TryGetFirstPersonModule(out var firstPerson) || firstPerson == null)
            return false;
        var all = GameSettings.All;
        if (all?.Graphics is null)
            return false;

        setting = all.Graphics.FieldOfView;
        scope = firstPerson.FieldOfView;

        // Rejects zero and near-180° angles, where the tangent is zero or blows up and the ratio
        // is meaningless.
        return setting > 1f && setting < 179f && scope > 0.1f && scope < 179f;
    }

    private static void LogZoom(float setting)
    {
        float Magnification(float fov) => Mathf.Tan(setting * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);

        if (!Settings.DiagnosticsEnabled.Value)
            return;

        var item = GameManager.ItemSettings;
        if (item == null)
            return;

        Plugin.Log.LogInfo($"[diag] Railgun scope: field of view {setting:0.#} (setting), {item.RailgunZoomInitialFov:0.#} " +
            $"to {item.RailgunZoomFinalFov:0.#} over {item.RailgunZoomFovChangeDuration:0.##} s (scope): " +
            $"magnifies {Magnification(item.RailgunZoomInitialFov):0.00}x to {Magnification(item.RailgunZoomFinalFov):0.00}x.");
    }

    /// <summary>Whether the local player is aiming or using the railgun</summary>
    internal static bool IsAimingRailgun()
    {
        if (!VrState.IsRunning)
            return false;
        var inventory = GameManager.LocalPlayerInventory;
        var info = GameManager.LocalPlayerInfo;

        return inventory != null && info != null && info.NetworkedEquippedItem == ItemType.Railgun && (inventory.IsInFirstPersonAim || inventory.IsAimingItem || inventory.IsUsingItemAtAll);
    }

    /// <summary>Whether the railgun is aimed from third person</summary>
    private static bool AimsFromThirdPerson()
    {
        if (!RailgunThirdPersonPatches.AimsInThirdPerson)
            return false;
        var inventory = GameManager.LocalPlayerInventory;

        return inventory == null || !inventory.IsInFirstPersonAim;
    }

    private void OnEnable()
    {
        // Before-render runs after LateUpdate, so the lock is applied to the frame that is about
        // to be drawn.
        Application.onBeforeRender += UpdateViewLock;
    }

    private static bool CameraIsTheAim()
    {
        // Without controller aiming, the camera is the aim only when the first-person view doesn't
        // own the camera.
        if (!Settings.MotionControls.Value || !Settings.ControllerAiming.Value || !MotionControls.InUse)
            return !FirstPersonView.Owns;

        return WeaponMotionCamera.TryGetCameraAim(out _);
    }

    /// <summary>Makes the VR camera look where the game camera looks while the view is locked</summary>
    private void UpdateViewLock()
    {
        var locked = ViewLocked;
        Uuvr.VrCamera.VrCamera.LookWhereGameCameraLooks = locked;
        if (locked == _loggedLock || !Settings.DiagnosticsEnabled.Value)
            return;

        _loggedLock = locked;
        Plugin.Log.LogInfo(locked ? "Railgun: view and aim locked to the camera; the headset's rotation and position don't move them." : "Railgun: aiming ended; head tracking is back.");
    }

    private void LateUpdate()
    {
        var zoom = Factor;
        if (zoom > 1f && FindScreen())
        {
            // The unmoved position is saved once, so the already-pushed position is never saved
            // and multiplied again on the next frame.
            if (!_screenMoved)
            {
                _screenPosition = _screen.localPosition;
                _screenMoved = true;
            }

            // The projection enlarges everything by the zoom, so moving the screen that many times
            // farther keeps its apparent size. For example, z 2 at 4x becomes 8.
            _screen.localPosition = new(_screenPosition.x, _screenPosition.y, _screenPosition.z * zoom);
            // Once moved that far, the screen would sit behind world geometry, so it is drawn
            // without a depth test.
            DrawScreenOnTop(true);
        }
        else
        {
            RestoreScreen();
        }
    }

    private void OnDisable()
    {
        RestoreScreen();
        Application.onBeforeRender -= UpdateViewLock;
        // Cleared here so head tracking isn't left off when the component goes away mid-aim.
        Uuvr.VrCamera.VrCamera.LookWhereGameCameraLooks = false;
    }

    /// <summary>Puts the floating screen back where it was and restores its material</summary>
    private void RestoreScreen()
    {
        if (!_screenMoved)
            return;
        _screenMoved = false;
        if (_screen != null)
            _screen.localPosition = _screenPosition;
        DrawScreenOnTop(false);
    }

    private bool FindScreen()
    {
        if (_screen != null)
            return true;
        var ui = Object.FindAnyObjectByType<Uuvr.VrUi.VrUiManager>();
        // The result is cached; a quad without a renderer counts as not found, so the lookup is
        // retried next frame.
        _screen = ui == null ? null : ui.transform.Find("VrUiContainer/VrUiQuad");
        _screenRenderer = _screen == null ? null : _screen.GetComponent<Renderer>();
        if (_screen != null && _screenRenderer != null)
            return true;

        _screen = null;
        return false;
    }

    /// <remarks>
    /// Swaps in a copy of the material with <see cref="GuiZTest.Id"/> set to Always, not the shared asset.
    /// </remarks>
    private void DrawScreenOnTop(bool onTop)
    {
        if (_screenRenderer == null)
            return;
        if (onTop)
        {
            var material = _screenRenderer.sharedMaterial;
            // The material is already swapped; copying again would leak a copy every frame.
            if (material == null || material == _onTopMaterial)
                return;

            // The source material changed, so the copy made from the old one is dropped.
            if (_onTopMaterial != null)
                Destroy(_onTopMaterial);
            _screenMaterial = material;
            _onTopMaterial = new(material) { name = material.name + " (SBGVR scope zoom)" };
            // The screen passes the depth test everywhere.
            _onTopMaterial.SetInt(GuiZTest.Id, (int)CompareFunction.Always);
            _screenRenderer.sharedMaterial = _onTopMaterial;
        }
        else if (_screenMaterial != null && _screenRenderer.sharedMaterial == _onTopMaterial)
        {
            _screenRenderer.sharedMaterial = _screenMaterial;
        }
    }

    private void OnDestroy()
    {
        if (_onTopMaterial != null)
            Destroy(_onTopMaterial);
    }
}

/// <summary>Magnifies the eye's projection while the railgun's scope is zoomed</summary>
[HarmonyLib.HarmonyPatch]
internal static class RailgunScopeZoomPatches
{
    private static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(typeof(UnityEngine.Experimental.Rendering.XRSystem), nameof(UnityEngine.Experimental.Rendering.XRSystem.BuildView));

    private static readonly System.Reflection.FieldInfo Projection = HarmonyLib.AccessTools.Field(typeof(UnityEngine.XR.XRDisplaySubsystem.XRRenderParameter), nameof(UnityEngine.XR.XRDisplaySubsystem.XRRenderParameter.projection));

    /// <summary>Passes the eye's projection through <see cref="Zoom"/> right after it's read</summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var found = 0;

        foreach (var instruction in instructions)
        {
            yield return instruction;

            if (instruction.LoadsField(Projection))
            {
                found++;
                // Consumes the loaded matrix and pushes the scaled one, so the stack is unchanged
                // for the code that follows.
                yield return new(System.Reflection.Emit.OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(RailgunScopeZoomPatches), nameof(Zoom)));
            }
        }

        // Throwing makes Harmony refuse the patch rather than zoom the wrong matrix or none.
        if (found != 1)
            throw new System.InvalidOperationException($"XRSystem.BuildView reads the eye's projection {found} times, expected once");
    }

    /// <summary>Scales the projection by the scope's magnification</summary>
    private static UnityEngine.Matrix4x4 Zoom(UnityEngine.Matrix4x4 projection)
    {
        var zoom = RailgunScopeZoom.Factor;
        if (zoom <= 1f)
            return projection;

        // Scaling only the x and y scale terms narrows the field of view by the factor and keeps
        // the eye's off-center terms.
        projection.m00 *= zoom;
        projection.m11 *= zoom;
        return projection;
    }
}

/// <summary>Keeps the local player's aim out of first person while playing in VR</summary>
[HarmonyLib.HarmonyPatch]
internal static class RailgunThirdPersonPatches
{
    /// <summary>Part of the compiler-generated name of the local function that decides whether to aim in first person</summary>
    private const string LocalFunctionName = ">g__ShouldBeInFirstPersonAim|";

    /// <summary>Whether the patch could be applied</summary>
    internal static bool Applied;

    /// <summary>Whether aiming stays in third person while playing in VR</summary>
    internal static bool AimsInThirdPerson => Applied && VrState.IsRunning && !FirstPersonView.Owns;

    /// <summary>
    /// Matched by name fragment and bool return; throws if no method matches, so the patch fails
    /// loudly.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() => System.Linq.Enumerable.FirstOrDefault(HarmonyLib.AccessTools.GetDeclaredMethods(typeof(PlayerInventory)), m => m.Name.Contains(LocalFunctionName) && m.ReturnType == typeof(bool)) ?? throw new System.MissingMethodException(nameof(PlayerInventory), "<..." + LocalFunctionName + "...");

    private static void Postfix(PlayerInventory __instance, ref bool __result)
    {
        // Only ever turns first-person aim off, and only for the local player.
        if (__result && __instance.isLocalPlayer && VrState.IsRunning && !FirstPersonView.Owns)
            __result = false;
    }
}
