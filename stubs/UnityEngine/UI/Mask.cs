// Stand-in for Unity UI's (com.unity.ugui) masks: Mask clips its children by stencil (its graphic writes a stencil
// bit, drawn or not as showMaskGraphic says), RectMask2D clips them to its rectangle. Switching either on or off
// marks the graphics below it dirty, so their next rebuild picks the change up.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class Mask : UIBehaviour, IMaterialModifier
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Whether the mask's own graphic is drawn, or only writes the stencil.</summary>
        public bool showMaskGraphic
        {
            get => m_ShowMaskGraphic;
            set
            {
                if (m_ShowMaskGraphic == value) return;
                m_ShowMaskGraphic = value;
                if (graphic != null) graphic.SetMaterialDirty();
            }
        }

        public Graphic graphic => GetComponent<Graphic>();

        public virtual bool MaskEnabled() => IsActive() && graphic != null;

        protected override void OnEnable() => MarkGraphicsDirty();
        protected override void OnDisable() => MarkGraphicsDirty();

        private void MarkGraphicsDirty()
        {
            foreach (Graphic g in GetComponentsInChildren<Graphic>(true)) g.SetMaterialDirty();
        }

        /// <summary>The mask's graphic writes bit number (masks above it) and keeps the bits of the masks above.</summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial)
        {
            if (!MaskEnabled()) return baseMaterial;
            int depth = Depth(transform.parent);
            if (depth >= 8) return baseMaterial;
            int bit = 1 << depth;
            return StencilMaterial.Get(baseMaterial, bit | (bit - 1), Rendering.StencilOp.Replace,
                depth == 0 ? Rendering.CompareFunction.Always : Rendering.CompareFunction.Equal,
                depth == 0 ? 255 : bit - 1, bit | (bit - 1), m_ShowMaskGraphic ? 15 : 0);
        }

        /// <summary>How many enabled masks with a graphic are on <paramref name="from"/> and above it.</summary>
        internal static int Depth(Transform from)
        {
            int depth = 0;
            for (Transform t = from; t != null; t = t.parent)
            {
                Mask mask = t.GetComponent<Mask>();
                if (mask != null && mask.MaskEnabled()) depth++;
            }
            return depth;
        }
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() => MarkGraphicsDirty();
        protected override void OnDisable() => MarkGraphicsDirty();

        private void MarkGraphicsDirty()
        {
            foreach (MaskableGraphic g in GetComponentsInChildren<MaskableGraphic>(true)) g.SetMaterialDirty();
        }

        /// <summary>The overlap of the enabled rectangle masks on the graphic's object and above it, in its root
        /// canvas's space; null when none clips it.</summary>
        internal static Rect? ClipFor(Graphic graphic)
        {
            Canvas canvas = graphic.canvas;
            Transform space = canvas != null ? canvas.rootCanvas.transform : null;
            var corners = new Vector3[4];
            Rect? clip = null;
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask == null || !mask.IsActive() || mask.rectTransform == null) continue;
                mask.rectTransform.GetWorldCorners(corners);
                Vector3 min = space != null ? space.InverseTransformPoint(corners[0]) : corners[0];
                Vector3 max = space != null ? space.InverseTransformPoint(corners[2]) : corners[2];
                Rect rect = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
                clip = clip.HasValue ? Overlap(clip.Value, rect) : rect;
            }
            return clip;
        }

        private static Rect Overlap(Rect a, Rect b)
        {
            float xMin = Mathf.Max(a.xMin, b.xMin), yMin = Mathf.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(xMin, yMin, Mathf.Max(xMin, Mathf.Min(a.xMax, b.xMax)), Mathf.Max(yMin, Mathf.Min(a.yMax, b.yMax)));
        }
    }
}
