// Stand-in for Unity's Camera: its settings, its view and projection matrices, the point conversions, and the
// list of enabled cameras. UniversalRenderPipeline renders them.
using System.Collections.Generic;

namespace UnityEngine
{
    // Color is Unity's alias of SolidColor; the value prints as Color.
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2 }

    public enum StereoTargetEyeMask { None = 0, Both = 3 }

    public sealed class Camera : Behaviour
    {
        private const string MainCameraTag = "MainCamera";

        private float? m_Aspect;
        private Matrix4x4? m_Projection;
        private Matrix4x4? m_NonJitteredProjection;
        private Matrix4x4? m_WorldToCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The normalized viewport rectangle on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The viewport in pixels: <see cref="rect"/> on the target texture, or on the screen.</summary>
        public Rect pixelRect
        {
            get
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * width, r.y * height, r.width * width, r.height * height);
            }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        // No dynamic resolution: the scaled size is the pixel size.
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        /// <summary>Width over height: the viewport's unless set.</summary>
        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        /// <summary>The projection from the field of view, aspect and clip planes, unless one was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float halfWidth = orthographicSize * aspect;
                return Matrix4x4.Ortho(-halfWidth, halfWidth, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        public Matrix4x4 nonJitteredProjectionMatrix
        {
            get => m_NonJitteredProjection ?? projectionMatrix;
            set => m_NonJitteredProjection = value;
        }

        /// <summary>World to camera space, where the camera looks down -z (OpenGL convention); scale is ignored.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }

        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Enabled())
                    if (camera.CompareTag(MainCameraTag))
                        return camera;
                return null;
            }
        }

        public static Camera[] allCameras => Enabled().ToArray();

        private static List<Camera> Enabled() => Live<Camera>().FindAll(camera => camera.isActiveAndEnabled);

        /// <summary>0 to 1 across the viewport from its bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 eye = worldToCameraMatrix.MultiplyPoint(position);
            Vector4 clip = projectionMatrix * new Vector4(eye.x, eye.y, eye.z, 1f);
            float w = clip.w == 0f ? 1f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -eye.z);
        }

        /// <summary>Pixels from the viewport's bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }
    }
}
