// Stand-in for Unity's UIModule: Canvas (render mode, camera, sorting, scale, nesting, the default UI material and
// the willRenderCanvases event that the engine loop raises), RenderMode, CanvasGroup and CanvasRenderer.
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        private static Material s_DefaultMaterial;
        private float m_ScaleFactor = 1f;
        private int m_SortingOrder;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }

        /// <summary>Clamped to the 16-bit range, as the engine stores it.</summary>
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = Math.Clamp(value, short.MinValue, short.MaxValue); }

        /// <summary>UI units to screen pixels for a screen-space canvas.</summary>
        public float scaleFactor { get => m_ScaleFactor; set { if (value > 0f) m_ScaleFactor = value; } }

        /// <summary>The nearest canvas on an ancestor, or null.</summary>
        private Canvas parentCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) return canvas;
                }
                return null;
            }
        }

        public bool isRootCanvas => parentCanvas == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = parentCanvas; up != null; up = up.parentCanvas) root = up;
                return root;
            }
        }

        /// <summary>The shared material UI graphics draw with when they have none of their own ("UI/Default", with the
        /// stencil, colour mask and depth test properties that shader declares).</summary>
        public static Material GetDefaultCanvasMaterial()
        {
            if (s_DefaultMaterial == null)
            {
                Shader shader = Shader.Find("UI/Default");
                shader.renderQueue = (int)Rendering.RenderQueue.Transparent;
                s_DefaultMaterial = new Material(shader) { name = "Default UI Material", hideFlags = HideFlags.NotEditable };
                s_DefaultMaterial.color = Color.white;
                s_DefaultMaterial.mainTexture = null;
                s_DefaultMaterial.SetInt("_StencilComp", (int)Rendering.CompareFunction.Always);
                s_DefaultMaterial.SetInt("_Stencil", 0);
                s_DefaultMaterial.SetInt("_StencilOp", (int)Rendering.StencilOp.Keep);
                s_DefaultMaterial.SetInt("_StencilWriteMask", 255);
                s_DefaultMaterial.SetInt("_StencilReadMask", 255);
                s_DefaultMaterial.SetInt("_ColorMask", 15);
                s_DefaultMaterial.SetInt("unity_GUIZTestMode", (int)Rendering.CompareFunction.LessEqual);
            }
            return s_DefaultMaterial;
        }

        /// <summary>Raised by the engine loop once a frame, after LateUpdate. Screen-space root canvases are fitted to
        /// the screen first.</summary>
        internal static void SendWillRenderCanvases()
        {
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (canvas.isActiveAndEnabled && canvas.isRootCanvas)
                    canvas.FitToScreen();
            willRenderCanvases?.Invoke();
        }

        // A screen-space canvas covers the screen: its rect is the screen in UI units (pixels / scaleFactor). An
        // overlay sits in pixel space; a camera canvas sits planeDistance in front of its camera, sized to the view.
        private void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || transform is not RectTransform rect) return;
            var screen = new Vector2(Screen.width, Screen.height);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = screen / m_ScaleFactor;
            Camera camera = worldCamera;
            if (renderMode == RenderMode.ScreenSpaceOverlay || camera == null)
            {
                rect.SetPositionAndRotation(new Vector3(screen.x / 2f, screen.y / 2f, 0f), Quaternion.identity);
                rect.localScale = Vector3.one * m_ScaleFactor;
                return;
            }
            float height = camera.orthographic
                ? 2f * camera.orthographicSize
                : 2f * planeDistance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Transform eye = camera.transform;
            rect.SetPositionAndRotation(eye.position + eye.forward * planeDistance, eye.rotation);
            rect.localScale = Vector3.one * (height / Mathf.Max(1f, screen.y) * m_ScaleFactor);
        }
    }

    /// <summary>Fades and switches a UI subtree: graphics under it multiply their alpha by it.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>What a UI graphic hands to the renderer: its materials, texture and rectangle clip.</summary>
    public sealed class CanvasRenderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private Rect m_ClipRect;

        public int materialCount
        {
            get => m_Materials.Length;
            set => Array.Resize(ref m_Materials, Math.Max(0, value));
        }

        public Material GetMaterial(int index) => index >= 0 && index < m_Materials.Length ? m_Materials[index] : null;

        public void SetMaterial(Material material, int index)
        {
            if (index < 0) return;
            if (index >= m_Materials.Length) materialCount = index + 1;
            m_Materials[index] = material;
        }

        public Texture texture { get; private set; }
        public void SetTexture(Texture texture) => this.texture = texture;

        public bool hasRectClipping { get; private set; }

        /// <summary>The clip rectangle in the root canvas's space while hasRectClipping is on.</summary>
        public Rect clipRect => hasRectClipping ? m_ClipRect : default;

        public void EnableRectClipping(Rect rect)
        {
            m_ClipRect = rect;
            hasRectClipping = true;
        }

        public void DisableRectClipping() => hasRectClipping = false;
    }
}
