/*
 * These tests check the diagnostic log the plugin writes: the start-up summary, the VR, eye-view
 * and camera listings, the URP pipeline description, periodic frame-rate lines and the throttling
 * of warnings for failing reads. They also check that a config with diagnostics off writes no
 * diagnostic lines while the start-up checks still report. Seconds runs the engine for a span at
 * 90 frames per second and returns only the new [diag] lines, with their prefix removed. InVr
 * wraps a test so that the display settings, render pipeline and time scale it changes are put
 * back. The last test loads a second copy of the plugins with their own root and config file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Xunit;

namespace SBGVR.Tests
{
    [Collection("Game")]
    public class DiagnosticsTests
    {
        /// <summary>
        /// The 20 characters removed are exactly the "[Info:SBGVR] [diag] " prefix.
        /// </summary>
        private static string[] Diag(string[] lines) => lines.Where(l => l.StartsWith("[Info:SBGVR] [diag] ")).Select(l => l.Substring(20)).ToArray();

        private static string[] Seconds(float seconds, Action first = null)
        {
            // Counting the lines first makes the result hold only what this call's action and
            // frames wrote.
            int before = Host.Lines().Length;
            first?.Invoke();
            // The frame count is seconds × 90, truncated: 2.1 s gives 189 frames, 0.1 s gives 9
            // and 0.02 s gives 1.
            EngineLoop.RunFrames((int)(seconds * 90f));
            return Diag(Host.Lines().Skip(before).ToArray());
        }

        private static void InVr(Action test)
        {
            Host.Start();
            try { test(); }
            finally
            {
                // Puts back the display values the other tests expect (1440x1584 eyes at 90 Hz,
                // single-pass, centred eyes) along with the pipeline and a running clock.
                Host.Display.singlePassRenderingDisabled = false;
                Host.Display.eyeOffCentre = 0f;
                Host.Display.eyeTextureWidth = 1440;
                Host.Display.eyeTextureHeight = 1584;
                Host.Display.refreshRate = 90f;
                GraphicsSettings.defaultRenderPipeline = null;
                Time.timeScale = 1f;
            }
        }

        [Fact]
        public void DiagnosticsWriteTheStartTheHeadsetItsEyesAndTheCameras() => InVr(() =>
        {
            // The start-up lines come from the load log, which was written as the plugin loaded,
            // so no frames need to run to read them.
            string[] start = Diag(Host.LoadLog);
            Assert.Equal("Game: Game 1.0.0, Unity 6000.0.0f1, Null on Null Device, screen 1920x1080 @ 60 Hz (FullScreenWindow), quality level 'Ultra'", start[0]);
            Assert.Equal("Render pipeline: built-in renderer", start[1]);
            Assert.Equal("Plugins: SBGVR 1.5.0 (com.sbgvr), UUVR 1.0.0 (raicuparta.uuvr-modern)", start[2]);
            Assert.Equal($"UUVR settings ({Path.Combine(Host.Root, "BepInEx", "config", "raicuparta.uuvr-modern.cfg")}): Camera.CameraTracking=Relative; " +
                         "UI.PreferredUiPatchMode=CanvasRedirect; UI.VrUiLayerOverride=-1; UI.VrUiPosition=(0.00, 0.00, 1.00); UI.VrUiRenderQueue=5000; UI.VrUiScale=1", start[3]);

            Host.Camera.gameObject.AddComponent<CameraModuleController>();
            Host.Camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            // Depth 1, multi-pass rendering, the larger eye textures, off-centre eyes and 120 Hz
            // all show up in the VR, eye-view and camera lines asserted below.
            Host.Camera.depth = 1f;
            Host.Display.singlePassRenderingDisabled = true;
            Host.Display.eyeTextureWidth = 2016;
            Host.Display.eyeTextureHeight = 2240;
            Host.Display.eyeOffCentre = 0.15f;
            Host.Display.refreshRate = 120f;
            Host.StartVr();
            string[] lines = Seconds(2.1f);

            Assert.Equal("VR: displays=1 ['Test Display' running=True], XR enabled=True, device active=True, device='Test Display', headset='Test Headset', " +
                         "eye texture=2016x2240, stereo mode=MultiPass, mirror to screen=True, URP XR active=True, refresh=120 Hz", lines[0]);
            // The 0.15 off-centre makes each eye's horizontal view lopsided (49 on one side, 40.4
            // on the other), mirrored between the two passes.
            Assert.Equal("Eye views (degrees): 2 render pass(es); pass 0 target 2016x2240, view 0: horizontal 89.3 (left 49, right 40.4) vertical 96 (up 48, down 48); " +
                         "pass 1 target 2016x2240, view 0: horizontal 89.3 (left 40.4, right 49) vertical 96 (up 48, down 48)", lines[1]);
            Assert.Equal(new[]
            {
                "Cameras (3):",
                "  'VrUiCaptureCamera' depth=0 eye=None target=texture 1920x1080 clear=Color mask=00000020 URP=none fov=60",
                "  'Main Camera' gameplay depth=1 eye=None target=screen clear=Skybox mask=FFFFFFFF URP=Base xr=True stack=0 post=False fov=60",
                "  'VrCamera' uuvr depth=1 eye=Both target=screen clear=Skybox mask=FFFFFFFF URP=none fov=60",
            }, lines.Skip(2));
            // Nothing that is unchanged gets listed again over the next 4 s.
            Assert.Empty(Seconds(4f));
        });

        [Fact]
        public void CamerasAreListedAgainOnAChangeOrNewSceneEvenPausedButNotForFieldOfViewAlone() => InVr(() =>
        {
            // Pauses game time, to show that listings still come while paused.
            Time.timeScale = 0f;
            Host.Camera.fieldOfView = 90f;
            // Only the field of view changed, and that alone does not trigger a new camera
            // listing.
            Assert.Empty(Seconds(2.1f));

            // A depth change does trigger one; the listing's last line shows the main camera at
            // the new depth with fov 90.
            Host.Camera.depth = 1f;
            Assert.Equal("  'Main Camera' depth=1 eye=Both target=screen clear=Skybox mask=FFFFFFFF URP=none fov=90", Seconds(2.1f).Last());

            // A scene load writes the scene name and a fresh camera list within 0.1 s.
            Assert.Equal(new[] { "Scene: 'Other'", "Cameras (1):", "  'Main Camera' depth=1 eye=Both target=screen clear=Skybox mask=FFFFFFFF URP=none fov=90" }, Seconds(0.1f, () =>
            {
                SceneManager.LoadScene("Other");
                var camera = new GameObject("Main Camera").AddComponent<Camera>();
                (camera.depth, camera.fieldOfView) = (1f, 90f);
            }));
        });

        [Fact]
        public void UrpPipelineIsWrittenWithEachRendererAndItsFeatures() => InVr(() =>
        {
            var data = ScriptableObject.CreateInstance<UniversalRendererData>();
            data.name = "Forward";
            var objects = ScriptableObject.CreateInstance<RenderObjects>();
            objects.name = "Players";
            // Layer 9 as a mask is 1 << 9 = 0x200, the "layers=0x00000200" expected below.
            objects.settings.filterSettings.LayerMask = 1 << 9;
            objects.settings.overrideDepthState = true;
            objects.settings.depthCompareFunction = CompareFunction.Always;
            data.rendererFeatures.Add(objects);
            var asset = UniversalRenderPipelineAsset.Create(data);
            asset.name = "High";
            asset.renderScale = 1.5f;
            asset.msaaSampleCount = 4;
            GraphicsSettings.defaultRenderPipeline = asset;
            var host = new GameObject("Diagnostics");
            // A fresh VrDiagnostics instance, destroyed after one frame, writes the pipeline
            // description. The first new line is skipped and the next five are checked.
            host.AddComponent<Diagnostics.VrDiagnostics>();
            string[] lines = Seconds(0.02f);
            UnityEngine.Object.Destroy(host);

            Assert.Equal(new[]
            {
                "Render pipeline: UniversalRenderPipelineAsset 'High'",
                "  render scale 1.5, MSAA 4x, HDR True",
                "  renderer 0 (default): UniversalRendererData 'Forward'",
                "    feature UnityEngine.Rendering.Universal.RenderObjects 'Players' active=True",
                "      event=AfterRenderingOpaques queue=Opaque layers=0x00000200 override material=none depth override=True test=Always write=True",
            }, lines.Skip(1).Take(5));
        });

        [Fact]
        public void FrameRateIsWrittenEveryIntervalWhileVrRunsAndNeverAtZero() => InVr(() =>
        {
            Settings.PerformanceLogInterval.Value = 10f;
            Host.Display.refreshRate = 120f;
            // Outside VR no frame-rate line appears, even across more than one 10 s interval.
            Assert.DoesNotContain(Seconds(12f), l => l.StartsWith("Frame rate"));

            Host.StartVr();
            // Fifteen seconds in VR hold exactly one 10 s interval. The line reports 90 fps, a
            // slowest frame of 1/90 s = 11.1 ms, and the headset's 120 Hz.
            Assert.Equal(new[] { "Frame rate: 90 fps average, slowest frame 11.1 ms, headset 120 Hz" }, Seconds(15f).Where(l => l.StartsWith("Frame rate")));
            // One 50 ms frame run before the next 10 s pulls the average a little under 90 and
            // becomes the slowest frame.
            Assert.Equal(new[] { "Frame rate: 89.6 fps average, slowest frame 50 ms, headset 120 Hz" }, Seconds(10f, () => EngineLoop.RunFrame(0.05f)).Where(l => l.StartsWith("Frame rate")));

            Settings.PerformanceLogInterval.Value = 0f;
            // An interval of 0 turns the frame-rate line off entirely.
            Assert.DoesNotContain(Seconds(25f), l => l.StartsWith("Frame rate"));
        });

        private static string _failure;
        /// <summary>
        /// This Harmony prefix throws in place of GetRenderPass, carrying the current _failure text
        /// as its message.
        /// </summary>
        private static bool FailingRead() => throw new InvalidOperationException(_failure);

        [Fact]
        public void FailedReadIsWarnedOnceForEachKind() => InVr(() =>
        {
            var harmony = new Harmony("sbgvr.tests.diagnostics");
            // Every eye-view read now fails. The patch is removed in the finally so later tests
            // read normally.
            harmony.Patch(AccessTools.Method(typeof(XRDisplaySubsystem), nameof(XRDisplaySubsystem.GetRenderPass)), new HarmonyMethod(typeof(DiagnosticsTests), nameof(FailingRead)));
            try
            {
                Host.StartVr();
                _failure = "lost";
                Seconds(6f);
                _failure = "gone";
                Seconds(6f);
            }
            finally { harmony.UnpatchAll(harmony.Id); }

            string[] warnings = Host.Lines().Where(l => l.StartsWith("[Warning:SBGVR] [diag] Couldn't read ")).ToArray();
            // Twelve seconds of repeated failures, with the message switched halfway, give exactly
            // one warning per message and no repeats.
            Assert.Equal(2, warnings.Length);
            Assert.StartsWith("[Warning:SBGVR] [diag] Couldn't read eye views: System.InvalidOperationException: lost", warnings[0]);
            Assert.StartsWith("[Warning:SBGVR] [diag] Couldn't read eye views: System.InvalidOperationException: gone", warnings[1]);
        });

        // The setting is read once as the plugin loads, so this loads UUVR and SBGVR again, with their own copy of
        // the engine and stand-ins (Harmony is shared), in a context of their own, with Diagnostics off in the file.
        private sealed class Isolated : AssemblyLoadContext
        {
            private readonly string _dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            public Isolated() : base("diagnostics off") { }
            /// <summary>
            /// Loads every assembly found beside the tests again into this context. 0Harmony, and
            /// anything not found, return null, so the runtime resolves them from the default
            /// context and both copies share one Harmony.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                name.Name != "0Harmony" && File.Exists(Path.Combine(_dir, name.Name + ".dll")) ? LoadFromAssemblyPath(Path.Combine(_dir, name.Name + ".dll")) : null;
        }

        /// <summary>
        /// This prefix throws in place of the isolated ControllerProfiles.Enable, making the OpenXR
        /// controller-profile step fail.
        /// </summary>
        private static bool NoOpenXr() => throw new InvalidOperationException("no OpenXR runtime");

        // A second start, in its own load context: diagnostics off, and the OpenXR profiles failing.
        [Fact]
        public void DiagnosticsOffWritesNoLinesAndAFailedOpenXrStillStartsMotionControls()
        {
            Host.Start();
            string root = Host.Root + "-off";
            // Uses a fresh root on every run, holding only a config that turns diagnostics off.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.sbgvr.cfg"), "[Diagnostics]\nEnabled = false\n");
            var context = new Isolated();
            Assembly Load(string name) => context.LoadFromAssemblyName(new AssemblyName(name));
            Type Of(string assembly, string type) => Load(assembly).GetType(type, true);
            // Sets the root on the isolated copy of BepInEx.Paths, whose static state is separate
            // from the default context's.
            Of("BepInEx", "BepInEx.Paths").GetProperty("GameRootPath").SetValue(null, root);
            var harmony = new Harmony("sbgvr.tests.openxr");
            // The patch targets the isolated UnityEngine's type, which is a different type from
            // the one the tests themselves see.
            harmony.Patch(Of("UnityEngine", "UnityEngine.XR.OpenXR.Features.Interactions.ControllerProfiles").GetMethod("Enable"), new HarmonyMethod(typeof(DiagnosticsTests), nameof(NoOpenXr)));
            try
            {
                // Chainloader.LoadPlugins loads UUVR and then SBGVR inside the isolated context,
                // with the new root.
                Of("BepInEx", "BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugins").Invoke(null, new object[] { new[] { Load("Uuvr"), Load("SBGVR") } });
            }
            finally { harmony.UnpatchAll(harmony.Id); }
            // Runs 300 frames of 1/90 s (about 3.3 s) in the isolated engine loop, not the shared
            // one.
            Of("UnityEngine", "UnityEngine.EngineLoop").GetMethod("RunFrames").Invoke(null, new object[] { 300, 1f / 90f });
            // The log read here is the one under the new root.
            string[] log = File.ReadAllLines(Path.Combine(root, "BepInEx", "LogOutput.log"));

            Assert.Contains("[Info:SBGVR] SBGVR 1.5.0 loaded.", log);
            Assert.Contains("[Info:SBGVR] [ok] First person toggle", log);
            // The OpenXR failure is logged as an error, yet motion controls still report ok.
            Assert.Contains(log, l => l.StartsWith("[Error:SBGVR] [FAILED] OpenXR controller profiles: no OpenXR runtime."));
            Assert.Contains("[Info:SBGVR] [ok] Motion controls", log);
            // No diagnostic line, and no mention of diagnostics, appears in the log.
            Assert.DoesNotContain(log, l => l.Contains("[diag]") || l.Contains("Diagnostics"));
        }
    }
}
