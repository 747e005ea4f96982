// Stand-in for Unity UI's (com.unity.ugui) base pieces: UIBehaviour, the canvas update registry that rebuilds dirty
// graphics when canvases are about to render, IMaterialModifier and CanvasScaler.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: the engine's messages as overridable methods.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnTransformParentChanged() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        /// <summary>True once the component is destroyed (Unity's null).</summary>
        public bool IsDestroyed() => this == null;
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
    }

    /// <summary>Something the registry rebuilds before the canvases render.</summary>
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        bool IsDestroyed();
    }

    /// <summary>Changes the material a graphic renders with (masks do).</summary>
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    /// <summary>Queues elements marked dirty and rebuilds them from Canvas.willRenderCanvases. Created on first use;
    /// it subscribes then, so it runs before handlers added after that.</summary>
    public class CanvasUpdateRegistry
    {
        private static CanvasUpdateRegistry s_Instance;
        private readonly List<ICanvasElement> m_GraphicRebuildQueue = new List<ICanvasElement>();
        private bool m_PerformingGraphicUpdate;

        protected CanvasUpdateRegistry() => Canvas.willRenderCanvases += PerformUpdate;

        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

        public static bool IsRebuildingGraphics() => instance.m_PerformingGraphicUpdate;

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            List<ICanvasElement> queue = instance.m_GraphicRebuildQueue;
            if (element != null && !queue.Contains(element)) queue.Add(element);
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element) => instance.m_GraphicRebuildQueue.Remove(element);

        // Elements queued while the queue runs wait for the next frame.
        private void PerformUpdate()
        {
            ICanvasElement[] elements = m_GraphicRebuildQueue.ToArray();
            m_GraphicRebuildQueue.Clear();
            m_PerformingGraphicUpdate = true;
            try
            {
                foreach (ICanvasElement element in elements)
                {
                    if (element.IsDestroyed()) continue;
                    try
                    {
                        element.Rebuild(CanvasUpdate.PreRender);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            finally
            {
                m_PerformingGraphicUpdate = false;
            }
        }
    }

    /// <summary>Sets its canvas's scaleFactor each frame: constant, or from the screen against a reference
    /// resolution (matching width, height or a log-space blend of both).</summary>
    [RequireComponent(typeof(Canvas)), DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        protected override void OnEnable() => Handle();
        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                canvas.scaleFactor = scaleFactor;
                return;
            }
            float width = Mathf.Log(Mathf.Max(1, Screen.width) / Mathf.Max(1f, referenceResolution.x), 2f);
            float height = Mathf.Log(Mathf.Max(1, Screen.height) / Mathf.Max(1f, referenceResolution.y), 2f);
            canvas.scaleFactor = Mathf.Pow(2f, Mathf.Lerp(width, height, matchWidthOrHeight));
        }
    }
}
