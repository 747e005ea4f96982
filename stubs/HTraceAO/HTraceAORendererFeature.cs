// Stand-in for HTrace AO's URP render feature: adds its ambient-occlusion pass to every camera it renders for.
// The pass reads the camera's size, field of view and matrices, keeps history per camera (keyed by the camera's
// hash and the frame), uploads the depth-to-view factors from a method that takes the camera, and records what it
// used for each draw.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HTraceAO.Rendering.URP.Infrastructure
{
    public sealed class HTraceAORendererFeature : ScriptableRendererFeature
    {
        private HTraceAOPass m_Pass;

        /// <summary>Host: the feature's pass, with the draws it made.</summary>
        public HTraceAOPass pass => m_Pass;

        public override void Create() => m_Pass = new HTraceAOPass { renderPassEvent = RenderPassEvent.AfterRenderingPrePasses };

        // Patched methods stay out of line, so their callers reach the patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (renderingData.cameraData.camera == null) return;
            renderer.EnqueuePass(m_Pass);
        }
    }

    /// <summary>What one draw of the pass used, as the camera reads gave it.</summary>
    public sealed class HTraceAODraw
    {
        public Camera camera;
        public int frame;
        public int width;
        public int height;
        public float fieldOfView;
        public Matrix4x4 projection;
        public Matrix4x4 worldToCamera;
        public int historyKey;
        public Vector4 depthToViewParams;
    }

    public sealed class HTraceAOPass : ScriptableRenderPass
    {
        private const string OcclusionKeyword = "_SCREEN_SPACE_OCCLUSION";
        /// <summary>History not drawn for this many frames is released.</summary>
        private const int HistoryFrames = 60;

        internal static readonly int g_HDepthToViewParamsAO = Shader.PropertyToID("g_HDepthToViewParamsAO");
        private static readonly int g_HResolutionAO = Shader.PropertyToID("g_HResolutionAO");
        private static readonly int g_HRadiusScaleAO = Shader.PropertyToID("g_HRadiusScaleAO");
        private static readonly int g_HProjectionAO = Shader.PropertyToID("g_HProjectionAO");
        private static readonly int g_HPrevViewProjectionAO = Shader.PropertyToID("g_HPrevViewProjectionAO");

        private readonly Dictionary<int, History> m_History = new Dictionary<int, History>();
        private readonly List<HTraceAODraw> m_Draws = new List<HTraceAODraw>();

        /// <summary>Host: the draws of the latest frame the pass drew in, in order.</summary>
        public IReadOnlyList<HTraceAODraw> draws => m_Draws;

        /// <summary>Host: how many histories are kept (one per camera, or per eye when keyed so).</summary>
        public int historyCount => m_History.Count;

        private sealed class History
        {
            public int key;
            public int lastFrame;
            public Matrix4x4 viewProjection;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            Camera camera = renderingData.cameraData.camera;
            var cmd = new CommandBuffer { name = "HTrace AO" };
            var draw = new HTraceAODraw { camera = camera };

            draw.width = camera.scaledPixelWidth;
            draw.height = camera.scaledPixelHeight;
            cmd.SetGlobalVector(g_HResolutionAO, new Vector4(draw.width, draw.height, 1f / draw.width, 1f / draw.height));
            draw.fieldOfView = camera.fieldOfView;
            // Pixels per metre at one metre: the pixel height over the frustum's height there.
            cmd.SetGlobalFloat(g_HRadiusScaleAO, camera.pixelHeight / (2f * Mathf.Tan(draw.fieldOfView * 0.5f * Mathf.Deg2Rad)));
            draw.projection = camera.projectionMatrix;
            cmd.SetGlobalMatrix(g_HProjectionAO, draw.projection);
            Matrix4x4 nonJitteredProjection = camera.nonJitteredProjectionMatrix;
            draw.worldToCamera = camera.worldToCameraMatrix;

            History history = AcquireHistory(camera.GetHashCode(), Time.frameCount);
            draw.historyKey = history.key;
            draw.frame = history.lastFrame;
            // The view-projection from the draw before, for reprojection.
            cmd.SetGlobalMatrix(g_HPrevViewProjectionAO, history.viewProjection);
            history.viewProjection = nonJitteredProjection * draw.worldToCamera;

            SetDepthToViewParams(cmd, camera);
            cmd.EnableShaderKeyword(OcclusionKeyword);
            context.ExecuteCommandBuffer(cmd);
            draw.depthToViewParams = Shader.GetGlobalVector(g_HDepthToViewParamsAO);
            Record(draw);
        }

        /// <summary>The history under the key, made on first use; releases histories left undrawn too long.</summary>
        private History AcquireHistory(int key, int frame)
        {
            var stale = new List<int>();
            foreach (History kept in m_History.Values)
                if (frame - kept.lastFrame > HistoryFrames) stale.Add(kept.key);
            foreach (int old in stale) m_History.Remove(old);

            if (!m_History.TryGetValue(key, out History history))
                m_History[key] = history = new History { key = key, viewProjection = Matrix4x4.identity };
            history.lastFrame = frame;
            return history;
        }

        /// <summary>Uploads the factors that turn a pixel's linear depth into its view-space position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetDepthToViewParams(CommandBuffer cmd, Camera camera)
        {
            float tanHalfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanHalfWidth = tanHalfHeight * camera.scaledPixelWidth / camera.scaledPixelHeight;
            Vector4 depthToView = new Vector4(2f * tanHalfWidth, 2f * tanHalfHeight, -tanHalfWidth, -tanHalfHeight);
            cmd.SetGlobalVector(g_HDepthToViewParamsAO, depthToView);
        }

        private void Record(HTraceAODraw draw)
        {
            if (m_Draws.Count > 0 && m_Draws[0].frame != draw.frame) m_Draws.Clear();
            m_Draws.Add(draw);
        }
    }
}
