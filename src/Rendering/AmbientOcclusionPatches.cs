using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using HTraceAO.Rendering.URP.Infrastructure;

namespace SBGVR.Rendering;

/// <summary>Patches HTrace AO's render feature so it draws for both eyes</summary>
[HarmonyLib.HarmonyPatch]
internal static class AmbientOcclusionPatches
{
    private const string OcclusionKeyword = "_SCREEN_SPACE_OCCLUSION";

    /// <summary>Whether the plugin could enable the effect while playing in VR</summary>
    internal static bool EyePatchesApplied;

    /// <summary>Keeps the effect off in VR unless the plugin could patch it and the user wants it</summary>
    [HarmonyLib.HarmonyPatch(typeof(HTraceAORendererFeature), nameof(HTraceAORendererFeature.AddRenderPasses))]
    [HarmonyLib.HarmonyPrefix]
    private static bool AddRenderPasses(
        ref RenderingData renderingData)
    {
        if (VrState.IsRunning)
        {
            if (!EyePatchesApplied || !Settings.AmbientOcclusion.Value)
            {
                // The pass that would fill the occlusion texture doesn't run, so the global
                // keyword is turned off with it.
                Shader.DisableKeyword(OcclusionKeyword);
                return false;
            }
        }

        // Captured outside VR too, where it clears the eye so every hook returns the camera's own
        // values.
        if (EyePatchesApplied)
            EyeView.Capture(ref renderingData);

        return true;
    }
}

/// <summary>Patches HTrace AO's code so the effect draws for both eyes</summary>
/// <remarks>
/// Camera reads are redirected to <see cref="EyeView"/>, history keys are split per eye, and the
/// uploaded depth-to-view parameters are recomputed from the eye's projection.
/// </remarks>
[HarmonyLib.HarmonyPatch]
internal static class AmbientOcclusionEyePatches
{
    private const string DepthToViewParamsField = "g_HDepthToViewParamsAO";

    private const System.Reflection.BindingFlags Bind = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    private static int _getterCount;

    private static int _historyKeyCount;

    private static int _depthToViewCount;

    private static System.Reflection.MethodInfo Getter(string property) => HarmonyLib.AccessTools.PropertyGetter(typeof(Camera), property);

    private static System.Reflection.MethodInfo Hook(string name) => HarmonyLib.AccessTools.Method(typeof(EyeView), name);

    /// <summary>The camera getters that are replaced, each with its hook</summary>
    private static readonly System.Collections.Generic.Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo> CameraGetters = new()
    {
        [Getter("scaledPixelWidth")] = Hook(nameof(EyeView.ScaledPixelWidth)),
        [Getter("scaledPixelHeight")] = Hook(nameof(EyeView.ScaledPixelHeight)),
        [Getter("pixelHeight")] = Hook(nameof(EyeView.PixelHeight)),
        [Getter("fieldOfView")] = Hook(nameof(EyeView.FieldOfView)),
        [Getter("projectionMatrix")] = Hook(nameof(EyeView.ProjectionMatrix)),
        [Getter("nonJitteredProjectionMatrix")] = Hook(nameof(EyeView.NonJitteredProjectionMatrix)),
        [Getter("worldToCameraMatrix")] = Hook(nameof(EyeView.WorldToCameraMatrix)),
    };

    private static readonly System.Reflection.MethodInfo GetHashCodeMethod = HarmonyLib.AccessTools.Method(typeof(object), nameof(GetHashCode));

    private static readonly System.Reflection.MethodInfo FrameCountGetter = HarmonyLib.AccessTools.PropertyGetter(typeof(Time), nameof(Time.frameCount));

    private static readonly System.Reflection.MethodInfo SetGlobalVector = HarmonyLib.AccessTools.Method(typeof(UnityEngine.Rendering.CommandBuffer), nameof(UnityEngine.Rendering.CommandBuffer.SetGlobalVector), new[] { typeof(int), typeof(Vector4) });

