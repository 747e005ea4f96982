// Stand-in for the render pipelines' XR system (UnityEngine.Experimental.Rendering): turns the running XR display's
// render passes into XR passes, one view per render parameter, each built by BuildView.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.XR;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>One eye's view: what it sees.</summary>
    public readonly struct XRView
    {
        public XRView(Matrix4x4 projMatrix, Matrix4x4 viewMatrix)
        {
            this.projMatrix = projMatrix;
            this.viewMatrix = viewMatrix;
        }

        public readonly Matrix4x4 projMatrix;
        public readonly Matrix4x4 viewMatrix;
    }

    /// <summary>One render pass of a camera: no views outside XR, one per eye in XR.</summary>
    public class XRPass
    {
        private readonly List<XRView> m_Views = new List<XRView>();

        internal XRPass(int multipassId, RenderTextureDescriptor renderTargetDesc)
        {
            this.multipassId = multipassId;
            this.renderTargetDesc = renderTargetDesc;
        }

        public bool enabled => m_Views.Count > 0;
        public bool singlePassEnabled => m_Views.Count > 1;
        public int multipassId { get; }
        public RenderTextureDescriptor renderTargetDesc { get; }

        public Matrix4x4 GetProjMatrix(int viewIndex = 0) => m_Views[viewIndex].projMatrix;
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => m_Views[viewIndex].viewMatrix;

        internal void AddView(XRView view) => m_Views.Add(view);
    }

    public static class XRSystem
    {
        private static readonly List<XRDisplaySubsystem> s_Displays = new List<XRDisplaySubsystem>();

        /// <summary>The pass of a camera that doesn't render in XR.</summary>
        public static XRPass emptyPass { get; } = new XRPass(-1, default);

        public static bool displayActive => ActiveDisplay() != null;

        private static XRDisplaySubsystem ActiveDisplay()
        {
            SubsystemManager.GetSubsystems(s_Displays);
            return s_Displays.Find(display => display.running);
        }

        /// <summary>
        /// The passes a camera renders this frame: one per display render pass while the camera draws into the
        /// running display, otherwise just <see cref="emptyPass"/>.
        /// </summary>
        internal static List<XRPass> SetupFrame(Camera camera, bool allowXR)
        {
            var passes = new List<XRPass>();
            XRDisplaySubsystem display = allowXR && camera.stereoTargetEye != StereoTargetEyeMask.None && camera.targetTexture == null
                ? ActiveDisplay() : null;
            int count = display != null ? display.GetRenderPassCount() : 0;
            for (int index = 0; index < count; index++)
            {
                display.GetRenderPass(index, out XRDisplaySubsystem.XRRenderPass renderPass);
                var pass = new XRPass(index, renderPass.renderTargetDesc);
                for (int view = 0; view < renderPass.GetRenderParameterCount(); view++)
                {
                    renderPass.GetRenderParameter(camera, view, out XRDisplaySubsystem.XRRenderParameter renderParameter);
                    pass.AddView(BuildView(renderPass, renderParameter));
                }

                passes.Add(pass);
            }

            if (passes.Count == 0) passes.Add(emptyPass);
            return passes;
        }

        /// <summary>The eye's view from the display's parameter.</summary>
        /// <remarks>Reads the parameter's projection exactly once, into a local (a patch rewrites that read).</remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XRView BuildView(XRDisplaySubsystem.XRRenderPass renderPass, XRDisplaySubsystem.XRRenderParameter renderParameter)
        {
            Matrix4x4 projection = renderParameter.projection;
            return new XRView(projection, renderParameter.view);
        }
    }
}
