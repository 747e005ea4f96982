/*
 * Starts the mod when BepInEx loads it: binds the settings, creates one hidden host object that
 * outlives scene loads, then turns on each feature through Patch for Harmony patch classes and Add
 * for components. Each step is wrapped so that one failure is logged and switches off only that
 * feature. Where one feature needs another, the dependent step runs only after the first
 * succeeded, and otherwise a skipped line is logged. Patch cleans up after a partial failure by
 * removing, through UnpatchClass, every patch this mod's Harmony instance applied from the failed
 * class.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SBGVR
{
    /// <summary>The mod's entry point: binds the settings, then applies each feature on its own, so
    /// one that fails to patch leaves the others working.</summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(UuvrGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance ID, which UnpatchClass compares with each patch's
        /// owner, so patches from other mods' Harmony instances are never removed.
        /// </summary>
        public const string Guid = "com.sbgvr";
        public const string Name = "SBGVR";
        public const string Version = "1.5.0";
        /// <summary>
        /// With HardDependency, BepInEx doesn't load this plugin unless the plugin with this GUID
        /// is present.
        /// </summary>
        internal const string UuvrGuid = "raicuparta.uuvr-modern";

        /// <summary>
        /// Both statics are set at the start of Awake; VrState.Refresh logs through Log, so it must
        /// be assigned before VrStateTracker is added.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        private void Awake()
        {
            Log = Logger;
            // Must come first: the branches below read Settings.MotionControls, MotionCamera and
            // DiagnosticsEnabled. They are read only here, once, so changing them takes effect on
            // the next start.
            Settings.Bind(Config);
            Harmony = new Harmony(Guid);

            // Every feature component lives on this one object; DontDestroyOnLoad keeps it and
            // them alive across scene changes.
            var host = new GameObject(Name) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            // Added directly rather than through Add, so an exception here stops the rest of
            // Awake.
            host.AddComponent<VrStateTracker>();

            Patch("Screen shake", typeof(SBGVR.Comfort.ScreenShakePatches));
            Patch("Impact and flash frames, CRT effect, menu blur", typeof(SBGVR.Comfort.ScreenEffectPatches));
            Patch("Camera transitions", typeof(SBGVR.Comfort.CameraTransitionPatches));
            // A three-step chain: the slider patches need the distance patches, and the slider
            // component needs the slider patches. Each failure logs a skip for the step that
            // depended on it.
            if (!Patch("Camera distance in VR", typeof(SBGVR.View.CameraDistancePatches)))
                Skipped("Camera distance in VR: settings slider", "Camera distance in VR");
            else if (Patch("Camera distance in VR: settings slider", typeof(SBGVR.View.CameraDistanceSliderPatches)))
                Add(host, "Camera distance in VR: settings slider: Camera Distance", typeof(SBGVR.View.CameraDistanceSlider));
            Patch("Smoke bomb frame kept off the floating screen", typeof(SBGVR.Rendering.StealthFramePatches));
            // The zoom flag records whether the patches went in; the component below is added
            // either way.
            SBGVR.View.RailgunScopeZoom.ZoomAvailable = Patch("Railgun scope zoom", typeof(SBGVR.View.RailgunScopeZoomPatches));
            Add(host, "Railgun scope view lock, HUD and floating screen", typeof(SBGVR.View.RailgunScopeZoom));
            SBGVR.View.RailgunThirdPersonPatches.Applied = Patch("Railgun aims in third person", typeof(SBGVR.View.RailgunThirdPersonPatches));
            // Verify runs only once the eye patches are actually in place.
            if (Patch("Ambient occlusion for each eye", typeof(SBGVR.Rendering.AmbientOcclusionEyePatches)))
                SBGVR.Rendering.AmbientOcclusionEyePatches.Verify();
            Patch("Ambient occlusion", typeof(SBGVR.Rendering.AmbientOcclusionPatches));
            // The fade component is added only when its patches applied.
            if (Patch("Full-view fades", typeof(SBGVR.Fades.FullViewFadePatches)))
                host.AddComponent<SBGVR.Fades.FullViewFade>();

            // These three calls aren't wrapped, so an exception in any of them ends Awake and no
            // feature after this point is set up.
            SBGVR.Hud.WorldMarker.Initialize();
            SBGVR.Hud.MarkerOcclusion.Initialize();
            SBGVR.Hud.AfterGameLayout.Register();
            if (Patch("World-space markers", typeof(SBGVR.Hud.MarkerPatches)))
                Patch("World-space markers: icons up to MarkerViewAngle", typeof(SBGVR.Hud.MarkerViewAnglePatches));
            else
                Skipped("World-space markers: icons up to MarkerViewAngle", "World-space markers");
            Add(host, "World-space reticles", typeof(SBGVR.Hud.WorldReticles));
            Add(host, "Aim line", typeof(SBGVR.Hud.AimLine));
            Patch("World-space lock-on reticles, airhorn targets, timers and popups", typeof(SBGVR.Hud.MoreMarkerPatches));
            if (Patch("Menu lists clipped in VR", typeof(SBGVR.Hud.VrUiMaskPatches)))
                Add(host, "Menu lists clipped in VR: rectangle clips", typeof(SBGVR.Hud.VrUiMasks));
            else
                Skipped("Menu lists clipped in VR: rectangle clips", "Menu lists clipped in VR");
            Add(host, "Main menu background", typeof(SBGVR.Comfort.MenuBackground));
            Add(host, "Controller layout in the main menu", typeof(SBGVR.Hud.MenuControlsPanel));
            Add(host, "Recenter key", typeof(SBGVR.Comfort.Recenter));

            // With MotionControls off, neither the OpenXR profiles, the controller components nor
            // the motion camera below are set up.
            if (Settings.MotionControls.Value)
            {
                // Runs before the motion controls component is added; if it fails it only logs,
                // and the components are still added.
                EnableOpenXrControllers();
                Add(host, "Motion controls", typeof(SBGVR.Controls.MotionControls));
                Patch("Meta Quest button prompts: on device switch", typeof(SBGVR.Hud.MetaButtonPromptPatches));
                Add(host, "Meta Quest button prompts", typeof(SBGVR.Hud.MetaButtonPrompts));
                if (Settings.MotionCamera.Value)
                {
                    Add(host, "Motion camera", typeof(SBGVR.Controls.MotionCamera));
                    Add(host, "Motion camera for weapons", typeof(SBGVR.Controls.WeaponMotionCamera));
                }
            }

            // The rocket launcher lock-on patches need the aim patches, and the scope's need the
            // lock-on's; a failure at either level logs a skip for every step below it.
            if (!Patch("Aiming with the controller or head", typeof(SBGVR.Controls.ControllerAimPatches)))
            {
                Skipped("Aiming with the controller or head: rocket launcher lock-on", "Aiming with the controller or head");
                Skipped("Aiming with the controller or head: rocket launcher lock-on (scope)", "Aiming with the controller or head");
            }
            else if (Patch("Aiming with the controller or head: rocket launcher lock-on", typeof(SBGVR.Controls.ControllerAimLockOnPatches)))
            {
                // The scope patches live in a nested class, so UnpatchClass removes them
                // separately from their enclosing class's patches.
                Patch("Aiming with the controller or head: rocket launcher lock-on (scope)", typeof(SBGVR.Controls.ControllerAimLockOnPatches.RocketLauncherScope));
            }
            else
            {
                Skipped("Aiming with the controller or head: rocket launcher lock-on (scope)", "Aiming with the controller or head: rocket launcher lock-on");
            }

            // The walking patches and the toggle component both depend on the first-person
            // patches.
            if (Patch("First person", typeof(SBGVR.View.FirstPersonPatches)))
            {
                Patch("First person: walking and aiming where you look", typeof(SBGVR.View.FirstPersonMovementPatches));
                Add(host, "First person toggle", typeof(SBGVR.View.FirstPersonView));
            }
            else
            {
                Skipped("First person: walking and aiming where you look", "First person");
                Skipped("First person toggle", "First person");
            }

            if (Settings.DiagnosticsEnabled.Value)
                Add(host, "Diagnostics", typeof(SBGVR.Diagnostics.VrDiagnostics));

            // Logged last, so seeing this line means Awake ran to its end.
            Log.LogInfo(Settings.DiagnosticsEnabled.Value
                ? Name + " " + Version + " loaded. Diagnostics are on: VR, camera and renderer details go to this log."
                : Name + " " + Version + " loaded.");
        }

        /// <summary>Kept out of line, so a missing OpenXR assembly fails inside the try rather than
        /// when Awake is compiled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnableOpenXrControllers()
        {
            // A missing OpenXR assembly surfaces here as an exception when this method is
            // compiled, which the catch turns into a log line.
            try
            {
                var profiles = UnityEngine.XR.OpenXR.Features.Interactions.ControllerProfiles.Enable();
                Log.LogInfo("[ok] OpenXR controller profiles: " + string.Join(", ", profiles));
            }
            catch (Exception e)
            {
                // GetBaseException unwraps any wrapping exceptions, so the log shows the innermost
                // cause.
                Log.LogError("[FAILED] OpenXR controller profiles: " + e.GetBaseException().Message +
                             ". Controllers won't work with OpenXR; OpenVR and the rest of SBGVR work as before.");
            }
        }

        /// <summary>Applies one feature's patches; on failure removes whatever of them went in.</summary>
        private static bool Patch(string feature, Type patchClass)
        {
            try
            {
                // The processor applies every attributed patch in the class in turn; if one
                // throws, the ones already applied stay in place, which is why the catch removes
                // them.
                Harmony.CreateClassProcessor(patchClass).Patch();
                Log.LogInfo("[ok] " + feature);
                return true;
            }
            catch (Exception e)
            {
                Log.LogError("[FAILED] " + feature + ": " + e.GetBaseException().Message +
                             ". This feature is off; the rest of SBGVR works as before.");
                // A failed cleanup is only logged; the feature still reports false.
                try { UnpatchClass(patchClass); }
                catch (Exception unpatchError)
                {
                    Log.LogWarning("Couldn't fully remove the patches for " + feature + ": " + unpatchError.Message);
                }
                return false;
            }
        }

        private static void Skipped(string feature, string needs)
        {
            // For example, "[skipped] First person toggle: needs First person, which failed."
            Log.LogWarning("[skipped] " + feature + ": needs " + needs + ", which failed.");
        }

        private static void UnpatchClass(Type patchClass)
        {
            void Remove(MethodBase original, HarmonyLib.Patch patch)
            {
                // Only patch methods declared directly in patchClass qualify, so a nested class's
                // patches (such as RocketLauncherScope's) survive unpatching of its enclosing
                // class.
                if (patch.owner == Guid && patch.PatchMethod.DeclaringType == patchClass)
                    Harmony.Unpatch(original, patch.PatchMethod);
            }

            // Checks prefixes, postfixes and transpilers on every patched method this Harmony
            // instance reports.
            foreach (var original in Harmony.GetPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(original);
                foreach (var patch in info.Prefixes) Remove(original, patch);
                foreach (var patch in info.Postfixes) Remove(original, patch);
                foreach (var patch in info.Transpilers) Remove(original, patch);
            }
        }

        private static void Add(GameObject host, string feature, Type component)
        {
            try
            {
                // Any exception is only logged, with the innermost message; the feature stays off
                // and Awake carries on.
                host.AddComponent(component);
                Log.LogInfo("[ok] " + feature);
            }
            catch (Exception e)
            {
                Log.LogError("[FAILED] " + feature + ": " + e.GetBaseException().Message);
            }
        }
    }
}
