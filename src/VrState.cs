using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using Uuvr.VrCamera;

namespace SBGVR
{
    /// <summary>Whether VR is running, and which camera the player is seeing through.</summary>
    internal static class VrState
    {
        internal static bool IsRunning { get; private set; }

        /// <summary>Raised on the state's transition, after its log line: true when VR starts,
        /// false when it stops.</summary>
        internal static event Action<bool> Changed;

        /// <summary>The camera the player is currently seeing through: the highest-depth VR camera
        /// UUVR knows about, otherwise the main camera (flat screen, and between scenes).</summary>
        internal static Camera ViewCamera()
        {
            // This returns UUVR's parent camera, not the VR camera itself.
            var vr = VrCamera.HighestDepthVrCamera;
            if (vr != null && vr.isActiveAndEnabled && vr.ParentCamera != null) return vr.ParentCamera;
            return Camera.main;
        }

        /// <summary>Rechecks whether a VR display subsystem is running and raises Changed on the
        /// transition. Called from VrStateTracker's early Update. Each handler runs on its own, so
        /// one that throws doesn't stop the others.</summary>
        internal static void Refresh()
        {
            // GetSubsystems fills the reused list, so Update allocates nothing while the state holds
            // steady.
            SubsystemManager.GetSubsystems(Displays);
            // Any one running display counts as VR running.
            var headset = false;
            for (var i = 0; i < Displays.Count; i++)
            {
                if (!Displays[i].running) continue;
                headset = true;
                break;
            }
            // Only a transition goes on to log and notify. A steady state returns here each frame.
            // Because the tracker runs at execution order -30000, later scripts in the same frame
            // already see the new IsRunning.
            if (headset == IsRunning) return;

            IsRunning = headset;
            Plugin.Log.LogInfo(headset ? "VR started: VR settings are on." : "VR stopped: the game is back to normal.");

            // The invocation list is copied, so a handler that subscribes or unsubscribes during
            // the loop doesn't change this round.
            var handlers = Changed;
            if (handlers == null) return;
            foreach (Action<bool> handler in handlers.GetInvocationList())
            {
                try { handler(headset); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("VR " + (headset ? "start" : "stop") + ": " +
                                        (handler.Method.DeclaringType?.Name ?? "a feature") +
                                        " failed; the other features carry on. " + e);
                }
            }
        }

        private static readonly List<XRDisplaySubsystem> Displays = new List<XRDisplaySubsystem>();
    }

    /// <summary>Polls VR's state before any user script in the frame.</summary>
    [DefaultExecutionOrder(-30000)]
    internal sealed class VrStateTracker : MonoBehaviour { private void Update() => VrState.Refresh(); }
}