    /// <summary>Every method of the feature's assembly that reads one of the hooked, per-camera values</summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var assembly = typeof(HTraceAORendererFeature).Assembly;
        // Generic, abstract and bodiless methods are skipped because they can't be read or
        // transpiled.
        foreach (var type in HarmonyLib.AccessTools.GetTypesFromAssembly(assembly))
            if (!type.ContainsGenericParameters)
                foreach (var method in type.GetMethods(Bind).Cast<System.Reflection.MethodBase>().Concat(type.GetConstructors(Bind)))
                    if (!method.IsAbstract && !method.ContainsGenericParameters && method.GetMethodBody() is not null && ReadsCamera(method))
                        yield return method;
    }

    /// <summary>Whether a method reads one of the hooked camera getters, or hashes a value right before reading the frame count</summary>
    private static bool ReadsCamera(System.Reflection.MethodBase method)
    {
        try
        {
            var reads = PatchProcessor.ReadMethodBody(method).ToList();
            for (var i = 0; i < reads.Count; i++)
                if (reads[i].Value is System.Reflection.MethodInfo getter)
                {
                    if (CameraGetters.ContainsKey(getter))
                        return true;

                    // Hashing a value right before reading the frame count is the pattern treated
                    // as a history key.
                    if (getter == GetHashCodeMethod && i + 1 < reads.Count && reads[i + 1].Value as System.Reflection.MethodInfo == FrameCountGetter)
                        return true;
                }

            return false;
        }
        catch (System.Exception)
        {
            // A method body the reader can't take is skipped.
            return false;
        }
    }

    /// <summary>Redirects camera reads and history keys to <see cref="EyeView"/> and uploads the eye's depth-to-view parameters</summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var input = instructions.ToList();
        var camera = CameraArgument(original);
        for (var i = 0; i < input.Count; i++)
        {
            var instruction = input[i];
            if (instruction.operand is System.Reflection.MethodInfo getter && CameraGetters.TryGetValue(getter, out var hook))
            {
                // Only direct calls are replaced. The hook is static and takes the camera as its
                // argument, so the instance that was on the stack becomes that argument.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt || instruction.opcode == System.Reflection.Emit.OpCodes.Call)
                {
                    // Labels and exception blocks move to the new call so branches and try regions
                    // still reach it.
                    input[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, hook).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    _getterCount++;
                    continue;
                }
            }

            // After a constrained prefix the stack holds a managed pointer, not an object, so that
            // call can't be replaced with the static hook.
            if (instruction.operand is System.Reflection.MethodInfo hashMethod && hashMethod == GetHashCodeMethod
                && i + 1 < input.Count && input[i + 1].Calls(FrameCountGetter))
            {
                // A constrained call is left alone.
                if (i == 0 || input[i - 1].opcode != System.Reflection.Emit.OpCodes.Constrained)
                {
                    input[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, Hook(nameof(EyeView.HistoryKey))).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    _historyKeyCount++;
                    continue;
                }
            }

            // Matches the id load, the vector's local load and the SetGlobalVector call, and needs
            // a Camera argument to pass along.
            if (camera >= 0 && instruction.opcode == System.Reflection.Emit.OpCodes.Ldsfld
                && instruction.operand is System.Reflection.FieldInfo constant
                && constant.Name == DepthToViewParamsField
                && i + 2 < input.Count
                && input[i + 1].IsLdloc()
                && input[i + 2].Calls(SetGlobalVector))
            {
                // Inserted between the vector and the call, so the hook takes the vector and the
                // camera and leaves the recomputed vector for SetGlobalVector.
                input.Insert(i + 2, LoadArgument(camera));
                input.Insert(i + 3, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, Hook(nameof(EyeView.DepthToViewParams))));
                _depthToViewCount++;
                // Skips the two inserted instructions so the loop resumes at the SetGlobalVector
                // call.
                i += 3;
            }
        }

        return input;
    }

    /// <summary>An instruction that pushes the argument at <paramref name="index"/></summary>
    private static CodeInstruction LoadArgument(int index) => index switch
    {
        0 => new(System.Reflection.Emit.OpCodes.Ldarg_0),
        1 => new(System.Reflection.Emit.OpCodes.Ldarg_1),
        2 => new(System.Reflection.Emit.OpCodes.Ldarg_2),
        3 => new(System.Reflection.Emit.OpCodes.Ldarg_3),
        _ => new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_S, (byte)index),
    };

    /// <summary>Where the <see cref="Camera"/> argument of a method is, or <c>-1</c> if it doesn't take one</summary>
    /// <remarks>An instance method's arguments start one after <c>this</c>.</remarks>
    private static int CameraArgument(System.Reflection.MethodBase method)
    {
        var parameters = method.GetParameters();
        for (var index = 0; index < parameters.Length; index++)
            if (parameters[index].ParameterType == typeof(Camera))
                return method.IsStatic ? index : index + 1;

        return -1;
    }

    /// <summary>Reports whether the rewrites were enough for the effect to be enabled in VR, and logs how many sites each got</summary>
    internal static void Verify()
    {
        // All three kinds of rewrite must hit at least once; otherwise the effect stays off in VR.
        // This must run after patching.
        var applied = _getterCount > 0 && _historyKeyCount > 0 && _depthToViewCount > 0;
        AmbientOcclusionPatches.EyePatchesApplied = applied;

        var counts = $"{_getterCount} camera reads, {_historyKeyCount} history keys, " + $"{_depthToViewCount} view factor(s)";
        if (applied)
            Plugin.Log.LogInfo($"Ambient occlusion: draws for each eye in VR ({counts}).");
        else
            Plugin.Log.LogWarning($"Ambient occlusion: HTrace AO isn't the code SBGVR expects ({counts}), so it's off in VR.");
    }
}

