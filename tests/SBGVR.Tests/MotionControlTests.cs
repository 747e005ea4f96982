/*
 * Checks that XR controllers drive a virtual gamepad the game plays with, and checks the button
 * prompts and menu panel that go with it. Controllers connects test devices with every input at
 * rest. Rig adds the game's input manager, plugs in a pair and starts VR; its Dispose undoes all
 * of that, resets the game's icon sets and clears static fields of MetaButtonPrompts so each test
 * starts fresh. Tests set controller feature values, run 1/90 s frames, and read the virtual
 * gamepad through Pressed and its sticks and triggers, along with the current icon set, the layout
 * panel's transform and the log. Failing patches a method with a Harmony prefix for the length of
 * an action, to check that failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SBGVR.Controls;
using SBGVR.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR.Features.Interactions;
using Xunit;
using static InputManager;
using Gamepad = UnityEngine.InputSystem.Gamepad;
using U = UnityEngine.XR.CommonUsages;

namespace SBGVR.Tests
{
    /// <summary>Plugs in a left/right controller pair (Oculus Touch unless named otherwise), every input at rest and
    /// posed at the tracking origin; set inputs with SetFeatureValue, and Unplug in a finally.</summary>
    internal static class Controllers
    {
        /// <summary>
        /// faceButtons false leaves out the primary and secondary buttons on both hands.
        /// </summary>
        internal static (InputDevice Left, InputDevice Right) Plug(string name = "Oculus Touch Controller", bool faceButtons = true) =>
            (One(name, InputDeviceCharacteristics.Left, faceButtons), One(name, InputDeviceCharacteristics.Right, faceButtons));

        internal static void Unplug((InputDevice Left, InputDevice Right) pair)
        {
            InputDevices.Disconnect(pair.Left);
            InputDevices.Disconnect(pair.Right);
        }

        /// <summary>
        /// Connects one hand as a held, tracked controller and sets each input to rest. Take(3)
        /// keeps only the touchpad click, grip and menu buttons, so a controller without face
        /// buttons has no primary or secondary button at all.
        /// </summary>
        private static InputDevice One(string name, InputDeviceCharacteristics side, bool faceButtons)
        {
            var d = InputDevices.Connect(name, "Test", side | InputDeviceCharacteristics.Controller |
                InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.TrackedDevice);
            d.SetFeatureValue(U.devicePosition, Vector3.zero);
            d.SetFeatureValue(U.deviceRotation, Quaternion.identity);
            d.SetFeatureValue(U.primary2DAxis, Vector2.zero);
            d.SetFeatureValue(U.trigger, 0f);
            foreach (var b in new[] { U.primary2DAxisClick, U.gripButton, U.menuButton, U.primaryButton, U.secondaryButton }.Take(faceButtons ? 5 : 3))
                d.SetFeatureValue(b, false);
            return d;
        }
    }

    [Collection("Game")]
    public class MotionControlTests
    {
        /// <summary>The game's input manager, a controller pair and VR running long enough for both to be found.</summary>
        private sealed class Rig : IDisposable
        {
            internal readonly InputDevice L, R;

            /// <summary>
            /// The input manager exists before the controllers are plugged in and VR starts; the 12
            /// frames of 0.1 s give 1.2 s of game time.
            /// </summary>
            internal Rig(string name = "Oculus Touch Controller", bool faceButtons = true)
            {
                new GameObject("Input").AddComponent<InputManager>();
                (L, R) = Controllers.Plug(name, faceButtons);
                Host.StartVr();
                EngineLoop.RunFrames(12, 0.1f);
            }

            /// <summary>
            /// Undoes the constructor in reverse order, then clears the icon sets a test may have
            /// given the game through GameIcons and refreshes the current device type. It also
            /// nulls four private static fields of MetaButtonPrompts, so a prompt set built in one
            /// test can't reach the next.
            /// </summary>
            public void Dispose()
            {
                Host.StopVr();
                Controllers.Unplug((L, R));
                IconSets.SetIconSet(DeviceType.KeyboardMouse, null);
                IconSets.SetIconSet(DeviceType.GenericGamepad, null);
                RefreshCurrentDeviceType();
                foreach (var f in new[] { "_failed", "_set", "_mirroredSet", "_spriteAsset" })
                    AccessTools.Field(typeof(MetaButtonPrompts), f).SetValue(null, null);
            }
        }

        /// <summary>
        /// Still null after Rig's frames with every input at rest; the first frame after inputs are
        /// set creates it.
        /// </summary>
        private static Gamepad Pad => MotionControls.VirtualGamepad;
        /// <summary>
        /// Frames default to 1/90 s.
        /// </summary>
        private static void Frame(float dt = 1f / 90f) => EngineLoop.RunFrame(dt);
        /// <summary>
        /// Writes one value to several device-and-input pairs in a single call.
        /// </summary>
        private static void Set<T>(T value, params (InputDevice d, InputFeatureUsage<T> u)[] inputs) where T : struct
        {
            foreach (var (d, u) in inputs) d.SetFeatureValue(u, value);
        }

        /// <summary>
        /// Names of the pressed gamepad buttons in a fixed order: face buttons south, east, west
        /// and north, then the shoulders, start, select and the d-pad, named as the Input System
        /// names them ("start", "right").
        /// </summary>
        private static string[] Pressed() => new[] { Pad.buttonSouth, Pad.buttonEast, Pad.buttonWest, Pad.buttonNorth, Pad.leftShoulder, Pad.rightShoulder,
            Pad.startButton, Pad.selectButton, Pad.dpad.up, Pad.dpad.down, Pad.dpad.left, Pad.dpad.right }.Where(b => b.isPressed).Select(b => b.name).ToArray();

        [Fact]
        public void ControllersAreFoundAndDriveTheGamepadTheGamePlaysWithUntilVrStops()
        {
            Host.Start();
            using var rig = new Rig();
            var (l, r) = (rig.L, rig.R);
            // Each plugged controller logs one connection line naming it and the "Test" string it
            // was connected with, and ending with its buttons.
            Assert.Equal(2, Host.Lines().Count(s => s.Contains(" controller connected: \"Oculus Touch Controller\" by \"Test\" (") && s.EndsWith("PrimaryButton, SecondaryButton.")));
            Assert.Null(Pad);
            // Sticks at 0.56 read 0.5 on the gamepad; a 0.04 left trigger reads 0, while a 0.5
            // right trigger stays 0.5.
            Set(new Vector2(0f, 0.56f), (l, U.primary2DAxis));
            Set(new Vector2(-0.56f, 0f), (r, U.primary2DAxis));
            Set(0.04f, (l, U.trigger));
            Set(0.5f, (r, U.trigger));
            // Right primary gives south, left secondary north, right grip the right shoulder and
            // left menu start; swapping to right secondary and left primary gives east and west.
            Set(true, (r, U.primaryButton), (l, U.secondaryButton), (r, U.gripButton), (l, U.menuButton));
            Frame();
            Assert.Equal("SBGVR Motion Controls", Pad.name);
            Assert.Equal((new Vector2(0f, 0.5f), new Vector2(-0.5f, 0f)), (Pad.leftStick.ReadValue(), Pad.rightStick.ReadValue()));
            Assert.Equal((0f, 0.5f), (Pad.leftTrigger.ReadValue(), Pad.rightTrigger.ReadValue()));
            Assert.Equal(new[] { "buttonSouth", "buttonNorth", "rightShoulder", "start" }, Pressed());
            Assert.True(MotionControls.InUse && MotionControls.TouchControllers);
            Set(false, (r, U.primaryButton), (l, U.secondaryButton));
            Set(true, (r, U.secondaryButton), (l, U.primaryButton));
            Frame();
            Assert.Equal(new[] { "buttonEast", "buttonWest", "rightShoulder", "start" }, Pressed());

            // An unchanged state isn't sent again, so a state queued by someone else stays.
            Gamepad pad = Pad;
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(pad, new GamepadState(GamepadButton.Select));
            Frame();
            Assert.Equal(new[] { "select" }, Pressed());
            Host.StopVr();
            // Stopping VR removes the virtual gamepad, and the game no longer reports gamepad use.
            Assert.False(pad.added || MotionControls.InUse || UsingGamepad);
            Assert.Contains("[Info:SBGVR] Motion controls: virtual gamepad removed.", Host.Lines());
        }

        [Fact]
        public void LeftGripLayerGivesDpadStartSelectAndFirstPersonAndATapPulsesLeftShoulder()
        {
            Host.Start();
            using var rig = new Rig();
            var (l, r) = (rig.L, rig.R);
            // Holding the left grip turns on a layer: right primary becomes start, right secondary
            // becomes select, and the right stick pushed right presses the d-pad right instead of
            // moving the stick.
            Set(true, (l, U.gripButton), (r, U.primaryButton), (r, U.secondaryButton));
            Set(new Vector2(0.7f, 0.1f), (r, U.primary2DAxis));
            Frame();
            Assert.Equal(new[] { "start", "select", "right" }, Pressed());
            Assert.Equal(Vector2.zero, Pad.rightStick.ReadValue());
            Set(false, (r, U.primaryButton), (r, U.secondaryButton));
            Set(Vector2.zero, (r, U.primary2DAxis));
            // Still inside the grip layer, the right stick click toggles first person while
            // FirstPersonControllerToggle is on (i = 0 turns it on, i = 1 turns it off). With the
            // toggle off, the click presses the gamepad's right stick button instead (i = 2).
            for (var i = 0; i < 3; i++)
            {
                Settings.FirstPersonControllerToggle.Value = i < 2;
                Set(true, (r, U.primary2DAxisClick));
                Frame();
                Assert.Equal((i == 0, i == 2), (Settings.FirstPerson.Value, Pad.rightStickButton.isPressed));
                Set(false, (r, U.primary2DAxisClick));
                Frame();
            }
            // s[27..] cuts off the 27-character "[Info:SBGVR] First person: " prefix, leaving the
            // on and off words.
            Assert.Equal(new[] { "on.", "off." }, Host.Lines().Where(s => s.StartsWith("[Info:SBGVR] First person: o")).Select(s => s[27..]));

            // Releasing a grip whose layer was used, or held past 0.6 s, is no tap; a quick tap pulses the left shoulder for 0.06 s.
            Set(false, (l, U.gripButton));
            Frame();
            Assert.Empty(Pressed());
            Set(true, (l, U.gripButton));
            Frame();
            Set(false, (l, U.gripButton));
            // Released after a 1/90 s frame plus a 0.65 s frame, the hold passes 0.6 s, so nothing
            // is pulsed.
            Frame(0.65f);
            Assert.Empty(Pressed());
            Set(true, (l, U.gripButton));
            Frame();
            Set(false, (l, U.gripButton));
            // This hold ends at about 0.51 s, so it counts as a tap. 0.05 s later the left
            // shoulder is still pressed, and at 0.07 s, past the 0.06 s pulse, it is released.
            Frame(0.5f);
            Frame(0.05f);
            Assert.Equal(new[] { "leftShoulder" }, Pressed());
            Frame(0.02f);
            Assert.Empty(Pressed());
        }

        [Fact]
        public void MirrorButtonsSwapsTheHandsAndTouchpadSidesStandInForFaceButtons()
        {
            Host.Start();
            Settings.MirrorButtons.Value = true;
            using (var rig = new Rig())
            {
                // With MirrorButtons on, the hands swap: the right touchpad drives the left stick,
                // left primary gives south, right secondary gives north and the left grip gives
                // the right shoulder.
                Set(new Vector2(0f, 0.56f), (rig.R, U.primary2DAxis));
                Set(true, (rig.L, U.primaryButton), (rig.R, U.secondaryButton), (rig.L, U.gripButton));
                Frame();
                Assert.Equal(new Vector2(0f, 0.5f), Pad.leftStick.ReadValue());
                Assert.Equal(new[] { "buttonSouth", "buttonNorth", "rightShoulder" }, Pressed());
            }
            Settings.MirrorButtons.Value = false;
            using (var rig = new Rig("Test Wand", faceButtons: false))
            {
                // A controller with no face buttons logs that its touchpad clicks stand in for
                // them.
                Assert.Contains(Host.Lines(), s => s.Contains("\"Test Wand\"") && s.Contains("No face buttons, so touchpad clicks stand in for them."));
                Set(true, (rig.R, U.primary2DAxisClick));
                // With the right touchpad held down, the touch position picks the button: top is
                // north, right is east, bottom is south and left is west. The (0.9, 0.2) entry
                // shows that a slightly off-axis touch still counts as right.
                foreach (var (x, y, button) in new[] { (0f, 0.9f, "buttonNorth"), (0.9f, 0.2f, "buttonEast"), (0f, -0.9f, "buttonSouth"), (-0.9f, 0f, "buttonWest") })
                {
                    Set(new Vector2(x, y), (rig.R, U.primary2DAxis));
                    Frame();
                    Assert.Equal(new[] { button }, Pressed());
                }
                // With "Test Wand" controllers, TouchControllers is false.
                Assert.False(MotionControls.TouchControllers);
            }
        }

        /// <summary>
        /// A Harmony prefix that throws, so every call to the patched method fails with this
        /// message.
        /// </summary>
        private static bool NoRuntime() => throw new InvalidOperationException("no runtime");
        /// <summary>
        /// A bool prefix that returns false makes Harmony skip the original, and setting __result
        /// to false makes the patched call report failure.
        /// </summary>
        private static bool NotAPng(ref bool __result) => __result = false;

        /// <summary>Runs the action with the method failing through a Harmony prefix.</summary>
        private static void Failing(System.Reflection.MethodInfo method, string prefix, Action action)
        {
            // Unpatching in the finally with this instance's id removes only this prefix, so later
            // tests get the real method.
            var harmony = new Harmony("sbgvr.tests.motion");
            harmony.Patch(method, new HarmonyMethod(typeof(MotionControlTests), prefix));
            try { action(); }
            finally { harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id); }
        }

        [Fact]
        public void OpenXrControllerProfilesFailingIsOnlyLogged()
        {
            Host.Start();
            // Enable on ControllerProfiles throws while the private EnableOpenXrControllers is
            // invoked through reflection. An exception escaping it would surface as a
            // TargetInvocationException and fail the test, so passing shows it is caught and
            // turned into the single error line checked next.
            Failing(AccessTools.Method(typeof(ControllerProfiles), "Enable"), nameof(NoRuntime), () => AccessTools.Method(typeof(Plugin), "EnableOpenXrControllers").Invoke(null, null));
            Assert.StartsWith("[Error:SBGVR] [FAILED] OpenXR controller profiles: no runtime. Controllers won't work with OpenXR;", Host.Lines().Single());
        }

        /// <summary>Gives the game gamepad and keyboard icon sets, the keyboard's current; returns the gamepad's.</summary>
        private static InputIconsSet GameIcons(bool broken = false)
        {
            // Each set has one sprite, named name + "Press", and maps buttonSouth to name +
            // "South" and the left stick press to name + "Press". With broken, the gamepad set
            // gets no sprite asset.
            InputIconsSet Make(string name)
            {
                var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = name;
                asset.material = Canvas.GetDefaultCanvasMaterial();
                asset.spriteCharacterTable.Add(new TMP_SpriteCharacter(0xE000, asset, null) { name = name + "Press" });
                var icons = ScriptableObject.CreateInstance<InputIconCollection>();
                icons.SetIcons(new InputIcon("<Gamepad>/buttonSouth", name + "South", null), new InputIcon("<Gamepad>/leftStickPress", name + "Press", null));
                return new InputIconsSet(icons, broken && name == "Pad" ? null : asset);
            }
            IconSets.SetIconSet(DeviceType.KeyboardMouse, Make("Keys"));
            IconSets.SetIconSet(DeviceType.GenericGamepad, Make("Pad"));
            RefreshCurrentDeviceType();
            return IconSets.GetIconSet(DeviceType.GenericGamepad);
        }

        /// <summary>
        /// Strips the opening of a tag that points at the plugin's sprite asset, leaving the sprite
        /// name and the closing quote and bracket; a tag that starts any other way comes back
        /// whole.
        /// </summary>
        private static string Glyph(InputIconsSet set, string path = "<Gamepad>/buttonSouth") =>
            set.GetSpriteTag(path).Replace("<sprite=\"SBGVR Meta Quest Touch\" name=\"", "");

        [Fact]
        public void TouchControllersInUseShowQuestPromptsCutFromTheAtlas()
        {
            Host.Start();
            using var rig = new Rig();
            InputIconsSet game = GameIcons();
            var raised = new List<InputIconsSet>();
            // Records the current icon set each time the game raises SwitchedInputDeviceType.
            Action record = () => raised.Add(CurrentDeviceIconSet);
            SwitchedInputDeviceType += record;
            try
            {
                // A right primary press puts the controllers in use; the set raised then is the
                // plugin's own, and it stays current.
                Set(true, (rig.R, U.primaryButton));
                Frame();
                InputIconsSet set = raised.Last();
                Assert.Same(set, CurrentDeviceIconSet);
                // The plugin's sprite asset falls back to the game's gamepad asset. A prompt with
                // no glyph of its own, such as the left stick press, keeps the game's "PadPress"
                // name, and TextMeshPro finds that sprite through the fallback.
                Assert.Same(game.SpriteAsset, set.SpriteAsset.fallbackSpriteAssets.Single());
                Assert.Equal(("ButtonA\">", "PadPress\">"), (Glyph(set), Glyph(set, "<Gamepad>/leftStickPress")));
                // The buttonSouth icon is a 128-pixel square cut from the atlas at (512, 384).
                Assert.Equal(new Rect(512, 384, 128, 128), set.Icons.GetIcon("<Gamepad>/buttonSouth").Icon.rect);
                var text = new GameObject("Prompt").AddComponent<TextMeshProUGUI>();
                text.text = set.GetSpriteTag("<Gamepad>/buttonSouth") + set.GetSpriteTag("<Gamepad>/leftStickPress");
                text.ForceMeshUpdate();
                // When the two tags are rendered together, the first sprite comes from the
                // plugin's asset and the second from the game's.
                Assert.Equal(new[] { set.SpriteAsset, game.SpriteAsset }, text.textInfo.characterInfo.Take(2).Select(c => c.spriteAsset));

                // Turning MirrorButtons on raises a new set whose south button shows the "ButtonX"
                // glyph, and a later refresh keeps that set.
                Settings.MirrorButtons.Value = true;
                Frame();
                InputIconsSet mirrored = raised.Last();
                Assert.Equal("ButtonX\">", Glyph(mirrored));
                RefreshCurrentDeviceType();
                Assert.Same(mirrored, CurrentDeviceIconSet);
                // Unplugging the controllers brings back the game's own gamepad set.
                Controllers.Unplug((rig.L, rig.R));
                Frame();
                Assert.Same(game, raised.Last());
            }
            finally { SwitchedInputDeviceType -= record; }
        }

        [Fact]
        public void OtherControllersAndTouchWithoutBothFaceButtonsKeepTheGamesPrompts()
        {
            Host.Start();
            // A controller with another name but with face buttons, and the default-named one
            // without them, both keep the game's gamepad icon set, even though a grip press puts
            // motion controls in use.
            foreach (var (name, faceButtons) in new[] { ("Test Wand", true), ("Oculus Touch Controller", false) })
                using (var rig = new Rig(name, faceButtons))
                {
                    InputIconsSet game = GameIcons();
                    Set(true, (rig.R, U.gripButton));
                    EngineLoop.RunFrames(3);
                    Assert.True(MotionControls.InUse);
                    Assert.Same(game, CurrentDeviceIconSet);
                }
        }

        [Fact]
        public void BrokenGameIconSetLeavesTheGamesPromptsWithOneError()
        {
            Host.Start();
            using var rig = new Rig();
            // When the game's gamepad set has no sprite asset, the plugin builds no prompts: the
            // game's set stays current and exactly one error is logged.
            InputIconsSet game = GameIcons(broken: true);
            Set(true, (rig.R, U.primaryButton));
            EngineLoop.RunFrames(3);
            Assert.Same(game, CurrentDeviceIconSet);
            Assert.Equal("[Error:SBGVR] [FAILED] Meta Quest button prompts: the game's gamepad icons weren't found. The game's own button prompts stay.",
                Host.Lines().Single(s => s.StartsWith("[Error")));
        }

        /// <summary>
        /// Reads the private static _instance of MotionControls and takes the MenuControlsPanel on
        /// it.
        /// </summary>
        private static MenuControlsPanel PluginPanel =>
            ((MotionControls)AccessTools.Field(typeof(MotionControls), "_instance").GetValue(null)).GetComponent<MenuControlsPanel>();

        /// <summary>
        /// The panel's private _panel object, the quad that shows the layout; it is null when the
        /// quad was never built, as in the unreadable-image test.
        /// </summary>
        private static GameObject Quad(MenuControlsPanel panel) => Traverse.Create(panel).Field<GameObject>("_panel").Value;

        [Fact]
        public void ControllerLayoutPanelShowsBesideTheFloatingScreenOnlyInMenusInVr()
        {
            Host.Start();
            var menu = new GameObject("Main Menu").AddComponent<MainMenu>();
            var screen = Uuvr.ModConfiguration.Instance.VrUiPosition;
            Host.StartVr();
            GameObject quad = Quad(PluginPanel);
            Transform head = VrState.ViewCamera().transform, panel = quad.transform;
            // At VR start the main menu shows the layout below the floating screen, and the log
            // line gives its angle, width and distance.
            Assert.Contains(Host.Lines(), s => s.EndsWith("layout shown in the main menu, below the floating screen, 51° from straight ahead, 0.95 m wide at 1.00 m."));
            try
            {
                // For each side and screen distance, the panel sits at that distance from the
                // head, at the listed angle below or beside straight ahead (negative x is left),
                // and centred on the other axis. Its forward points from the head to it, and it is
                // scaled 0.95 × distance wide, 1100/1440 of that tall, with a z scale of 1.
                foreach (var (side, distance, degrees) in new[] { (MenuControlsSide.Below, 1f, 50.79f), (MenuControlsSide.Left, 1f, -71.4f), (MenuControlsSide.Right, 2f, 53.64f) })
                {
                    Settings.MenuControlsSide.Value = side;
                    screen.Value = new Vector3(0f, 0f, distance);
                    Frame();
                    Vector3 at = head.InverseTransformPoint(panel.position);
                    bool below = side == MenuControlsSide.Below;
                    Assert.Equal(distance, at.magnitude, 3);
                    Assert.Equal(degrees, Mathf.Atan2(below ? -at.y : at.x, at.z) * Mathf.Rad2Deg, 0.05f);
                    Assert.Equal(0f, below ? at.x : at.y, 4);
                    Assert.True(Vector3.Angle(panel.forward, panel.position - head.position) < 0.01f);
                    Assert.True(Vector3.Distance(new Vector3(0.95f, 0.95f * 1100f / 1440f, 1f / distance) * distance, panel.localScale) < 1e-4f);
                }
            }
            finally { screen.Value = (Vector3)screen.DefaultValue; }

            // Mirroring swaps in the mirrored layout texture.
            Settings.MirrorButtons.Value = true;
            Frame();
            Assert.Equal("SBGVR controller layout (mirrored)", quad.GetComponent<Renderer>().sharedMaterial.mainTexture.name);
            var shown = new List<bool>();
            // Destroying the main menu hides the panel within two frames. In the pause menu the
            // panel follows the MenuControls setting (on, off, on), and stopping VR hides it.
            UnityEngine.Object.Destroy(menu.gameObject);
            Frame();
            Frame();
            shown.Add(quad.activeSelf);
            new GameObject("Pause").AddComponent<PauseMenu>();
            foreach (var on in new[] { true, false, true })
            {
                Settings.MenuControls.Value = on;
                Frame();
                shown.Add(quad.activeSelf);
            }
            Host.StopVr();
            shown.Add(quad.activeSelf);
            Assert.Equal(new[] { false, true, false, true, false }, shown);
            // After mirroring, the layout is logged as shown once more in the main menu and once
            // for each time MenuControls turns it on in the pause menu.
            Assert.Equal(new[] { "main", "pause", "pause" }, Host.Lines().Where(s => s.Contains("layout (mirrored, MirrorButtons) shown in the ")).Select(s => s.Split(" shown in the ")[1].Split(' ')[0]));
        }

        [Fact]
        public void UnreadableLayoutImageTurnsThePanelOffWithOneError()
        {
            Host.Start();
            // The test's own panel; the plugin's panel is disabled so that only this one reacts to
            // the failing image.
            var own = new GameObject("Panel").AddComponent<MenuControlsPanel>();
            new GameObject("Main Menu").AddComponent<MainMenu>();
            PluginPanel.enabled = false;
            // LoadImage is patched to return false, so the layout image can't be decoded; the
            // finally re-enables the plugin's panel and stops VR.
            var load = AccessTools.Method(typeof(ImageConversion), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            try { Failing(load, nameof(NotAPng), () => { Host.StartVr(); EngineLoop.RunFrames(3); }); }
            finally { PluginPanel.enabled = true; Host.StopVr(); }
            // The panel never builds its quad, and it logs exactly one error naming the image.
            Assert.Null(Quad(own));
            Assert.Equal("[Error:SBGVR] Menu controls: couldn't show the controller layout: SBGVR.controller-layout.png couldn't be read",
                Host.Lines().Single(s => s.StartsWith("[Error")));
        }
    }
}
