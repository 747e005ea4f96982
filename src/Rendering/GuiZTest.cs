using UnityEngine;

namespace SBGVR.Rendering;

/// <summary>The shader property that sets the depth test of UI materials</summary>
internal static class GuiZTest
{
    /// <summary>The shader property's name</summary>
    internal const string Name = "unity_GUIZTestMode";

    /// <summary>The property's id</summary>
    internal static readonly int Id = Shader.PropertyToID(Name);
}

/// <summary>Keeps the stealth frame feature from drawing on the cameras of the floating screen in VR</summary>
[HarmonyLib.HarmonyPatch]
internal static class StealthFramePatches
{
    /// <summary>
    /// Returning false skips adding the passes, and it does so only in VR with the feature enabled
    /// on a floating-screen camera.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Game.Rendering.StealthFrame.StealthFrameFeature), nameof(Game.Rendering.StealthFrame.StealthFrameFeature.AddRenderPasses))]
    [HarmonyLib.HarmonyPrefix]
    private static bool AddRenderPasses(ref UnityEngine.Rendering.Universal.RenderingData renderingData) => !VrState.IsRunning
        || !Game.Rendering.StealthFrame.StealthFrameFeature.Enabled
        || !DrawsFloatingScreen(renderingData.cameraData.camera);

    /// <remarks>Checks the camera for the screen mirror patch mode, then its parent for the canvas redirect patch mode</remarks>
    private static bool DrawsFloatingScreen(UnityEngine.Camera camera)
    {
        // A missing camera counts as not drawing the screen, so the feature keeps drawing.
        if (camera == null)
            return false;

        if (camera.GetComponent<Uuvr.VrUi.PatchModes.ScreenMirrorPatchMode>() != null)
            return true;

        var parent = camera.transform.parent;
        return parent != null && parent.GetComponent<Uuvr.VrUi.PatchModes.CanvasRedirectPatchMode>() != null;
    }
}