/// <summary>What the hooks return while drawing for a specific eye instead of for the camera HTrace AO is given</summary>
internal static class EyeView
{
    private static UnityEngine.Camera _camera;
    private static int _eye;
    private static int _width;
    private static int _height;
    private static UnityEngine.Matrix4x4 _projection;
    private static UnityEngine.Matrix4x4 _view;
    private static int _loggedWidth;
    private static int _loggedHeight;

    /// <summary>Captures the current eye's camera, target size and matrices, or clears them outside multi-pass XR</summary>
    internal static void Capture(ref UnityEngine.Rendering.Universal.RenderingData renderingData)
    {
        ref var camera = ref renderingData.cameraData;
        var eye = camera.xr;
        // With no XR or with single-pass, the eye is cleared and the hooks return the camera's own
        // values.
        if (eye is null || !eye.enabled || eye.singlePassEnabled)
        {
            _camera = null;
            return;
        }

        var descriptor = camera.cameraTargetDescriptor;
        _camera = camera.camera;
        _eye = eye.multipassId;
        _width = descriptor.width;
        _height = descriptor.height;
        // View 0 is used because each multi-pass pass draws one eye.
        _projection = camera.GetProjectionMatrix(0);
        _view = camera.GetViewMatrix(0);

        // Logs only when the target size changes, not every frame.
        if (_width == _loggedWidth && _height == _loggedHeight)
            return;

        _loggedWidth = _width;
        _loggedHeight = _height;
        Plugin.Log.LogInfo($"Ambient occlusion: drawn for each eye at {_width}x{_height}.");
    }

    private static bool IsEye(UnityEngine.Camera camera) => _camera != null && ReferenceEquals(camera, _camera);

    internal static int ScaledPixelWidth(UnityEngine.Camera camera) => IsEye(camera) ? _width : camera.scaledPixelWidth;
    internal static int ScaledPixelHeight(UnityEngine.Camera camera) => IsEye(camera) ? _height : camera.scaledPixelHeight;
    internal static int PixelHeight(UnityEngine.Camera camera) => IsEye(camera) ? _height : camera.pixelHeight;

    /// <remarks>The vertical field of view in degrees, from <c>1 / projection.m11 = tan(vFOV/2)</c>.</remarks>
    internal static float FieldOfView(UnityEngine.Camera camera) => IsEye(camera) ? 2f * UnityEngine.Mathf.Atan(1f / _projection.m11) * UnityEngine.Mathf.Rad2Deg : camera.fieldOfView;

    internal static UnityEngine.Matrix4x4 ProjectionMatrix(UnityEngine.Camera camera) => IsEye(camera) ? _projection : camera.projectionMatrix;
    internal static UnityEngine.Matrix4x4 NonJitteredProjectionMatrix(UnityEngine.Camera camera) => IsEye(camera) ? _projection : camera.nonJitteredProjectionMatrix;

    internal static UnityEngine.Matrix4x4 WorldToCameraMatrix(UnityEngine.Camera camera) => IsEye(camera) ? _view : camera.worldToCameraMatrix;

    /// <summary>A camera's hash, offset by the eye so each eye keeps its own history textures</summary>
    internal static int HistoryKey(object camera)
    {
        if (camera is UnityEngine.Camera c && IsEye(c))
            return (c.GetHashCode() * 397) ^ (_eye + 1);

        return camera.GetHashCode();
    }

    /// <summary>The depth-to-view parameters recomputed from the eye's projection</summary>
    internal static UnityEngine.Vector4 DepthToViewParams(UnityEngine.Vector4 original, UnityEngine.Camera camera)
    {
        if (!IsEye(camera))
            return original;

        var matrix = _projection;
        // The off-center terms are kept because eye frustums can be asymmetric. A symmetric
        // projection with m00 = m11 = 1 gives (2, 2, -1, -1); with m02 = 0.1, z becomes -0.9.
        return new(2f / matrix.m00, 2f / matrix.m11, -(1f - matrix.m02) / matrix.m00, -(1f - matrix.m12) / matrix.m11);
    }
}
