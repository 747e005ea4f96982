/*
 * These tests check the VR comfort options against the game's own behaviour: screen shake
 * strength, which full-screen effects render, how long camera transitions last, how the main-menu
 * background camera moves, the recentre key and full-view fades. Each test starts the host and
 * builds the objects it needs. Where useful it measures once outside VR, then starts VR and
 * changes the setting under test. Shared static state (shake factor, effect flags, render
 * pipeline, keyboard, headset rotation) is put back in finally blocks so later tests in the Game
 * collection start from the same values.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Rendering;
using Game.Rendering.Blur;
using Game.Rendering.CRT;
using Game.Rendering.FlashFrame;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Uuvr.VrCamera;
using Xunit;

namespace SBGVR.Tests
{
    [Collection("Game")]
    public class ComfortTests
    {
        /// <summary>
        /// Adds the camera controller to the host camera; each test that needs one calls this once,
        /// after Host.Start.
        /// </summary>
        private static CameraModuleController Controller() => Host.Camera.gameObject.AddComponent<CameraModuleController>();

        [Fact]
        public void ScreenShakeIsScaledInVrAndOffAtZero()
        {
            Host.Start();
            var controller = Controller();
            var general = GameSettings.All.General;
            general.ScreenshakeFactor = 0.5f;
            try
            {
                // Adds a shake of 16 with a long duration. One 0.01 s frame later the strength is
                // 16 × 0.5 = 8 outside VR, 2 in VR (a further quarter), and 0 once the ScreenShake
                // setting is 0.
                controller.AddShake(16f, 1000f);
                EngineLoop.RunFrame(0.01f);
                Assert.Equal(8f, controller.ShakeStrength, 2);

                Host.StartVr();
                EngineLoop.RunFrame(0.01f);
                Assert.Equal(2f, controller.ShakeStrength, 2);

                Settings.ScreenShake.Value = 0f;
                // Reads the private CanShakeAtAll through reflection. With the setting at 0, the
                // controller refuses shakes outright instead of scaling them to nothing.
                Assert.False((bool)AccessTools.Method(typeof(CameraModuleController), "CanShakeAtAll").Invoke(controller, null));
                EngineLoop.RunFrame(0.01f);
                Assert.Equal(0f, controller.ShakeStrength);
            }
            finally { general.ScreenshakeFactor = 1f; }
        }

        [Fact]
        public void ScreenEffectsFollowTheirSettingsInVrAndAllRunOutside()
        {
            Host.Start();
            // Builds a renderer with the flash-frame, CRT and blur features and installs it as the
            // default pipeline, so RenderCameras returns their passes.
            var data = ScriptableObject.CreateInstance<UniversalRendererData>();
            data.rendererFeatures.AddRange(new ScriptableRendererFeature[] {
                ScriptableObject.CreateInstance<FlashFrameFeature>(), ScriptableObject.CreateInstance<CRTFeature>(), ScriptableObject.CreateInstance<BlurFeature>() });
            var impact = new GameObject("Impact").AddComponent<ImpactFrameController>();
            RenderPipelineAsset before = GraphicsSettings.defaultRenderPipeline;
            GraphicsSettings.defaultRenderPipeline = UniversalRenderPipelineAsset.Create(data);
            FlashFrameFeature.Enabled = CRTFeature.Enabled = BlurFeature.Enabled = true;
            // Plays an impact frame and lists what actually ran. The list starts with "impact" if
            // the controller's play count rose, or "-" if not, then gives each distinct shader
            // property of the screen-effect passes the cameras rendered.
            string Effects()
            {
                int played = impact.PlayedCount;
                impact.PlayImpactFrame();
                var names = UniversalRenderPipeline.RenderCameras().SelectMany(v => v.passes).OfType<ScreenEffectPass>().Select(p => p.Property);
                return string.Join(" ", names.Distinct().Prepend(impact.PlayedCount > played ? "impact" : "-"));
            }
            try
            {
                Assert.Equal("impact _FlashFrameIntensity _CRTStrength _BlurRadius", Effects());
                Host.StartVr();
                // Outside VR every effect runs. In VR, by default, only flash frames run and
                // impact frames are skipped.
                Assert.Equal("- _FlashFrameIntensity", Effects());
                // Turning impact frames on and flash frames off reverses this; CRT and blur stay
                // off in VR throughout.
                Settings.ImpactFrames.Value = true;
                Settings.FlashFrames.Value = false;
                Assert.Equal("impact", Effects());
            }
            finally
            {
                // The static enable flags and the default pipeline are global, so they are reset
                // for later tests.
                FlashFrameFeature.Enabled = CRTFeature.Enabled = BlurFeature.Enabled = false;
                GraphicsSettings.defaultRenderPipeline = before;
            }
        }

        [Fact]
        public void CameraTransitionsKeepSpeedUpOrCutInVr()
        {
            Host.Start();
            var controller = Controller();
            var target = CameraModuleType.Orbit;
            // Seconds until the new module is current, for a transition given as a 3 s curve.
            float Lasts()
            {
                // Alternates the target so every call is a real change; the first call goes to
                // FirstPerson.
                target = target == CameraModuleType.FirstPerson ? CameraModuleType.Orbit : CameraModuleType.FirstPerson;
                GameplayCameraManager.TransitionTo(target, 0.5f, AnimationCurve.EaseInOut(0f, 0f, 3f, 1f));
                int frames = 0;
                // Counts 0.01 s frames until the module changes, capped at 400 frames (4 s). A
                // transition that never finishes returns 4 and fails the range checks.
                for (; CameraModuleController.CurrentModuleType != target && frames < 400; frames++) EngineLoop.RunFrame(0.01f);
                return frames * 0.01f;
            }
            Settings.CameraTransitions.Value = CameraTransitionMode.Fast;
            // Outside VR the Fast setting has no effect, and the 3 s curve runs its full length.
            Assert.InRange(Lasts(), 2.99f, 3.02f);

            Host.StartVr();
            // In VR, Fast shortens the transition to about 1.05 s, Instant switches within the
            // same call (0 frames), and Game keeps the full 3 s.
            Assert.InRange(Lasts(), 1.04f, 1.07f);
            Settings.CameraTransitions.Value = CameraTransitionMode.Instant;
            Assert.Equal(0f, Lasts());
            Settings.CameraTransitions.Value = CameraTransitionMode.Game;
            Assert.InRange(Lasts(), 2.99f, 3.02f);
        }

        /// <summary>
        /// Builds a menu scenario that moves its camera between a point at the origin facing 0 and
        /// a point at b facing 90. It returns the camera so tests can read its placement.
        /// </summary>
        private static Transform Scenario(Vector3 b)
        {
            Transform Point(Vector3 at, float yaw) => new GameObject("Point") { transform = { position = at, rotation = Quaternion.Euler(0f, yaw, 0f) } }.transform;
            var camera = new GameObject("Menu camera").transform;
            new GameObject("Scenario").AddComponent<MainMenuScenario>().Initialize(camera, Point(Vector3.zero, 0f), Point(b, 90f));
            return camera;
        }

        [Fact]
        public void MenuBackgroundHoldsHalfwayWhenStillAndSearchesEachScene()
        {
            Host.Start();
            Transform camera = Scenario(new Vector3(10f, 0f, 0f));
            Host.StartVr();
            // Still mode holds the camera halfway: position (10,0,0)/2 and a yaw halfway between 0
            // and 90.
            Assert.Equal(new Vector3(5f, 0f, 0f), camera.position);
            Assert.Equal(45f, camera.eulerAngles.y, 3);

            // One frame is enough to find a new scenario in a new scene, and its camera is held at
            // its own halfway point (0,0,2).
            SceneManager.LoadScene("Next");
            camera = Scenario(new Vector3(0f, 0f, 4f));
            EngineLoop.RunFrame();
            Assert.Equal(new Vector3(0f, 0f, 2f), camera.position);

            Settings.MenuBackground.Value = MenuBackgroundMode.Moving;
            EngineLoop.RunFrame();
            // Moving mode places the camera at SmoothStep of PingPong(time / 20): each leg takes
            // 20 s and is eased at both ends.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(Time.time / 20f, 1f));
            Assert.Equal(4f * t, camera.position.z, 4);
        }

        [Fact]
        public void RecenterKeyCancelsTheHeadsetYawAndVrStopResetsIt()
        {
            Host.Start();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            // Presses and releases F4 over two frames, so the input system sees a full key press.
            void Press()
            {
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.F4));
                EngineLoop.RunFrame();
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                EngineLoop.RunFrame();
            }
            try
            {
                Host.Headset.SetFeatureValue(CommonUsages.centerEyeRotation, Quaternion.Euler(0f, 300f, 0f));
                Host.StartVr();
                Press();
                // Recentring cancels the headset's 300-degree yaw with a 60-degree turn (300 + 60
                // = 360).
                Assert.Equal(60f, VrCameraOffset.RecenterRotation.eulerAngles.y, 3);
                Assert.Contains("[Info:SBGVR] View recentred (turned 60 degrees).", Host.Lines());

                Host.StopVr();
                // Stopping VR resets the recentre rotation.
                Assert.Equal(Quaternion.identity, VrCameraOffset.RecenterRotation);

                Settings.RecenterKey.Value = Key.None;
                Host.StartVr();
                Press();
                Assert.Equal(Quaternion.identity, VrCameraOffset.RecenterRotation);
                // With no recentre key set, the press does nothing, and the only recentre log line
                // is the one from the first press.
                Assert.Single(Host.Lines(), l => l.Contains("View recentred"));
            }
            finally
            {
                InputSystem.RemoveDevice(keyboard);
                Host.Headset.SetFeatureValue(CommonUsages.centerEyeRotation, Quaternion.identity);
                VrCameraOffset.RecenterRotation = Quaternion.identity;
            }
        }

        [Fact]
        public void FullViewFadesDrawTheOverlaysAsSpheresUntilOffOrVrStops()
        {
            Host.Start();
            var overlay = new GameObject("Overlay").AddComponent<ColorOverlay>();
            overlay.SetColor(new Color(1f, 0f, 0f));
            var menu = new GameObject("Menu").AddComponent<MainMenuBackgroundHandler>();
            Host.StartVr();
            overlay.SetAlpha(0.5f);
            menu.FadeOverlay(1f, 0f);
            menu.FadeOverlay(0.5f, 1f);
            // In VR, the screen-space overlay and the menu canvas group are held at alpha 0, and
            // two spheres around the camera draw the fades instead.
            Assert.Equal(0f, overlay.Overlay.color.a);
            Assert.Equal(0f, menu.OverlayCanvasGroup.alpha);

            EngineLoop.RunFrames(2, 0.25f);
            var spheres = Resources.FindObjectsOfTypeAll<Renderer>().Where(r => r.name.StartsWith("SBGVR fade")).ToDictionary(r => r.name);
            Renderer over = spheres["SBGVR fade (over UI)"], behind = spheres["SBGVR fade (behind UI)"];
            Assert.True(over.gameObject.activeSelf);
            Assert.Equal(Host.Camera.transform.position, over.transform.position);
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), over.sharedMaterial.color);
            Assert.True(behind.gameObject.activeSelf);
            // The behind sphere is black at 0.75, which lies between the 1 and 0.5 passed to the
            // two FadeOverlay calls, after 0.5 s of frames.
            Assert.Equal(new Color(0f, 0f, 0f, 0.75f), behind.sharedMaterial.color);
            EngineLoop.RunFrames(2, 0.25f);

            // Checks that both overlays get their own 0.5 alphas back at once, and that both
            // spheres are hidden after one more frame.
            void Restored()
            {
                Assert.Equal(0.5f, overlay.Overlay.color.a);
                Assert.Equal(0.5f, menu.OverlayCanvasGroup.alpha);
                EngineLoop.RunFrame();
                Assert.False(over.gameObject.activeSelf || behind.gameObject.activeSelf);
            }
            Settings.FullViewFades.Value = false;
            Restored();
            Settings.FullViewFades.Value = true;
            // Turning fades back on takes the overlay alpha to 0 again straight away. Stopping VR
            // then restores it, just as turning the setting off did.
            Assert.Equal(0f, overlay.Overlay.color.a);
            Host.StopVr();
            Restored();
        }
    }
}
