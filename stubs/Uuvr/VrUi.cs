// Stand-in for UUVR's VR UI: the floating screen ("VrUiContainer/VrUiQuad") and the patch modes that fill it.
using UnityEngine;
using Uuvr.VrUi.PatchModes;

namespace Uuvr.VrUi
{
    /// <summary>
    /// The floating screen: a quad showing the texture the UI is drawn into, in a container that follows the VR
    /// camera's tracking space each frame. When built, the quad is placed at <see cref="ModConfiguration.VrUiPosition"/>,
    /// 1.8 m x <see cref="ModConfiguration.VrUiScale"/> wide, shaped like the window, on the VR UI layer, at the UI
    /// render queue.
    /// </summary>
    [DefaultExecutionOrder(10001)]
    public class VrUiManager : MonoBehaviour
    {
        public Transform Quad { get; private set; }

        private Transform _container;
        private Material _material;

        internal static VrUiManager Create()
        {
            var root = new GameObject("VrUiManager");
            DontDestroyOnLoad(root);
            var manager = root.AddComponent<VrUiManager>();
            manager.Build();
            return manager;
        }

        private void Build()
        {
            var texture = new RenderTexture(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), 24) { name = "VrUiTexture" };
            _container = new GameObject("VrUiContainer").transform;
            _container.SetParent(transform, false);
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "VrUiQuad";
            // The screen doesn't stop raycasts.
            Destroy(quad.GetComponent<Collider>());
            Quad = quad.transform;
            Quad.SetParent(_container, false);
            _material = new Material(Shader.Find("UI/Default")) { name = "VrUiMaterial", mainTexture = texture };
            var renderer = quad.GetComponent<Renderer>();
            renderer.sharedMaterial = _material;
            renderer.sortingLayerID = UiSorting.LastLayerId;
            renderer.sortingOrder = UiSorting.ScreenSortingOrder;

            if (ModConfiguration.Instance.PreferredUiPatchMode.Value == ModConfiguration.UiPatchMode.Mirror)
            {
                var mirror = new GameObject("VrUiMirrorCamera");
                mirror.transform.SetParent(transform, false);
                mirror.AddComponent<Camera>();
                mirror.AddComponent<ScreenMirrorPatchMode>().Target = texture;
            }
            else
            {
                gameObject.AddComponent<CanvasRedirectPatchMode>().SetUp(texture);
            }

            Place(true);
        }

        private void LateUpdate() => Place(false);

        private void Place(bool screen)
        {
            ModConfiguration config = ModConfiguration.Instance;
            VrCamera.VrCamera vr = VrCamera.VrCamera.HighestDepthVrCamera;
            if (vr != null && vr.ParentCamera != null)
            {
                vr.GetTrackingFrame(out Vector3 position, out Quaternion rotation);
                _container.SetPositionAndRotation(position, rotation);
            }

            if (!screen) return;
            float width = 1.8f * config.VrUiScale.Value;
            Quad.gameObject.layer = LayerHelper.GetVrUiLayer();
            Quad.localPosition = config.VrUiPosition.Value;
            Quad.localRotation = Quaternion.identity;
            Quad.localScale = new Vector3(width, width * Screen.height / Mathf.Max(1, Screen.width), 1f);
            _material.renderQueue = config.VrUiRenderQueue.Value;
        }
    }

    /// <summary>How what UUVR draws in the headset sorts: the floating screen is on the last sorting layer, just
    /// below the top of the order range, so a few renderers can still be sorted after it.</summary>
    public static class UiSorting
    {
        public const int ScreenSortingOrder = short.MaxValue - 2;

        /// <summary>The last sorting layer: the stand-in engine has only Default, id 0.</summary>
        public static int LastLayerId => 0;

        /// <summary>Sorts the renderer on the screen's layer, that many orders after the screen (at most the top order).</summary>
        public static void DrawLast(Renderer renderer, int ordersAfterScreen)
        {
            renderer.sortingLayerID = LastLayerId;
            renderer.sortingOrder = Mathf.Min(short.MaxValue, ScreenSortingOrder + ordersAfterScreen);
        }
    }
}

namespace Uuvr.VrUi.PatchModes
{
    /// <summary>Redirects the game's UI to the floating screen: a child camera ("VrUiCaptureCamera") draws the UI
    /// layer into its texture.</summary>
    public class CanvasRedirectPatchMode : MonoBehaviour
    {
        private const int UiLayer = 5;

        public Camera UiCaptureCamera { get; private set; }

        internal void SetUp(RenderTexture target)
        {
            var cameraObject = new GameObject("VrUiCaptureCamera");
            cameraObject.transform.SetParent(transform, false);
            UiCaptureCamera = cameraObject.AddComponent<Camera>();
            UiCaptureCamera.targetTexture = target;
            UiCaptureCamera.cullingMask = 1 << UiLayer;
            UiCaptureCamera.clearFlags = CameraClearFlags.SolidColor;
            UiCaptureCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            UiCaptureCamera.stereoTargetEye = StereoTargetEyeMask.None;
        }
    }

    /// <summary>Mirrors the flat screen onto the floating screen: the camera it is on draws into the screen's texture.</summary>
    public class ScreenMirrorPatchMode : MonoBehaviour
    {
        private RenderTexture _target;

        public RenderTexture Target
        {
            get => _target;
            set
            {
                _target = value;
                Camera camera = GetComponent<Camera>();
                camera.targetTexture = value;
                camera.stereoTargetEye = StereoTargetEyeMask.None;
            }
        }
    }
}
