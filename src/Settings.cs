/*
 * Declares every SBGVR option as a BepInEx config entry and binds them all in one call, which
 * gives each entry its section, key, default, description and, for numbers, an allowed range. Each
 * entry's value comes from the config file, or from its default the first time the key is bound.
 * Ranged values are clamped by BepInEx, so code reading them never sees a value outside the
 * bounds. Plugin.Awake calls Bind before anything else reads these fields; until then every field
 * is null.
 */
using BepInEx.Configuration;
using SBGVR.Controls;
using UnityEngine.InputSystem;

namespace SBGVR
{
    /// <summary>The mod's settings. Everything SBGVR does to the game is bound here, so each piece
    /// can be switched off or retuned without editing code.</summary>
    internal static class Settings
    {
        /// <summary>
        /// Reading Value on any of these fields before Bind has run throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> ScreenShake;
        internal static ConfigEntry<bool> ImpactFrames;
        internal static ConfigEntry<bool> FlashFrames;
        /// <summary>
        /// Enum entries are stored in the file by member name.
        /// </summary>
        internal static ConfigEntry<CameraTransitionMode> CameraTransitions;
        internal static ConfigEntry<MenuBackgroundMode> MenuBackground;
        internal static ConfigEntry<bool> FullViewFades;
        /// <summary>
        /// Uses the Input System's Key enum, so the file holds a member name such as F4.
        /// </summary>
        internal static ConfigEntry<Key> RecenterKey;

        /// <summary>
        /// Read by CameraDistancePatches.Distance, which multiplies the Orbit module's distance by
        /// it each time that distance is computed while VR runs: a distance of 8 at 0.5 becomes 4,
        /// and at 1.75 becomes 14.
        /// </summary>
        internal static ConfigEntry<float> CameraDistance;

        internal static ConfigEntry<bool> WorldSpaceMarkers;
        internal static ConfigEntry<bool> MarkersOnTop;
        internal static ConfigEntry<float> MarkerScale;
        internal static ConfigEntry<float> MarkerViewAngle;
        internal static ConfigEntry<bool> PlayersCoverMarkers;
        internal static ConfigEntry<bool> WorldSpaceReticles;
        internal static ConfigEntry<bool> AimLine;
        internal static ConfigEntry<bool> MenuControls;
        internal static ConfigEntry<SBGVR.Hud.MenuControlsSide> MenuControlsSide;

        internal static ConfigEntry<bool> AmbientOcclusion;

        /// <summary>
        /// Plugin.Awake reads this once at startup to decide whether to enable the OpenXR
        /// controller profiles and add the controller components.
        /// </summary>
        internal static ConfigEntry<bool> MotionControls;
        internal static ConfigEntry<bool> ControllerAiming;
        internal static ConfigEntry<ControllerHand> DominantHand;
        internal static ConfigEntry<float> ControllerAimPitch;
        internal static ConfigEntry<float> ControllerAimSensitivity;
        internal static ConfigEntry<bool> MirrorButtons;
        /// <summary>
        /// Read by Plugin.Awake only inside the MotionControls branch, so with MotionControls off
        /// the motion camera components aren't added whatever this holds.
        /// </summary>
        internal static ConfigEntry<bool> MotionCamera;
        internal static ConfigEntry<float> MotionCameraStrength;
        internal static ConfigEntry<float> MotionCameraMovement;
        internal static ConfigEntry<float> MotionCameraMaxYaw;
        internal static ConfigEntry<float> MotionCameraMaxPitch;

        internal static ConfigEntry<bool> FirstPerson;
        internal static ConfigEntry<Key> FirstPersonKey;
        internal static ConfigEntry<bool> FirstPersonControllerToggle;
        internal static ConfigEntry<SBGVR.View.TurnMode> FirstPersonTurn;
        internal static ConfigEntry<float> SnapTurnAngle;
        internal static ConfigEntry<float> FirstPersonEyeOffset;

        /// <summary>
        /// Read once in Awake, both to add the diagnostics component and to choose the final loaded
        /// log line.
        /// </summary>
        internal static ConfigEntry<bool> DiagnosticsEnabled;
        internal static ConfigEntry<float> PerformanceLogInterval;

