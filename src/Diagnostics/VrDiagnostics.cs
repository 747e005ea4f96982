/*
 * Runs as a Unity component that reads engine, XR and plugin state and writes it to the log with a
 * fixed prefix. Start logs the one-time facts and subscribes to scene changes; Update counts
 * frames on every frame and, at most every two seconds of unscaled time, polls the XR state, the
 * eye views and the cameras. PollXr refreshes the display list and the running flag that PollEyes,
 * TrackFrameRate and RefreshRate then read, so it must run first in each poll. Every read goes
 * through Run, so an exception is logged once per kind and never stops the other reads or later
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace SBGVR.Diagnostics;

/// <summary>
/// Writes what the game and UUVR actually decide into the BepInEx log: the game and
/// screen, the headset and its refresh rate, the eye views the headset is asked for,
/// every camera and how it renders, the render pipeline asset and the settings of each
/// renderer feature, and the plugins present.
///
/// This writes only as a change happens, except for the frame rate, which is averaged
/// over a configurable window and only while VR is running.
/// </summary>
internal sealed class VrDiagnostics : MonoBehaviour
{
    /// <summary>
    /// Refilled by PollXr on each poll and then reused by PollEyes and RefreshRate until the next
    /// poll.
    /// </summary>
    private readonly List<XRDisplaySubsystem> _displays = new List<XRDisplaySubsystem>();
    /// <summary>
    /// Holds one key per action name, exception type and message; an exception whose message
    /// changes each time is logged each time.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = new HashSet<string>();
    /// <summary>
    /// Measured in unscaled time, so polling keeps going while the game's time scale is zero.
    /// </summary>
    private const float PollInterval = 2f;
    private const string Prefix = "[diag] ";
    /// <summary>
    /// Starts at 0, so the first Update polls at once; a scene change sets it back to 0.
    /// </summary>
    private float _nextPoll;
    /// <summary>
    /// Empty means nothing logged yet; the VR line is never empty, so the first poll always writes
    /// it.
    /// </summary>
    private string _lastXr = "";
    private string _lastEyes = "";
    private string _lastCameras = "";
    /// <summary>
    /// Written only by PollXr; until the first poll it stays false, so PollEyes and TrackFrameRate
    /// do nothing.
    /// </summary>
    private bool _vrRunning;

    // The frame rate is averaged over the interval and only while VR runs, one line per
    // interval.
    private int _frames;
    /// <summary>
    /// Sum of unscaled frame times in the current window; _slowestFrame is their maximum.
    /// </summary>
    private float _frameSeconds;
    private float _slowestFrame;
    /// <summary>
    /// 0 means the window has not started yet.
    /// </summary>
    private float _nextPerformanceLog;

    private void Start()
    {
        // Each one-time read runs separately, so a failing reflection or config read can't keep
        // the later ones or the scene subscription from happening.
        Run("environment", LogEnvironment);
        Run("render pipeline", LogRenderPipeline);
        Run("plugins", LogPlugins);
        Run("UUVR settings", LogUuvrConfig);
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    /// <summary>
    /// The scene event is static, so without this it would keep calling the destroyed component.
    /// </summary>
    private void OnDestroy() => SceneManager.activeSceneChanged -= OnActiveSceneChanged;

    // The cameras are reported per scene as well, and the next poll runs at once.
    private void OnActiveSceneChanged(Scene previous, Scene next)
    {
        Info($"Scene: '{next.name}'");
        // Clearing the key makes the next poll list the cameras even if they match the previous
        // scene's.
        _lastCameras = "";
        _nextPoll = 0f;
    }

    private void Update()
    {
        // Counted before the poll throttle, so every frame goes into the average.
        TrackFrameRate();
        if (Time.unscaledTime < _nextPoll)
        {
            return;
        }

        // Scheduled from the current time rather than the previous deadline, so a long frame never
        // causes catch-up polls.
        _nextPoll = Time.unscaledTime + PollInterval;
        // First, because it refreshes _displays and _vrRunning for PollEyes and RefreshRate in
        // this same poll.
        Run("VR state", PollXr);
        Run("eye views", PollEyes);
        Run("cameras", PollCameras);
    }

    private static void LogEnvironment()
    {
        // The refresh rate is a ratio; its value is written with at most one decimal.
        double refreshRate = Screen.currentResolution.refreshRateRatio.value;
        Info(
            $"Game: {Application.productName} {Application.version}, Unity {Application.unityVersion}, " +
            $"{SystemInfo.graphicsDeviceType} on {SystemInfo.graphicsDeviceName}, " +
            $"screen {Screen.width}x{Screen.height} @ {F(refreshRate)} Hz ({Screen.fullScreenMode}), " +
            $"quality level '{QualitySettings.names[QualitySettings.GetQualityLevel()]}'");
    }

    private static void LogRenderPipeline()
    {
        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        if (pipeline == null)
        {
            Info("Render pipeline: built-in renderer");
            return;
        }

        Info($"Render pipeline: {pipeline.GetType().Name} '{pipeline.name}'");

        // The rest is read only from a universal render pipeline asset.
        if (pipeline is not UniversalRenderPipelineAsset urp)
        {
            return;
        }

        Info($"  render scale {F(urp.renderScale)}, MSAA {urp.msaaSampleCount}x, HDR {urp.supportsHDR}");

        // The renderer list and default index are not public on the asset, so they are read by
        // reflection; a missing field yields null or -1 instead of throwing.
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.NonPublic;
        ScriptableRendererData[] renderers = typeof(UniversalRenderPipelineAsset)
            .GetField("m_RendererDataList", flags)?.GetValue(urp) as ScriptableRendererData[];
        // -1 matches no index, so then no renderer is marked default.
        int defaultIndex = typeof(UniversalRenderPipelineAsset).GetField("m_DefaultRendererIndex", flags)?.GetValue(urp) is int index ? index : -1;
        if (renderers == null)
        {
            Info("  renderer list not readable");
            return;
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            ScriptableRendererData data = renderers[i];
            // Skipping a null slot still advances i, so the numbers match the asset's renderer
            // slots.
            if (data == null)
            {
                continue;
            }

            Info($"  renderer {i}{(i == defaultIndex ? " (default)" : "")}: {data.GetType().Name} '{data.name}'");
            foreach (ScriptableRendererFeature feature in data.rendererFeatures)
            {
                if (feature == null)
                {
                    continue;
                }

                Info($"    feature {feature.GetType().FullName} '{feature.name}' active={feature.isActive}");
                if (feature is RenderObjects renderObjects)
                {
                    RenderObjects.RenderObjectsSettings settings = renderObjects.settings;
                    RenderObjects.FilterSettings filter = settings.filterSettings;
                    // The layer mask is written as eight hexadecimal digits.
                    Info($"      event={settings.Event} queue={filter.RenderQueueType} layers=0x{filter.LayerMask.value:X8} " +
                         $"override material={(settings.overrideMaterial != null ? settings.overrideMaterial.name : "none")} " +
                         $"depth override={settings.overrideDepthState} test={settings.depthCompareFunction} write={settings.enableWrite}");
                }
            }
        }
    }

    private static void LogPlugins()
    {
        // Sorting ordinally and ignoring case keeps the line the same across runs whatever the
        // load order.
        IOrderedEnumerable<string> lines = Chainloader.PluginInfos.Values
            .Select(info => $"{info.Metadata.Name} {info.Metadata.Version} ({info.Metadata.GUID})")
            .OrderBy(text => text, StringComparer.OrdinalIgnoreCase);
        Info($"Plugins: {string.Join(", ", lines)}");
    }

    /// <summary>
    /// UUVR's own settings, as they are in its config file, sorted by section and key.
    /// </summary>
    private static void LogUuvrConfig()
    {
        // A plugin entry without an instance counts as not loaded, just like a missing one.
        if (!Chainloader.PluginInfos.TryGetValue(Plugin.UuvrGuid, out PluginInfo uuvr) || uuvr.Instance == null)
        {
            Plugin.Log.LogWarning($"{Prefix}UUVR is not loaded, so VR can't start.");
            return;
        }

        ConfigFile config = uuvr.Instance.Config;
        // BoxedValue is each entry's current value, written after its section and key.
        IOrderedEnumerable<string> lines = config
            .Select(entry => $"{entry.Key.Section}.{entry.Key.Key}={entry.Value.BoxedValue}")
            .OrderBy(text => text, StringComparer.OrdinalIgnoreCase);
        Info($"UUVR settings ({config.ConfigFilePath}): {string.Join("; ", lines)}");
    }

    private void PollXr()
    {
        SubsystemManager.GetSubsystems(_displays);
        // VR counts as running when any display subsystem is running.
        _vrRunning = _displays.Any(display => display.running);

        var text = new StringBuilder();
        text.Append("displays=").Append(_displays.Count);
        foreach (XRDisplaySubsystem display in _displays)
        {
            text.Append(" ['").Append(display.subsystemDescriptor?.id).Append("' running=").Append(display.running).Append(']');
        }

        InputDevice headset = InputDevices.GetDeviceAtXRNode(XRNode.Head);
        text.Append(", XR enabled=").Append(XRSettings.enabled)
            .Append(", device active=").Append(XRSettings.isDeviceActive)
            .Append(", device='").Append(XRSettings.loadedDeviceName).Append('\'')
            .Append(", headset='").Append(headset.isValid ? headset.name : "none").Append('\'')
            .Append(", eye texture=").Append(XRSettings.eyeTextureWidth).Append('x').Append(XRSettings.eyeTextureHeight)
            .Append(", stereo mode=").Append(XRSettings.stereoRenderingMode)
            .Append(", mirror to screen=").Append(XRSettings.showDeviceView)
            .Append(", URP XR active=").Append(UnityEngine.Experimental.Rendering.XRSystem.displayActive)
            .Append(", refresh=").Append(F(RefreshRate())).Append(" Hz");
        // The whole line is compared, so a change in any one field, refresh rate included, writes
        // it again.
        LogIfChanged(ref _lastXr, "VR: " + text);
    }

    /// <summary>
    /// The views the running display gives Unity: one per eye, with the field of view
    /// derived from each view's projection. The camera's own fieldOfView is a single number.
    /// </summary>
    private void PollEyes()
    {
        if (!_vrRunning)
        {
            return;
        }

        // Uses the first running display and the main camera, or failing that the first listed
        // camera.
        XRDisplaySubsystem? display = _displays.FirstOrDefault(candidate => candidate.running);
        Camera? camera = Camera.main != null ? Camera.main : Camera.allCameras.FirstOrDefault();
        if (display == null || camera == null)
        {
            return;
        }

        var text = new StringBuilder();
        int passes = display.GetRenderPassCount();
        text.Append(passes).Append(" render pass(es)");
        for (int pass = 0; pass < passes; pass++)
        {
            display.GetRenderPass(pass, out XRDisplaySubsystem.XRRenderPass renderPass);
            text.Append("; pass ").Append(pass)
                .Append(" target ").Append(renderPass.renderTargetDesc.width).Append('x').Append(renderPass.renderTargetDesc.height);
            for (int view = 0; view < renderPass.GetRenderParameterCount(); view++)
            {
                renderPass.GetRenderParameter(camera, view, out XRDisplaySubsystem.XRRenderParameter parameter);
                // The projection is split into frustum planes at the near distance; each side's
                // angle is atan(extent / near), with left and bottom negated because they lie on
                // the negative side, e.g. left -0.1 at near 0.1 gives 45 degrees.
                FrustumPlanes planes = parameter.projection.decomposeProjection;
                float left = Degrees(-planes.left, planes.zNear);
                float right = Degrees(planes.right, planes.zNear);
                float up = Degrees(planes.top, planes.zNear);
                float down = Degrees(-planes.bottom, planes.zNear);
                text.Append(", view ").Append(view)
                    .Append(": horizontal ").Append(F(left + right)).Append(" (left ").Append(F(left)).Append(", right ").Append(F(right)).Append(')')
                    .Append(" vertical ").Append(F(up + down)).Append(" (up ").Append(F(up)).Append(", down ").Append(F(down)).Append(')');
            }
        }

        // Angles are rounded to one decimal first, so smaller changes write nothing.
        LogIfChanged(ref _lastEyes, "Eye views (degrees): " + text);
    }

    /// <summary>
    /// Every camera, ordered by depth, with how it renders and its field of view.
    /// The field of view is left out of the comparison, so a change in it alone writes nothing.
    /// </summary>
    private void PollCameras()
    {
        // OrderBy is stable, so cameras of equal depth keep the order Camera.allCameras gives.
        Camera[] cameras = Camera.allCameras.OrderBy(camera => camera.depth).ToArray();
        var changed = new StringBuilder();
        var lines = new List<string>();
        foreach (Camera camera in cameras)
        {
            var urp = camera.GetComponent<UniversalAdditionalCameraData>();
            string target = camera.targetTexture != null
                ? $"texture {camera.targetTexture.width}x{camera.targetTexture.height}"
                : "screen";
            string gameplay = camera.GetComponent<CameraModuleController>() != null ? " gameplay" : "";
            // The UUVR marker is found by component name as a string.
            string uuvr = camera.GetComponent("VrCamera") != null ? " uuvr" : "";
            string text = $"'{camera.name}'{gameplay}{uuvr} depth={F(camera.depth)} eye={camera.stereoTargetEye} target={target} " +
                          $"clear={camera.clearFlags} mask={camera.cullingMask:X8}" +
                          (urp != null ? $" URP={urp.renderType} xr={urp.allowXRRendering} stack={urp.cameraStack?.Count ?? 0} post={urp.renderPostProcessing}" : " URP=none");
            // The comparison key leaves out the field of view; '|' separates the cameras.
            changed.Append(text).Append('|');
            lines.Add($"{text} fov={F(camera.fieldOfView)}");
        }

        string key = changed.ToString();
        // With no cameras at all the key is empty, equals the initial value, and nothing is
        // written.
        if (key == _lastCameras)
        {
            return;
        }

        _lastCameras = key;
        Info($"Cameras ({cameras.Length}):");
        foreach (string line in lines)
        {
            Info("  " + line);
        }
    }

    /// <summary>
    /// The frame rate actually being delivered, averaged over the configured window.
    /// </summary>
    private void TrackFrameRate()
    {
        float interval = Settings.PerformanceLogInterval.Value;
        // A zero or negative interval turns this off; the counters are reset so the next window
        // starts fresh when VR resumes.
        if (!_vrRunning || interval <= 0f)
        {
            _frames = 0;
            _frameSeconds = 0f;
            _slowestFrame = 0f;
            _nextPerformanceLog = 0f;
            return;
        }

        float delta = Time.unscaledDeltaTime;
        _frames++;
        _frameSeconds += delta;
        if (delta > _slowestFrame)
        {
            _slowestFrame = delta;
        }

        // The window starts on the first counted frame, e.g. with an interval of 10 at time 100
        // the first line comes at about 110.
        if (_nextPerformanceLog == 0f)
        {
            _nextPerformanceLog = Time.unscaledTime + interval;
        }

        // The seconds check keeps the average from dividing by zero.
        if (Time.unscaledTime < _nextPerformanceLog || _frameSeconds <= 0f)
        {
            return;
        }

        // Average is frames over seconds, e.g. 900 frames in 10 s gives 90 fps; the slowest frame
        // is shown in milliseconds.
        Info($"Frame rate: {F(_frames / _frameSeconds)} fps average, " +
             $"slowest frame {F(_slowestFrame * 1000f)} ms, headset {F(RefreshRate())} Hz");
        _frames = 0;
        _frameSeconds = 0f;
        _slowestFrame = 0f;
        _nextPerformanceLog = Time.unscaledTime + interval;
    }

    private void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            // Keying on action, type and message keeps one failing read from repeating its warning
            // every poll.
            string key = what + e.GetType().FullName + e.Message;
            if (_reportedErrors.Add(key)) // report each kind once, not every two seconds
            {
                Plugin.Log.LogWarning($"{Prefix}Couldn't read {what}: {e}");
            }
        }
    }

    /// <summary>
    /// The headset's own refresh rate, from the first running display that reports one, or 0.
    /// </summary>
    private float RefreshRate()
    {
        // Reads the list PollXr last filled; only running displays count, and 0 means none
        // reported a rate.
        foreach (XRDisplaySubsystem display in _displays)
        {
            if (display.running && display.TryGetDisplayRefreshRate(out float rate))
            {
                return rate;
            }
        }

        return 0f;
    }

    /// <summary>
    /// The last text is passed by reference so each poll keeps its own memory of what it wrote.
    /// </summary>
    private static void LogIfChanged(ref string last, string text)
    {
        if (text == last)
        {
            return;
        }

        last = text;
        Info(text);
    }

    private static void Info(string text) => Plugin.Log.LogInfo(Prefix + text);

    /// <summary>
    /// A near distance of zero or less gives 0 rather than dividing by it.
    /// </summary>
    private static float Degrees(float extent, float near) => near > 0f ? Mathf.Atan(extent / near) * Mathf.Rad2Deg : 0f;

    /// <summary>
    /// Writes at most one decimal with a dot in every culture, e.g. 89.96 becomes "90" and 72.04
    /// becomes "72".
    /// </summary>
    private static string F(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
