// Stand-in for Unity's subsystems and XR display (ISubsystem, SubsystemManager, UnityEngine.XR.XRDisplaySubsystem
// and its descriptor, XRSettings): a display the host creates from a descriptor, starts and stops; while it runs
// it reports its refresh rate and hands out one view per eye, built from the camera and the display's eye settings.
using System;
using System.Collections.Generic;
using UnityEngine.XR;

namespace UnityEngine
{
    public interface ISubsystem
    {
        bool running { get; }
        void Start();
        void Stop();
    }

    public static class SubsystemManager
    {
        private static readonly List<ISubsystem> s_Subsystems = new List<ISubsystem>();

        /// <summary>Fills the list with every created subsystem of the type.</summary>
        public static void GetSubsystems<T>(List<T> subsystems) where T : ISubsystem
        {
            if (subsystems == null) throw new ArgumentNullException(nameof(subsystems));
            subsystems.Clear();
            foreach (var subsystem in s_Subsystems)
                if (subsystem is T typed) subsystems.Add(typed);
        }

        internal static void Add(ISubsystem subsystem) => s_Subsystems.Add(subsystem);
    }
}

namespace UnityEngine.XR
{
    public sealed class XRDisplaySubsystemDescriptor
    {
        /// <summary>Host: describes a display provider, e.g. "OpenXR Display".</summary>
        public XRDisplaySubsystemDescriptor(string id) { this.id = id; }

        public string id { get; }

        /// <summary>Creates the display (stopped) and registers it with SubsystemManager.</summary>
        public XRDisplaySubsystem Create()
        {
            var display = new XRDisplaySubsystem(this);
            SubsystemManager.Add(display);
            return display;
        }
    }

    public class XRDisplaySubsystem : ISubsystem
    {
        internal XRDisplaySubsystem(XRDisplaySubsystemDescriptor descriptor) { subsystemDescriptor = descriptor; }

        public XRDisplaySubsystemDescriptor subsystemDescriptor { get; }
        public bool running { get; private set; }

        // Host: the headset's display. Each eye gets a texture of this size and a symmetric view of this
        // vertical field of view, the eyes ipd metres apart.
        public int eyeTextureWidth { get; set; } = 1440;
        public int eyeTextureHeight { get; set; } = 1584;
        public float refreshRate { get; set; } = 90f;
        public float fieldOfView { get; set; } = 96f;
        public float ipd { get; set; } = 0.064f;
        /// <summary>Host: how far each eye's view centre moves to the nose, in half-widths, so its outer half is wider.</summary>
        public float eyeOffCentre { get; set; }

        /// <summary>Multi-pass (one render pass per eye) when true; otherwise one pass renders both eyes.</summary>
        public bool singlePassRenderingDisabled { get; set; }

        public void Start() => running = true;
        public void Stop() => running = false;

        public bool TryGetDisplayRefreshRate(out float refreshRate)
        {
            refreshRate = running ? this.refreshRate : 0f;
            return running;
        }

        public int GetRenderPassCount() => !running ? 0 : singlePassRenderingDisabled ? 2 : 1;

        public void GetRenderPass(int renderPassIndex, out XRRenderPass renderPass)
        {
            if (renderPassIndex < 0 || renderPassIndex >= GetRenderPassCount())
                throw new ArgumentOutOfRangeException(nameof(renderPassIndex));
            renderPass = new XRRenderPass(this, renderPassIndex);
        }

        public struct XRRenderPass
        {
            private readonly XRDisplaySubsystem m_Display;

            internal XRRenderPass(XRDisplaySubsystem display, int index)
            {
                m_Display = display;
                renderPassIndex = index;
                renderTargetDesc = new RenderTextureDescriptor(display.eyeTextureWidth, display.eyeTextureHeight);
            }

            public int renderPassIndex;
            public RenderTextureDescriptor renderTargetDesc;

            public int GetRenderParameterCount() => m_Display.singlePassRenderingDisabled ? 1 : 2;

            /// <summary>The eye's view and projection for this camera: the camera's view moved half the ipd
            /// to the eye's side, and a perspective projection with the camera's clip planes.</summary>
            public void GetRenderParameter(Camera camera, int renderParameterIndex, out XRRenderParameter renderParameter)
            {
                if (renderParameterIndex < 0 || renderParameterIndex >= GetRenderParameterCount())
                    throw new ArgumentOutOfRangeException(nameof(renderParameterIndex));
                int eye = m_Display.singlePassRenderingDisabled ? renderPassIndex : renderParameterIndex;
                // The left eye (0) sits at -ipd/2 along the camera's right, so the world moves +ipd/2 in its view.
                float shift = (eye == 0 ? 0.5f : -0.5f) * m_Display.ipd;
                float aspect = (float)m_Display.eyeTextureWidth / m_Display.eyeTextureHeight;
                Matrix4x4 projection = Matrix4x4.Perspective(m_Display.fieldOfView, aspect, camera.nearClipPlane, camera.farClipPlane);
                projection.m02 = (eye == 0 ? -1f : 1f) * m_Display.eyeOffCentre;
                renderParameter = new XRRenderParameter
                {
                    view = Matrix4x4.Translate(new Vector3(shift, 0f, 0f)) * camera.worldToCameraMatrix,
                    projection = projection,
                    viewport = new Rect(0f, 0f, 1f, 1f),
                    textureArraySlice = m_Display.singlePassRenderingDisabled ? -1 : eye,
                };
            }
        }

        public struct XRRenderParameter
        {
            public Matrix4x4 view;
            public Matrix4x4 projection;
            public Rect viewport;
            public int textureArraySlice;
        }
    }

    public static class XRSettings
    {
        public enum StereoRenderingMode
        {
            MultiPass,
            SinglePassInstanced,
        }

        private static XRDisplaySubsystem Running()
        {
            var displays = new List<XRDisplaySubsystem>();
            SubsystemManager.GetSubsystems(displays);
            return displays.Find(display => display.running);
        }

        public static bool enabled => Running() != null;
        public static bool isDeviceActive => Running() != null;
        public static string loadedDeviceName => Running()?.subsystemDescriptor.id ?? "";
        public static int eyeTextureWidth => Running()?.eyeTextureWidth ?? 0;
        public static int eyeTextureHeight => Running()?.eyeTextureHeight ?? 0;
        public static bool showDeviceView { get; set; } = true;

        public static StereoRenderingMode stereoRenderingMode =>
            Running() is { singlePassRenderingDisabled: false } ? StereoRenderingMode.SinglePassInstanced : StereoRenderingMode.MultiPass;
    }
}