        internal static void Bind(ConfigFile config)
        {
            // Section and key together form the name in the file; renaming either makes the entry
            // start again from its default. The range clamps values from the file, so 1.5 becomes
            // 1 and -0.2 becomes 0.
            ScreenShake = config.Bind("VR Comfort", "ScreenShake", 0.25f,
                new ConfigDescription(
                    "Camera shake in VR, as a share of the shake the game would use with your " +
                    "Screen shake setting. 0 = no shake, 1 = the game's shake.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Off by default, unlike FlashFrames, which defaults to on.
            ImpactFrames = config.Bind("VR Comfort", "ImpactFrames", false,
                new ConfigDescription(
                    "Show the game's impact frames (the brief distorted, recoloured frame when an " +
                    "explosion goes off near you) in VR. They fill your whole view and are centred " +
                    "for a flat screen."));
            FlashFrames = config.Bind("VR Comfort", "FlashFrames", true,
                new ConfigDescription(
                    "Show the game's flash frames in VR: the full-view flash with a doubled picture " +
                    "that blinds you when another player's flash camera catches you. Off = you " +
                    "aren't blinded in VR."));
            // Defaults to Game.
            CameraTransitions = config.Bind("VR Comfort", "CameraTransitions", CameraTransitionMode.Game,
                new ConfigDescription(
                    "How the camera moves when the game switches views, for example to the hole " +
                    "overview and back. Game = the game's own sweep, Fast = the same sweep in " +
                    "about a third of the time, Instant = a cut."));
            // Defaults to Still, the opposite of the game's moving pans.
            MenuBackground = config.Bind("VR Comfort", "MenuBackground", MenuBackgroundMode.Still,
                new ConfigDescription(
                    "The main menu's background scenes. Moving = the game's slow camera pans, " +
                    "Still = each scene holds still. The game still fades between scenes either way."));
            FullViewFades = config.Bind("VR Comfort", "FullViewFades", true,
                new ConfigDescription(
                    "Fade your whole view when the game fades the screen (scene changes, the main " +
                    "menu's background), instead of only the floating screen."));
            // Defaults to F4, one key below FirstPersonKey's default of F5.
            RecenterKey = config.Bind("VR Comfort", "RecenterKey", Key.F4,
                new ConfigDescription(
                    "Key that turns the view so the direction you're facing becomes straight " +
                    "ahead. None = no key."));
            // Bound in VR Comfort, though CameraDistancePatches reads it. The 0.5 to 1.75 range
            // lines up with the slider's 50% to 175%, so the slider and the file can't disagree on
            // the bounds.
            CameraDistance = config.Bind("VR Comfort", "CameraDistance", 1f,
                new ConfigDescription(
                    "How far the third-person camera is from your character in VR, as a share of " +
                    "the game's default distance: 1 = the default, 0.5 = half as far, 1.75 = 1.75 " +
                    "times as far. While VR runs, the game's Field of View slider in Settings shows " +
                    "and sets this as Camera Distance (50% to 175%); the flat-screen field of view " +
                    "isn't changed.",
                    new AcceptableValueRange<float>(0.5f, 1.75f)));

            // All entries from here to PlayersCoverMarkers go into the VR HUD section.
            WorldSpaceMarkers = config.Bind("VR HUD", "WorldSpaceMarkers", true,
                new ConfigDescription(
                    "Draw markers (ball, hole and other icons, name tags, the target reticle) in the " +
                    "world at their target, so each eye sees them at the right depth. Off = UUVR's " +
                    "floating screen, where markers on nearby targets look doubled."));
            MarkersOnTop = config.Bind("VR HUD", "MarkersOnTop", true,
                new ConfigDescription(
                    "Draw world-space markers over scenery, like the game does. Menus on the floating " +
                    "screen still cover them. Off = scenery in front of a target hides its marker. " +
                    "Weapon reticles are always drawn on top."));
            // Clamped to 0.25 through 4, so the default of 1 can shrink markers to a quarter or
            // grow them fourfold.
            MarkerScale = config.Bind("VR HUD", "MarkerScale", 1f,
                new ConfigDescription(
                    "Size of world-space markers. 1 = the size they have on UUVR's floating screen.",
                    new AcceptableValueRange<float>(0.25f, 4f)));
            // Clamped to 30 through 120 degrees. Plugin applies the patches that use this angle
            // only if the world-space marker patches went in first.
            MarkerViewAngle = config.Bind("VR HUD", "MarkerViewAngle", 70f,
                new ConfigDescription(
                    "Icons for targets within this many degrees of straight ahead are drawn in the " +
                    "world; targets further round get the game's arrow at the edge of the floating " +
                    "screen.",
                    new AcceptableValueRange<float>(30f, 120f)));
            // Defaults to on, while AimLine, which depends on it, defaults to off.
            WorldSpaceReticles = config.Bind("VR HUD", "WorldSpaceReticles", true,
                new ConfigDescription(
                    "Draw weapon reticles in the world at the point you're aiming at, so both eyes " +
                    "see them on the target, always on top of scenery and characters. Off = on " +
                    "UUVR's floating screen, where they look doubled against a distant target."));
            AimLine = config.Bind("VR HUD", "AimLine", false,
                new ConfigDescription(
                    "With WorldSpaceReticles, draw a thin white line from your character's hand to " +
                    "the weapon reticle while you aim, so you can see where the shot goes from " +
                    "where it leaves. Not for the railgun, thunderstorm or flash camera."));
            // Defaults to on; MenuControlsSide below picks where the panel sits.
            MenuControls = config.Bind("VR HUD", "MenuControls", true,
                new ConfigDescription(
                    "With MotionControls, show the VR controller layout on a panel next to the " +
                    "floating screen while you're in the main menu (from the moment the game starts) " +
                    "and while the pause menu is open. It never covers the menu: look down (or to the " +
                    "side, see MenuControlsSide) to read it."));
            // Typed by an enum from SBGVR.Hud, defaulting to Below.
            MenuControlsSide = config.Bind("VR HUD", "MenuControlsSide", SBGVR.Hud.MenuControlsSide.Below,
                new ConfigDescription(
                    "Where the menus' controller layout is: Below the floating screen, tilted towards " +
                    "you, or to its Left or Right."));
            // Bound after MenuControlsSide, though its field is declared with the marker options;
            // only the section and key place it in the file.
            PlayersCoverMarkers = config.Bind("VR HUD", "PlayersCoverMarkers", false,
                new ConfigDescription(
                    "With MarkersOnTop, a player character (yours or anyone else's) in front of a " +
                    "marker covers it, while scenery still doesn't. A name tag or teammate icon isn't " +
                    "covered by the player it belongs to, and weapon reticles aren't covered at all."));

            // Plugin applies the ambient occlusion patches whatever this holds, so switching it
            // takes no restart on that account.
            AmbientOcclusion = config.Bind("VR Graphics", "AmbientOcclusion", true,
                new ConfigDescription(
                    "The game's ambient occlusion (soft shading where surfaces meet) in VR. It costs " +
                    "more than on a flat screen: each eye is drawn separately, at the headset's " +
                    "resolution. Off = none in VR; the game's own setting still applies on a flat screen."));

            // Read only once, in Plugin.Awake, which is why the description asks for a restart
            // after a change.
            MotionControls = config.Bind("VR Controls", "MotionControls", true,
                new ConfigDescription(
                    "Play with your VR controllers: while VR runs, their thumbsticks, trigger buttons " +
                    "and buttons work like a gamepad, including your gamepad rebinds. Left thumbstick " +
                    "moves, right thumbstick turns the camera, left trigger button aims, right trigger " +
                    "button swings, A jumps, B dives, X interacts, Y changes the swing angle, the " +
                    "right grip button and a tap of the left grip button cycle items, and the Menu " +
                    "button pauses (through SteamVR it opens SteamVR's menu instead). Hold the left " +
                    "grip button for more: right thumbstick = D-pad (emotes, push to talk, votes), A = " +
                    "pause, B = scoreboard. A real gamepad, keyboard and mouse still work. Restart " +
                    "the game after changing this."));
            // Plugin applies the aim patches whether or not MotionControls is on.
            ControllerAiming = config.Bind("VR Controls", "ControllerAiming", true,
                new ConfigDescription(
                    "With MotionControls, weapons aim where your DominantHand controller points while " +
                    "you aim or use them (dueling pistol, elephant gun, rocket launcher and its " +
                    "lock-on, railgun, freeze bomb, thunderstorm), and your character turns to face " +
                    "that way when you use them. Golf swings still follow the camera. Only while " +
                    "you're playing with the controllers: after you use a gamepad, keyboard or mouse, " +
                    "weapons aim along the camera (or your head, in first person) until you use a " +
                    "controller again. Off = weapons always aim along the camera (or your head, in " +
                    "first person)."));
            // ControllerHand comes from SBGVR.Controls; defaults to Right.
            DominantHand = config.Bind("VR Controls", "DominantHand", ControllerHand.Right,
                new ConfigDescription(
                    "The controller weapons aim with: Right or Left. Buttons stay where they are; " +
                    "see MirrorButtons."));
            // Clamped to -45 through 45 degrees, where positive tilts down, so 10 aims ten degrees
            // below where the controller points.
            ControllerAimPitch = config.Bind("VR Controls", "ControllerAimPitch", 0f,
                new ConfigDescription(
                    "Degrees to tilt the aim from where the controller points: positive tilts it down, " +
                    "negative up. For controllers that aim too high or low in your hand.",
                    new AcceptableValueRange<float>(-45f, 45f)));
            // Clamped to 0.25 through 3: at 0.5, turning the controller 20 degrees moves the aim
            // 10; at 2, it moves 40.
            ControllerAimSensitivity = config.Bind("VR Controls", "ControllerAimSensitivity", 1f,
                new ConfigDescription(
                    "With MotionCamera and ControllerAiming: how far the aim moves for each degree " +
                    "you turn or tilt the controller while you aim an item. 1 = the same angle, so " +
                    "the crosshair stays where the controller points. Below 1 the aim moves less, for " +
                    "steadier aiming; above 1 it moves more, for less wrist movement. Aiming still " +
                    "starts where the controller points. Doesn't apply with MotionCamera off or in a " +
                    "golf cart, where weapons aim straight along the controller.",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            // Off by default; it pairs with DominantHand = Left but is set independently.
            MirrorButtons = config.Bind("VR Controls", "MirrorButtons", false,
                new ConfigDescription(
                    "With MotionControls, mirror the button layout left to right, for example for " +
                    "left-handed play with DominantHand = Left: the right controller moves and aims " +
                    "items, the left one turns the camera and swings or fires, X and Y act as A and B, " +
                    "and the right grip button opens the D-pad layer. The Menu button stays on the " +
                    "left controller."));

            // The entries from MotionCameraStrength to MotionCameraMaxPitch tune only the swing
            // behaviour described here.
            MotionCamera = config.Bind("VR Controls", "MotionCamera", true,
                new ConfigDescription(
                    "With MotionControls, small movements of your DominantHand controller turn the " +
                    "camera, only while you're playing with the controllers (not a gamepad, keyboard " +
                    "or mouse). Swings: while you aim and charge a golf club, rocket club or Jumbo " +
                    "Burger giant swing, turn the controller or move it sideways to turn the camera " +
                    "left or right, like the right thumbstick (and, with MotionCameraMaxPitch above " +
                    "0, tilt it to look up or down). Your character faces the camera while aiming, so " +
                    "this fine-tunes where the swing goes. It starts from how you hold the controller " +
                    "when you start aiming and stops when you swing; the thumbstick still works. In " +
                    "first person it turns left and right only. The MotionCamera settings below tune " +
                    "swings only. Items (with ControllerAiming): while you aim an item, in third or " +
                    "first person, turning or tilting the controller turns the camera by the same " +
                    "angle (1:1, or as set by ControllerAimSensitivity), and weapons aim along the " +
                    "camera. The aim starts where the controller points and goes back there after each " +
                    "shot; when you stop aiming, the camera's tilt eases back to where it was."));
            // Clamped to 0.05 through 1: at the 0.05 minimum, an 8 degree turn gives about 0.4
            // degrees, and at 1 the full 8.
            MotionCameraStrength = config.Bind("VR Controls", "MotionCameraStrength", 0.25f,
                new ConfigDescription(
                    "How much of the controller's turn and tilt goes into the camera: 0.25 = turning " +
                    "it 8 degrees turns the camera about 2 degrees.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // Clamped to 0 through 10; at the default 2, moving the controller 30 cm sideways
            // turns the camera 6 degrees.
            MotionCameraMovement = config.Bind("VR Controls", "MotionCameraMovement", 2f,
                new ConfigDescription(
                    "Degrees the camera turns for every 10 cm you move the controller sideways. " +
                    "0 = only turning and tilting count.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Clamped to 1 through 45 degrees, so some sideways turn is always allowed.
            MotionCameraMaxYaw = config.Bind("VR Controls", "MotionCameraMaxYaw", 30f,
                new ConfigDescription(
                    "The furthest the controller turns the camera left or right while aiming, in degrees.",
                    new AcceptableValueRange<float>(1f, 45f)));
            // Clamped to 0 through 30; the default 0 sits at the lower bound and turns tilt off.
            MotionCameraMaxPitch = config.Bind("VR Controls", "MotionCameraMaxPitch", 0f,
                new ConfigDescription(
                    "The furthest the controller tilts the camera up or down while aiming, in degrees. " +
                    "0 = left and right only.",
                    new AcceptableValueRange<float>(0f, 30f)));

            // Entries from here to FirstPersonEyeOffset go into the VR First Person section.
            // Plugin adds the toggle component only if the first-person patches applied.
            FirstPerson = config.Bind("VR First Person", "FirstPerson", false,
                new ConfigDescription(
                    "See through your character's eyes in VR instead of from the third-person camera " +
                    "behind them. FirstPersonKey and the controller toggle switch this, and it's " +
                    "remembered. You look around and up and down with your head, and walking goes " +
                    "where you look. The game switches back to the third-person camera on its own " +
                    "while you're knocked out, respawning or spectating, and returns to first person " +
                    "afterwards. VR only: a flat screen always uses the third-person camera."));
            // Defaults to F5, beside RecenterKey's F4.
            FirstPersonKey = config.Bind("VR First Person", "FirstPersonKey", Key.F5,
                new ConfigDescription(
                    "Key that switches between first person and third person in VR. None = no key."));
            FirstPersonControllerToggle = config.Bind("VR First Person", "FirstPersonControllerToggle", true,
                new ConfigDescription(
                    "With MotionControls, hold the left grip button and press the right thumbstick " +
                    "to switch between first person and third person (the right grip button and left " +
                    "thumbstick with MirrorButtons). Pressing the thumbstick without the grip button " +
                    "still drops your item."));
            // TurnMode comes from SBGVR.View; defaults to Smooth.
            FirstPersonTurn = config.Bind("VR First Person", "FirstPersonTurn", SBGVR.View.TurnMode.Smooth,
                new ConfigDescription(
                    "How the right thumbstick turns you in first person. Snap = turns in steps of " +
                    "SnapTurnAngle, Smooth = turns continuously, like the third-person camera. A " +
                    "mouse always turns smoothly."));
            // Clamped to 15 through 90 degrees; at the default 30, a full turn takes 12 snaps, and
            // at 90 it takes 4.
            SnapTurnAngle = config.Bind("VR First Person", "SnapTurnAngle", 30f,
                new ConfigDescription(
                    "Degrees each snap turn turns you, with FirstPersonTurn = Snap.",
                    new AcceptableValueRange<float>(15f, 90f)));
            // Clamped to half a metre either way, so 0.1 raises the eyes 10 cm.
            FirstPersonEyeOffset = config.Bind("VR First Person", "FirstPersonEyeOffset", 0f,
                new ConfigDescription(
                    "Raises (positive) or lowers (negative) your eyes in first person, in metres.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));

            // The key is Enabled under the Diagnostics section, not the field's name, and it
            // defaults to on.
            DiagnosticsEnabled = config.Bind("Diagnostics", "Enabled", true,
                new ConfigDescription(
                    "Write VR, camera and renderer details to the BepInEx log (LogOutput.log), so " +
                    "problems in the headset can be tracked down from the log. Only changes are " +
                    "logged, not every frame."));
            // Clamped to 0 through 600 seconds; the default 30 gives two frame rate lines a
            // minute.
            PerformanceLogInterval = config.Bind("Diagnostics", "PerformanceLogInterval", 30f,
                new ConfigDescription(
                    "Seconds between frame rate lines in the log while VR is running. 0 = never.",
                    new AcceptableValueRange<float>(0f, 600f)));
        }
    }
}
