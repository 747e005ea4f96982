/*
 * Checks the passes that two URP renderer features add, for the plain camera, single-pass VR and
 * multi-pass VR. WithFeature builds a fresh renderer holding one feature instance, installs it as
 * the default pipeline, runs the test body, and always restores the pipeline and the display state
 * the VR helpers change. The ambient occlusion tests render through
 * UniversalRenderPipeline.RenderCamera and compare each recorded HTraceAODraw with the camera's or
 * each XR eye's matrices. The stealth-frame test counts the passes the feature queues for each
 * kind of camera.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Game.Rendering.StealthFrame;
using HTraceAO.Rendering.URP.Infrastructure;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace SBGVR.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they share
    /// static host, settings and pipeline state.
    /// </summary>
    [Collection("Game")]
    public class RenderingTests
    {
        /// <summary>
        /// Global shader keyword that the ambient occlusion pass leaves enabled while it draws and
        /// clears when it is left out in VR.
        /// </summary>
        private const string Keyword = "_SCREEN_SPACE_OCCLUSION";

        // Runs the test with a URP asset whose renderer has the feature, and puts the display back afterwards.
        private static void WithFeature<T>(Action<T> test) where T : ScriptableRendererFeature
        {
            Host.Start();
            var data = ScriptableObject.CreateInstance<UniversalRendererData>();
            var feature = ScriptableObject.CreateInstance<T>();
            data.rendererFeatures.Add(feature);
            // From here on, every render call uses this asset, whose renderer holds only the
            // feature handed to the test.
            GraphicsSettings.defaultRenderPipeline = UniversalRenderPipelineAsset.Create(data);
            try { test(feature); }
            finally
            {
                GraphicsSettings.defaultRenderPipeline = null;
                // The flag is static, so a test that turns it on would otherwise leak it into
                // later tests.
                StealthFrameFeature.Enabled = false;
                Host.Display.singlePassRenderingDisabled = false;
                Host.Display.eyeTextureWidth = 1440;
                Host.Display.eyeTextureHeight = 1584;
                Host.Display.eyeOffCentre = 0f;
            }
        }

        private static Camera VrCamera => Uuvr.VrCamera.VrCamera.HighestDepthVrCamera.Camera;

        /// <summary>
        /// Gives each eye its own view, at a target size unlike the one restored afterwards, so eye
        /// values can't be mistaken for the defaults.
        /// </summary>
        private static void StartMultiPassVr()
        {
            Host.Display.singlePassRenderingDisabled = true;
            Host.Display.eyeTextureWidth = 2016;
            Host.Display.eyeTextureHeight = 2240;
            // A nonzero off-centre value makes the two eye projections asymmetric, which the
            // multi-pass test needs for the eyes' vectors to differ.
            Host.Display.eyeOffCentre = 0.15f;
            Host.StartVr();
        }

        // The camera's own values, as the pass reads them with no eye.
        private static void AssertCameraValues(HTraceAODraw draw, Camera camera)
        {
            Assert.Equal(camera.scaledPixelWidth, draw.width);
            Assert.Equal(camera.fieldOfView, draw.fieldOfView);
            Assert.Equal(camera.projectionMatrix, draw.projection);
            Assert.Equal(camera.GetHashCode(), draw.historyKey);
            // For the camera's symmetric projection w is minus the tangent of half the field of
            // view: at 60 degrees, tan 30° ≈ 0.577, so w ≈ -0.577, the bottom edge of the view at
            // depth 1.
            float tan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Assert.Equal(-tan, draw.depthToViewParams.w, 4);
        }

        [Fact]
        public void AmbientOcclusionDrawsEachEyeOfMultiPassXrWithItsOwnView() => WithFeature<HTraceAORendererFeature>(feature =>
        {
            // The load log must hold exactly one such line, and every count in it must be
            // positive; Skip(1) drops group 0, which is the whole match.
            Match counts = Regex.Match(Host.LoadLog.Single(l => l.Contains("Ambient occlusion: draws for each eye")), @"\((\d+) camera reads, (\d+) history keys, (\d+) view");
            Assert.All(counts.Groups.Values.Skip(1), g => Assert.True(int.Parse(g.Value) > 0));
            StartMultiPassVr();
            Camera camera = VrCamera;
            var views = UniversalRenderPipeline.RenderCamera(camera);

            Assert.Equal(2, views.Count);
            Assert.All(views, v => Assert.Contains(feature.pass, v.passes));
            // Draws are recorded in render order, so draws[eye] pairs with views[eye].
            HTraceAODraw[] draws = feature.pass.draws.ToArray();
            Assert.Equal(2, draws.Length);
            for (int eye = 0; eye < 2; eye++)
            {
                HTraceAODraw draw = draws[eye];
                Matrix4x4 projection = views[eye].xr.GetProjMatrix(0);
                // Dividing these near-plane extents by zNear gives the tangents of the frustum
                // edges at depth 1.
                FrustumPlanes planes = projection.decomposeProjection;
                Assert.Equal((2016, 2240), (draw.width, draw.height));
                Assert.Equal(projection, draw.projection);
                Assert.Equal(views[eye].xr.GetViewMatrix(0), draw.worldToCamera);
                // The field of view is rebuilt from the top edge: top/zNear = 1 gives 2·45 = 90
                // degrees.
                Assert.Equal(2f * Mathf.Atan(planes.top / planes.zNear) * Mathf.Rad2Deg, draw.fieldOfView, 3);
                // Each eye keys its own history rather than sharing the camera's, so two histories
                // result (checked below).
                Assert.NotEqual(camera.GetHashCode(), draw.historyKey);
                // The vector turns a pixel's place across the eye's target into the view direction at depth 1.
                Assert.Equal(planes.left / planes.zNear, draw.depthToViewParams.z, 4);
                // x is the frustum width at depth 1 and z its left edge, so a pixel at fraction u
                // across the target maps to z + u·x.
                Assert.Equal((planes.right - planes.left) / planes.zNear, draw.depthToViewParams.x, 4);
                Assert.Equal(planes.bottom / planes.zNear, draw.depthToViewParams.w, 4);
            }
            Assert.NotEqual(draws[0].historyKey, draws[1].historyKey);
            Assert.NotEqual(draws[0].depthToViewParams, draws[1].depthToViewParams);
            Assert.Equal(2, feature.pass.historyCount);
            Assert.Contains("[Info:SBGVR] Ambient occlusion: drawn for each eye at 2016x2240.", Host.Lines());
        });

        [Fact]
        public void AmbientOcclusionOutsideMultiPassXrUsesTheCamerasOwnValues() => WithFeature<HTraceAORendererFeature>(feature =>
        {
            // Outside VR the pass records a single draw that carries the camera's own values.
            UniversalRenderPipeline.RenderCamera(Host.Camera);
            AssertCameraValues(feature.pass.draws.Single(), Host.Camera);

            Host.StartVr();
            var view = UniversalRenderPipeline.RenderCamera(VrCamera).Single();
            // Single-pass XR still gets the no-eye values, unlike the multi-pass case above.
            Assert.True(view.xr.singlePassEnabled);
            AssertCameraValues(feature.pass.draws.Single(), VrCamera);
        });

        [Fact]
        public void AmbientOcclusionOffInVrAddsNoPassAndClearsTheKeyword() => WithFeature<HTraceAORendererFeature>(feature =>
        {
            // With the setting off, the pass still runs outside VR and keeps the keyword on; only
            // in VR is it dropped and the keyword cleared.
            Settings.AmbientOcclusion.Value = false;
            var passes = UniversalRenderPipeline.RenderCamera(Host.Camera).Single().passes;
            Assert.Contains(feature.pass, passes);
            Assert.True(Shader.IsKeywordEnabled(Keyword));

            StartMultiPassVr();
            // Every camera is rendered, so none of the views may carry the pass.
            var views = UniversalRenderPipeline.RenderCameras();
            Assert.NotEmpty(views);
            Assert.All(views, v => Assert.DoesNotContain(feature.pass, v.passes));
            Assert.False(Shader.IsKeywordEnabled(Keyword));
        });

        [Fact]
        public void StealthFrameIsKeptOffTheFloatingScreenInVr() => WithFeature<StealthFrameFeature>(feature =>
        {
            StealthFrameFeature.Enabled = true;
            var mirror = new GameObject("Mirror").AddComponent<Camera>();
            // Giving the camera a ScreenMirrorPatchMode with a render target makes it the
            // floating-screen camera.
            mirror.gameObject.AddComponent<Uuvr.VrUi.PatchModes.ScreenMirrorPatchMode>().Target = new RenderTexture(64, 64, 24);
            // Counts the passes queued for a camera; with null it calls AddRenderPasses on a bare
            // renderer with default RenderingData and counts the queue.
            int Added(Camera camera)
            {
                if (camera != null) return UniversalRenderPipeline.RenderCamera(camera).Single().passes.Length;
                var renderer = new UniversalRenderer(ScriptableObject.CreateInstance<UniversalRendererData>());
                var data = new RenderingData();
                feature.AddRenderPasses(renderer, ref data);
                return renderer.activeRenderPassQueue.Count;
            }

            // Before VR starts, even the mirror camera gets the pass.
            Assert.Equal(1, Added(mirror));

            Host.StartVr();
            // The UI capture camera only exists once VR has started.
            Camera capture = UnityEngine.Object.FindAnyObjectByType<Uuvr.VrUi.PatchModes.CanvasRedirectPatchMode>().UiCaptureCamera;
            Assert.Equal(0, Added(mirror));
            Assert.Equal(0, Added(capture));
            Assert.Equal(1, Added(Host.Camera));
            Assert.Equal(1, Added(VrCamera));
            // With no camera in the rendering data, the feature still adds its pass.
            Assert.Equal(1, Added(null));
        });
    }
}
