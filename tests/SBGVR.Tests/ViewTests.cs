/*
 * Checks how the game view changes in VR: camera distance replaces the field of view, the settings
 * slider switches meaning, the railgun scope narrows the eye projections, and railgun aiming stays
 * third person for the local player. Tests change shared statics such as graphics settings, item
 * settings, input devices and VR state, and restore them in finally blocks so later tests in the
 * collection start clean.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using SBGVR.View;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.XR;
using Uuvr.VrUi;
using Xunit;

namespace SBGVR.Tests
{
    [Collection("Game")]
    public class ViewTests
    {
        /// <summary>
        /// Builds a bare player object with the local flag and equipped item set, and returns its
        /// inventory for toggling aim.
        /// </summary>
        private static PlayerInventory Player(bool local, ItemType item)
        {
            var player = new GameObject(local ? "Local Player" : "Remote Player", typeof(NetworkIdentity), typeof(PlayerInfo), typeof(PlayerInventory), typeof(PlayerMovement));
            player.GetComponent<NetworkIdentity>().isLocalPlayer = local;
            player.GetComponent<PlayerInfo>().NetworkedEquippedItem = item;
            return player.GetComponent<PlayerInventory>();
        }

        /// <summary>
        /// Tangent of half the angle, the quantity a field of view scales the view by, so the ratio
        /// of two such values is a zoom factor.
        /// </summary>
        private static float Tan(float degrees) => Mathf.Tan(degrees * 0.5f * Mathf.Deg2Rad);

        [Fact]
        public void CameraDistancePinsTheFieldOfViewAndScalesTheOrbitDistanceInVr()
        {
            Host.Start();
            var graphics = GameSettings.All.Graphics;
            var orbit = new OrbitCameraModule();
            Settings.CameraDistance.Value = 1.5f;
            try
            {
                graphics.FieldOfView = 75;
                Assert.Equal(75, graphics.FieldOfView);
                // Outside VR the orbit distance is 4 scaled by Tan(60)/Tan(75), so at 75 degrees
                // the camera sits closer, at about 3.01.
                Assert.Equal(4f * Tan(60f) / Tan(75f), orbit.GetFovCorrectedDistance(), 4);

                Host.StartVr();
                graphics.FieldOfView = 90;
                // In VR the field of view reads 60 whatever is written, and the distance is 4 ×
                // 1.5 = 6.
                Assert.Equal(60, graphics.FieldOfView);
                Assert.Equal(6f, orbit.GetFovCorrectedDistance(), 4);

                Host.StopVr();
                // The 90 written during VR does not stick, and the 75 set before VR returns.
                Assert.Equal(75, graphics.FieldOfView);
            }
            finally
            {
                Host.StopVr();
                graphics.FieldOfView = 60;
            }
        }

        [Fact]
        public void SettingsSliderIsCameraDistanceInVrAndFieldOfViewAfter()
        {
            Host.Start();
            GameSettings.All.Graphics.FieldOfView = 75;
            try
            {
                Host.StartVr();
                var menu = new GameObject("Settings").AddComponent<SettingsMenu>();
                var option = menu.fieldOfView;
                var slider = option.Slider;
                EngineLoop.RunFrame();
                // The slider maps value/20 to the distance, so 20 shows 100%, 23 sets 1.15, 10
                // shows 50% and 35 shows 175%.
                Assert.Equal(("Camera Distance", 10f, 35f, 20f, "100%"), (option.NameText, slider.minValue, slider.maxValue, slider.value, option.ValueText));

                slider.value = 23;
                Assert.Equal(1.15f, Settings.CameraDistance.Value, 4);
                Assert.Equal("115%", option.ValueText);
                Settings.CameraDistance.Value = 0.5f;
                EngineLoop.RunFrame();
                Assert.Equal((10f, "50%"), (slider.value, option.ValueText));
                Settings.CameraDistance.Value = 1.75f;
                // Turning the menu off and on again should pick up the 1.75 set while it was
                // closed.
                menu.gameObject.SetActive(false);
                menu.gameObject.SetActive(true);
                EngineLoop.RunFrame();
                Assert.Equal((35f, "175%"), (slider.value, option.ValueText));

                Host.StopVr();
                Assert.Equal(("Field of View", 45f, 90f, 75f, "75°"), (option.NameText, slider.minValue, slider.maxValue, slider.value, option.ValueText));
                slider.value = 80;
                // Outside VR the slider writes the field of view and leaves the stored camera
                // distance unchanged.
                Assert.Equal((80, 1.75f), (GameSettings.All.Graphics.FieldOfView, Settings.CameraDistance.Value));
            }
            finally
            {
                Host.StopVr();
                GameSettings.All.Graphics.FieldOfView = 60;
            }
        }

        [Fact]
        public void RailgunScopeZoomsTheEyesAndLocksTheViewInFirstPersonWithMotionControls()
        {
            Host.Start();
            ItemSettings items = GameManager.ItemSettings;
            // Equal initial and final zoom angles fix the scope at 30 degrees, giving a factor of
            // Tan(60)/Tan(30) = 0.5774/0.2679 ≈ 2.155.
            GameManager.ItemSettings = new ItemSettings { RailgunZoomInitialFov = 30f, RailgunZoomFinalFov = 30f };
            // A fake tracked right controller with a fixed pose supplies the motion-control input.
            var hand = InputDevices.Connect("Test Controller", "Test", InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Right | InputDeviceCharacteristics.TrackedDevice);
            hand.SetFeatureValue(CommonUsages.devicePosition, new Vector3(0.2f, -0.3f, 0.3f));
            hand.SetFeatureValue(CommonUsages.deviceRotation, Quaternion.identity);
            try
            {
                new GameObject("Input").AddComponent<InputManager>();
                Host.Camera.gameObject.AddComponent<CameraModuleController>();
                var inventory = Player(true, ItemType.Railgun);
                Settings.FirstPerson.Value = true;
                Host.StartVr();
                // The primary button is held for 15 frames of 0.1 s and then released; the next
                // assert expects first person and motion controls to be active.
                hand.SetFeatureValue(CommonUsages.primaryButton, true);
                EngineLoop.RunFrames(15, 0.1f);
                hand.SetFeatureValue(CommonUsages.primaryButton, false);
                EngineLoop.RunFrames(2);
                Assert.True(FirstPersonView.Owns && Controls.MotionControls.InUse);
                Transform screen = Object.FindAnyObjectByType<VrUiManager>().Quad;
                var renderer = screen.GetComponent<Renderer>();
                // The original material is kept so the test can later check that the very same
                // instance is restored.
                Material material = renderer.sharedMaterial;

                inventory.IsAimingItem = true;
                EngineLoop.RunFrames(3);
                float factor = Tan(60f) / Tan(30f);
                Assert.True(inventory.IsInFirstPersonAim);
                Assert.Equal(factor, RailgunScopeZoom.Factor, 4);
                Host.Display.GetRenderPass(0, out var pass);
                pass.GetRenderParameter(Host.Camera, 1, out var eye);
                XRView view = XRSystem.BuildView(pass, eye);
                // Both focal terms of the eye projection grow by the factor, which narrows the
                // view to match the scope.
                Assert.Equal(eye.projection.m00 * factor, view.projMatrix.m00, 4);
                Assert.Equal(eye.projection.m11 * factor, view.projMatrix.m11, 4);
                // The UI quad moves out to z equal to the factor, and its material changes to one
                // with a different z-test mode.
                Assert.Equal(factor, screen.localPosition.z, 4);
                Assert.Equal(8, renderer.sharedMaterial.GetInt("unity_GUIZTestMode"));
                Assert.True(Uuvr.VrCamera.VrCamera.LookWhereGameCameraLooks);

                // Zoom must drop back both when the railgun stops aiming and when another item
                // aims.
                foreach (var item in new[] { ItemType.Railgun, ItemType.DuelingPistol })
                {
                    inventory.GetComponent<PlayerInfo>().NetworkedEquippedItem = item;
                    inventory.IsAimingItem = item != ItemType.Railgun;
                    EngineLoop.RunFrames(2);
                    Assert.Equal(1f, RailgunScopeZoom.Factor);
                    // The projection must equal the eye's unchanged projection exactly, with no
                    // leftover scaling.
                    Assert.Equal(eye.projection, XRSystem.BuildView(pass, eye).projMatrix);
                    Assert.Equal(1f, screen.localPosition.z);
                    Assert.Same(material, renderer.sharedMaterial);
                    Assert.False(Uuvr.VrCamera.VrCamera.LookWhereGameCameraLooks);
                }
            }
            finally
            {
                // Disconnecting the fake controller keeps it out of later tests' input.
                InputDevices.Disconnect(hand);
                GameManager.ItemSettings = items;
                Host.StopVr();
            }
        }

        [Fact]
        public void RailgunAimsInThirdPersonForTheLocalPlayerInVrOnly()
        {
            Host.Start();
            var local = Player(true, ItemType.Railgun);
            var remote = Player(false, ItemType.Railgun);
            local.IsAimingItem = remote.IsAimingItem = true;
            // Finds the non-public instance method whose name contains ShouldBeInFirstPersonAim,
            // so the rule can be called directly on the remote player.
            MethodInfo should = typeof(PlayerInventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.Name.Contains("g__ShouldBeInFirstPersonAim|"));
            try
            {
                Host.StartVr();
                EngineLoop.RunFrame();
                // In VR the local railgun aim stays third person, while the remote player still
                // resolves to first person.
                Assert.False(local.IsInFirstPersonAim);
                Assert.True((bool)should.Invoke(remote, null));

                Host.StopVr();
                // Stopping VR returns the local player to first-person aim.
                Assert.True(local.IsInFirstPersonAim);
            }
            finally { Host.StopVr(); }
        }
    }
}
