// Stand-in for Unity UI's (com.unity.ugui) base pieces: UIBehaviour, the canvas update registry that rebuilds dirty
// graphics when canvases are about to render, and IMaterialModifier.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: the engine's messages as overridable methods.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnTransformParentChanged() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        /// <summary>True once the component is destroyed (Unity's null).</summary>
        public bool IsDestroyed() => this == null;
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { PreRender = 3 }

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

        protected CanvasUpdateRegistry() => Canvas.willRenderCanvases += PerformUpdate;

        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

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
    }
}
