// Stand-in for Unity UI's (com.unity.ugui) graphics: Graphic, MaskableGraphic and Image. A graphic
// holds its colour and material; marked dirty, it is rebuilt before the canvases render, which hands its
// materialForRendering (the material through the masks' modifiers), its texture and its rectangle clip to its
// CanvasRenderer. There is no mesh.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity UI, vertex and material dirtiness share one queue entry here, and both lead
    /// only to the material update.
    /// </summary>
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer)), DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        private CanvasRenderer m_CanvasRenderer;

        public virtual Material defaultMaterial => Canvas.GetDefaultCanvasMaterial();

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Its own material, or the default one while it has none.</summary>
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>The material passed through every IMaterialModifier on this object, in component order.</summary>
        public virtual Material materialForRendering
        {
            get
            {
                Material result = material;
                foreach (Component component in GetComponents<Component>())
                    if (component is IMaterialModifier modifier && (component is not Behaviour b || b.isActiveAndEnabled))
                        result = modifier.GetModifiedMaterial(result);
                return result;
            }
        }

        public virtual Texture mainTexture => material != null ? material.mainTexture : null;

        /// <summary>The nearest canvas on this object or above it.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty() => MarkDirty();
        public virtual void SetMaterialDirty() => MarkDirty();

        private void MarkDirty()
        {
            if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender && IsActive()) UpdateMaterial();
        }

        protected virtual void UpdateMaterial()
        {
            CanvasRenderer renderer = canvasRenderer;
            renderer.materialCount = 1;
            renderer.SetMaterial(materialForRendering, 0);
            renderer.SetTexture(mainTexture);
        }

        protected override void OnEnable() => SetAllDirty();
        /// <summary>
        /// Unity UI's Graphic also clears the CanvasRenderer when disabled; this stub leaves the
        /// renderer's last material and texture in place.
        /// </summary>
        protected override void OnDisable() => CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
        protected override void OnTransformParentChanged() => SetAllDirty();
    }

    /// <summary>A graphic that masks above it clip: an enabled Mask by stencil, an enabled RectMask2D by
    /// rectangle.</summary>
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable
        {
            get => m_Maskable;
            set
            {
                if (m_Maskable == value) return;
                m_Maskable = value;
                SetMaterialDirty();
            }
        }

        /// <summary>Under stencil masks, tests the bits they wrote. On a mask's own object the mask writes instead.</summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial)
        {
            int depth = maskable ? Mask.Depth(transform.parent) : 0;
            Mask own = GetComponent<Mask>();
            if (depth == 0 || (own != null && own.IsActive())) return baseMaterial;
            int bits = (1 << depth) - 1;
            return StencilMaterial.Get(baseMaterial, bits, Rendering.StencilOp.Keep, Rendering.CompareFunction.Equal, bits, 0, 15);
        }

        protected override void UpdateMaterial()
        {
            base.UpdateMaterial();
            // The clip is worked out only when this graphic rebuilds, whereas Unity UI's
            // RectMask2D pushes clip rectangles to its graphics each frame.
            Rect? clip = maskable ? RectMask2D.ClipFor(this) : null;
            if (clip.HasValue) canvasRenderer.EnableRectClipping(clip.Value);
            else canvasRenderer.DisableRectClipping();
        }
    }

    /// <summary>Copies of a material with stencil settings, made once per combination.</summary>
    internal static class StencilMaterial
    {
        private static readonly Dictionary<(Material, int, int, int, int, int, int), Material> s_Copies =
            new Dictionary<(Material, int, int, int, int, int, int), Material>();

        internal static Material Get(Material source, int stencil, Rendering.StencilOp op, Rendering.CompareFunction compare,
            int readMask, int writeMask, int colorMask)
        {
            // Unlike Unity UI, which logs a warning and returns the source when its shader lacks
            // the stencil properties, this stub always makes the copy.
            if (source == null) return null;
            var key = (source, stencil, (int)op, (int)compare, readMask, writeMask, colorMask);
            if (s_Copies.TryGetValue(key, out Material copy) && copy != null) return copy;
            copy = new Material(source) { name = $"Stencil Id:{stencil}, Op:{op}, Comp:{compare}, WriteMask:{writeMask}, ReadMask:{readMask}, ColorMask:{colorMask} {source.name}" };
            copy.SetInt("_Stencil", stencil);
            copy.SetInt("_StencilOp", (int)op);
            copy.SetInt("_StencilComp", (int)compare);
            copy.SetInt("_StencilReadMask", readMask);
            copy.SetInt("_StencilWriteMask", writeMask);
            copy.SetInt("_ColorMask", colorMask);
            s_Copies[key] = copy;
            return copy;
        }
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Without a sprite this gives the material's texture even when that is null; Unity UI's
        /// Image gives a white texture then.
        /// </summary>
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : base.mainTexture;
    }
}
