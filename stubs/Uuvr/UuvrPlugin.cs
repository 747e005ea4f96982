// Stand-in for the UUVR plugin: starts and stops its VR rig and floating screen as the XR display runs and stops.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.XR;
using Uuvr.VrUi;

namespace Uuvr
{
    [BepInPlugin(Guid, "UUVR", "1.0.0")]
    public class UuvrPlugin : BaseUnityPlugin
    {
        public const string Guid = "raicuparta.uuvr-modern";

        private readonly List<XRDisplaySubsystem> _displays = new List<XRDisplaySubsystem>();
        private Camera _rigCamera;
        private VrCamera.VrCamera _vrCamera;
        private VrUiManager _ui;

        /// <summary>Whether a VR display runs, as this plugin last saw it.</summary>
        public bool VrRunning { get; private set; }

        private void Awake()
        {
            ModConfiguration.Instance = new ModConfiguration(Config);
        }

        private void Update()
        {
            SubsystemManager.GetSubsystems(_displays);
            bool running = _displays.Exists(display => display.running);
            if (running != VrRunning)
            {
                VrRunning = running;
                if (running) StartVr();
                else StopVr();
            }

            if (VrRunning) FollowMainCamera();
        }

        private void OnDestroy()
        {
            if (VrRunning) StopVr();
        }

        private void StartVr()
        {
            Logger.LogInfo("VR display running: setting up the VR camera and the floating screen.");
            _ui = VrUiManager.Create();
        }

        private void StopVr()
        {
            Logger.LogInfo("VR display stopped: removing the VR camera and the floating screen.");
            RemoveRig();
            if (_ui != null) Destroy(_ui.gameObject);
            _ui = null;
        }

        /// <summary>The rig goes on whatever camera is main now; a new main camera (a scene change) moves it.</summary>
        private void FollowMainCamera()
        {
            Camera main = Camera.main;
            if (main == null || (main == _rigCamera && _vrCamera != null)) return;
            RemoveRig();
            _rigCamera = main;
            _vrCamera = VrCamera.VrCamera.Create(main, ModConfiguration.Instance.CameraTracking.Value);
            Logger.LogInfo($"VR camera set up on '{main.name}' ({ModConfiguration.Instance.CameraTracking.Value} tracking).");
        }

        private void RemoveRig()
        {
            if (_vrCamera != null) _vrCamera.Remove();
            _vrCamera = null;
            _rigCamera = null;
        }
    }
}
