// Stand-in for UUVR's settings: the entries it binds in its own config file.
using BepInEx.Configuration;
using UnityEngine;

namespace Uuvr
{
    public class ModConfiguration
    {
        /// <summary>How the headset moves the view.</summary>
        public enum CameraTrackingMode
        {
            /// <summary>A VR camera of its own under a tracking frame (VrCameraOffset) below the game's camera.</summary>
            Relative,
            /// <summary>The headset's rotation is applied to the game's camera itself.</summary>
            Direct,
        }

        public enum UiPatchMode
        {
            CanvasRedirect,
            Mirror,
        }

        public static ModConfiguration Instance { get; internal set; }

        public readonly ConfigEntry<CameraTrackingMode> CameraTracking;
        public readonly ConfigEntry<float> VrUiScale;
        public readonly ConfigEntry<Vector3> VrUiPosition;
        public readonly ConfigEntry<int> VrUiRenderQueue;
        public readonly ConfigEntry<int> VrUiLayerOverride;
        public readonly ConfigEntry<UiPatchMode> PreferredUiPatchMode;

        public ModConfiguration(ConfigFile config)
        {
            CameraTracking = config.Bind("Camera", "CameraTracking", CameraTrackingMode.Relative,
                "Relative = a VR camera under the game's camera follows the headset. Direct = the headset turns the game's camera itself.");
            VrUiScale = config.Bind("UI", "VrUiScale", 1f,
                new ConfigDescription("Size of the floating screen: 1 = 1.8 m wide.", new AcceptableValueRange<float>(0.05f, 10f)));
            VrUiPosition = config.Bind("UI", "VrUiPosition", new Vector3(0f, 0f, 1f),
                "Where the floating screen is, in metres from the tracking origin.");
            VrUiRenderQueue = config.Bind("UI", "VrUiRenderQueue", 5000,
                new ConfigDescription("Render queue of the floating screen.", new AcceptableValueRange<int>(1000, 5000)));
            VrUiLayerOverride = config.Bind("UI", "VrUiLayerOverride", -1,
                new ConfigDescription("Layer of the floating screen; -1 = the highest unnamed layer.", new AcceptableValueRange<int>(-1, 31)));
            PreferredUiPatchMode = config.Bind("UI", "PreferredUiPatchMode", UiPatchMode.CanvasRedirect,
                "CanvasRedirect = a camera draws the game's UI into the floating screen. Mirror = the flat screen is copied into it.");
        }
    }

    public static class LayerHelper
    {
        /// <summary>The layer UUVR draws its floating screen and world UI on.</summary>
        public static int GetVrUiLayer()
        {
            int layer = ModConfiguration.Instance != null ? ModConfiguration.Instance.VrUiLayerOverride.Value : -1;
            if (layer >= 0) return layer;
            for (layer = 31; layer > 7; layer--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
            return 31;
        }
    }
}
