// Stand-in for the Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline asset with its
// renderer list, renderer data with its features, and a renderer that asks each active feature for its passes
// per camera and XR pass, records them, and runs them in event order. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent { AfterRenderingPrePasses = 200, AfterRenderingOpaques = 300, AfterRenderingPostProcessing = 600 }

    public enum CameraRenderType { Base, Overlay }

    public enum RenderQueueType { Opaque }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Read by name through reflection, as in the package.
        private ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];
        private int m_DefaultRendererIndex;
        private float m_RenderScale = 1f;

        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;

        /// <summary>An asset whose only renderer, the default, is <paramref name="rendererData"/>.</summary>
        public static UniversalRenderPipelineAsset Create(ScriptableRendererData rendererData = null)
        {
            var asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList[0] = rendererData != null ? rendererData : CreateInstance<UniversalRendererData>();
            return asset;
        }

        /// <summary>The default renderer, or null when the list has none at the default index.</summary>
        public ScriptableRenderer scriptableRenderer =>
            m_DefaultRendererIndex >= 0 && m_DefaultRendererIndex < m_RendererDataList.Length && m_RendererDataList[m_DefaultRendererIndex] != null
                ? m_RendererDataList[m_DefaultRendererIndex].renderer : null;
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        private ScriptableRenderer m_Renderer;

        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();

        internal ScriptableRenderer renderer => m_Renderer ??= Create();

        protected abstract ScriptableRenderer Create();
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        protected override ScriptableRenderer Create() => new UniversalRenderer(this);
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        private bool m_Active = true;

        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;

        /// <summary>Sets the feature up; the renderer calls it once before the feature first adds passes.</summary>
        public abstract void Create();

        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;

        public abstract void Execute(ScriptableRenderContext context, ref RenderingData renderingData);
    }

    public abstract class ScriptableRenderer
    {
        private readonly ScriptableRendererData m_Data;
        private readonly HashSet<ScriptableRendererFeature> m_Created = new HashSet<ScriptableRendererFeature>();
        private readonly List<ScriptableRenderPass> m_Queue = new List<ScriptableRenderPass>();

        protected ScriptableRenderer(ScriptableRendererData data) => m_Data = data;

        /// <summary>Host: the passes enqueued for the camera and XR pass rendered last, in the order they ran.</summary>
        public IReadOnlyList<ScriptableRenderPass> activeRenderPassQueue => m_Queue;

        public void EnqueuePass(ScriptableRenderPass pass) => m_Queue.Add(pass);

        /// <summary>Asks each active feature for its passes, then runs them in event order (stable).</summary>
        internal void Render(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            m_Queue.Clear();
            foreach (ScriptableRendererFeature feature in m_Data.rendererFeatures.ToArray())
            {
                if (feature == null) continue;
                if (m_Created.Add(feature)) feature.Create();
                if (feature.isActive) feature.AddRenderPasses(this, ref renderingData);
            }

            // OrderBy is stable: passes of one event keep the order they were enqueued in.
            List<ScriptableRenderPass> ordered = m_Queue.OrderBy(pass => pass.renderPassEvent).ToList();
            m_Queue.Clear();
            m_Queue.AddRange(ordered);

            foreach (ScriptableRenderPass pass in m_Queue) pass.Execute(context, ref renderingData);
        }
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public UniversalRenderer(ScriptableRendererData data) : base(data) { }
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public struct CameraData
    {
        internal Matrix4x4 m_ViewMatrix;
        internal Matrix4x4 m_ProjectionMatrix;

        public Camera camera;
        /// <summary>The target's size: the eye texture in XR, the scaled viewport otherwise.</summary>
        public RenderTextureDescriptor cameraTargetDescriptor;

        public XRPass xr { get; internal set; }

        public Matrix4x4 GetProjectionMatrix(int viewIndex = 0) => xr != null && xr.enabled ? xr.GetProjMatrix(viewIndex) : m_ProjectionMatrix;
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => xr != null && xr.enabled ? xr.GetViewMatrix(viewIndex) : m_ViewMatrix;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public bool allowXRRendering { get; set; } = true;
        public bool renderPostProcessing { get; set; }
    }

    public static class UniversalRenderPipeline
    {
        /// <summary>What a camera rendered for one XR pass (the empty pass outside XR).</summary>
        public sealed class RenderedView
        {
            internal RenderedView(XRPass xr, ScriptableRenderPass[] passes)
            {
                this.xr = xr;
                this.passes = passes;
            }

            public XRPass xr { get; }
            public ScriptableRenderPass[] passes { get; }
        }

        /// <summary>
        /// Host: renders one base camera through the current URP asset, once per XR pass (once outside XR), and
        /// says what each pass ran. Empty with no URP asset or for a disabled or overlay camera.
        /// </summary>
        public static List<RenderedView> RenderCamera(Camera camera)
        {
            var rendered = new List<RenderedView>();
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            var additional = camera != null ? camera.GetComponent<UniversalAdditionalCameraData>() : null;
            if (pipeline == null || camera == null || !camera.isActiveAndEnabled
                || (additional != null && additional.renderType == CameraRenderType.Overlay))
                return rendered;

            ScriptableRenderer renderer = pipeline.scriptableRenderer;
            if (renderer == null) return rendered;

            bool allowXR = additional == null || additional.allowXRRendering;
            foreach (XRPass xr in XRSystem.SetupFrame(camera, allowXR))
            {
                var renderingData = new RenderingData { cameraData = CameraDataFor(camera, xr, pipeline.renderScale) };
                renderer.Render(default, ref renderingData);
                rendered.Add(new RenderedView(xr, renderer.activeRenderPassQueue.ToArray()));
            }

            return rendered;
        }

        /// <summary>Host: renders every enabled base camera in depth order (stable), as a frame does.</summary>
        public static List<RenderedView> RenderCameras()
        {
            IEnumerable<Camera> sorted = Camera.allCameras.OrderBy(camera => camera.depth);
            var rendered = new List<RenderedView>();
            foreach (Camera camera in sorted) rendered.AddRange(RenderCamera(camera));
            return rendered;
        }

        private static CameraData CameraDataFor(Camera camera, XRPass xr, float renderScale)
        {
            RenderTextureDescriptor target = xr.enabled
                ? xr.renderTargetDesc
                : new RenderTextureDescriptor(Mathf.Max(1, (int)(camera.pixelWidth * renderScale)), Mathf.Max(1, (int)(camera.pixelHeight * renderScale)));
            return new CameraData
            {
                camera = camera,
                cameraTargetDescriptor = target,
                xr = xr,
                m_ProjectionMatrix = camera.projectionMatrix,
                m_ViewMatrix = camera.worldToCameraMatrix,
            };
        }
    }

    public class RenderObjects : ScriptableRendererFeature
    {
        [System.Serializable]
        public class FilterSettings
        {
            public RenderQueueType RenderQueueType = RenderQueueType.Opaque;
            public LayerMask LayerMask = 0;
        }

        [System.Serializable]
        public class RenderObjectsSettings
        {
            public RenderPassEvent Event = RenderPassEvent.AfterRenderingOpaques;
            public FilterSettings filterSettings = new FilterSettings();
            public Material overrideMaterial;
            public bool overrideDepthState;
            public CompareFunction depthCompareFunction = CompareFunction.LessEqual;
            public bool enableWrite = true;
        }

        public RenderObjectsSettings settings = new RenderObjectsSettings();

        private RenderObjectsPass m_Pass;

        public override void Create() => m_Pass = new RenderObjectsPass(settings);

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            m_Pass.renderPassEvent = settings.Event;
            renderer.EnqueuePass(m_Pass);
        }

        /// <summary>Draws the filtered renderers with the settings' overrides; drawing itself is outside the stand-in.</summary>
        public sealed class RenderObjectsPass : ScriptableRenderPass
        {
            public RenderObjectsPass(RenderObjectsSettings settings) => this.settings = settings;

            public RenderObjectsSettings settings { get; }

            public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
        }
    }
}
