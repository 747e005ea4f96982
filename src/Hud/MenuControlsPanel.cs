using System;
using UnityEngine;
using UnityEngine.Rendering;
using Uuvr;
using Uuvr.VrUi;
using SBGVR.Rendering;

namespace SBGVR.Hud
{
    /// <summary>
    /// A diagram of every control, floating beside the floating screen while the main menu or the pause menu is
    /// showing and motion controls are on.
    /// </summary>
    /// <remarks>
    /// Placed left of, right of or below the floating screen as the MenuControlsSide setting says, facing the head and
    /// turned out past the screen's edge by <see cref="GapDegrees"/> plus half its own size. A mirrored image is shown
    /// while the MirrorButtons setting is on.
    /// </remarks>
    internal sealed class MenuControlsPanel : MonoBehaviour
    {
        private const string ImageResource = "SBGVR.controller-layout.png";
        private const string MirroredImageResource = "SBGVR.controller-layout-mirrored.png";

        /// <summary>
        /// The last render queue: the panel draws after the floating screen.
        /// </summary>
        private const int RenderQueue = 5000;

        /// <summary>
        /// How many sorting orders after the floating screen the panel draws.
        /// </summary>
        private const int OrdersAfterScreen = 2;

        /// <summary>
        /// The image's width in metres per metre from the eye.
        /// </summary>
        private const float WidthPerMetre = 0.95f;

        /// <summary>
        /// The angle, in degrees, between the floating screen's edge and the panel's.
        /// </summary>
        private const float GapDegrees = 4;

        private GameObject _panel;
        private Material _material;
        private Texture2D _texture;
        private Texture2D _mirroredTexture;
        private bool _showingMirrored;
        private bool _mirroredFailed;
        private bool _failed;
        /// <summary>
        /// This is the height-to-width ratio used before the image loads. Create replaces it with
        /// the texture's own.
        /// </summary>
        private float _aspect = 0.7638889f;

        /// <summary>
        /// The menu it was last reported shown in (null: it isn't): the log says each time that changes.
        /// </summary>
        private string _loggedWhere;


        private void OnEnable()
        {
            // Placed again right before rendering, so the panel follows the head pose used for the frame.
            Application.onBeforeRender += Place;
        }

        private void OnDisable()
        {
            // Unsubscribing stops Place from running before each render while the panel is
            // disabled.
            Application.onBeforeRender -= Place;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (_panel != null)
            {
                Destroy(_panel);
            }

            if (_material != null)
            {
                Destroy(_material);
            }

            if (_texture != null)
            {
                Destroy(_texture);
            }

            if (_mirroredTexture != null)
            {
                Destroy(_mirroredTexture);
            }
        }

        private void LateUpdate()
        {
            Place();
        }

        /// <summary>
        /// The name of the menu the panel is shown for, or null while it isn't shown.
        /// </summary>
        private static string ShowingFor()
        {
            if (!VrState.IsRunning || !Settings.MenuControls.Value || !Settings.MotionControls.Value)
            {
                return null;
            }

            // The main menu wins when both the main menu and the pause menu are reported.
            if (SingletonBehaviour<MainMenu>.HasInstance)
            {
                return "the main menu";
            }

            return PauseMenu.IsPaused ? "the pause menu" : null;
        }

        private void Place()
        {
            // After Create fails, the panel is never created or shown again.
            if (_failed)
            {
                return;
            }

            string showingFor = ShowingFor();
            Camera eye = showingFor != null ? VrState.ViewCamera() : null;
            if (eye == null)
            {
                if (_panel != null && _panel.activeSelf)
                {
                    _panel.SetActive(false);
                }

                _loggedWhere = null;
                return;
            }

            // The panel is built the first time it's needed.
            if (_panel == null && !Create())
            {
                return;
            }

            ShowLayout(Settings.MirrorButtons.Value);

            ModConfiguration config = ModConfiguration.Instance;
            Vector3 screen = config.VrUiPosition.Value;
            // The distance is at least 0.3 m and ignores the sign of z; a z of -0.1 gives 0.3.
            float distance = Mathf.Max(0.3f, Mathf.Abs(screen.z));

            // The screen's own half-width and half-height: the diagram goes beside (or below) the screen, tilted
            // toward the head.
            float screenHalfWidth = 1.8f * config.VrUiScale.Value / 2f;
            // The half-height follows the window's shape. At scale 1 and 1920x1080, the half-width
            // is 0.9 and the half-height 0.50625. Max(1, …) avoids dividing by zero.
            float screenHalfHeight = screenHalfWidth * Screen.height / Mathf.Max(1, Screen.width);
            float width = WidthPerMetre * distance;
            MenuControlsSide side = Settings.MenuControlsSide.Value;
            float degrees;
            Quaternion local;
            Vector3 offset;
            if (side == MenuControlsSide.Below)
            {
                // This is the elevation of the screen's bottom edge. Positive pitch turns the
                // panel down past it, by the gap plus half the panel's height. With y 0,
                // half-height 0.5, distance 1 and width 0.95, the pitch is 26.6 + 4 + 20.0, about
                // 50.5 degrees.
                float maxElevation = Mathf.Atan2(screen.y - screenHalfHeight, distance) * Mathf.Rad2Deg;
                float tilt = Mathf.Atan2(width * _aspect / 2f, distance) * Mathf.Rad2Deg;
                degrees = -maxElevation + GapDegrees + tilt;
                local = Quaternion.Euler(degrees, 0f, 0f);
                offset = new Vector3(screen.x, 0f, 0f);
            }
            else
            {
                // This is the azimuth of the chosen edge of the screen. With x 0, half-width 0.9
                // and distance 1, the right side gives 42.0 + 4 + 25.4, about 71.4 degrees.
                float azimuth = Mathf.Atan2(side == MenuControlsSide.Left ? screen.x - screenHalfWidth
                    : screen.x + screenHalfWidth, distance) * Mathf.Rad2Deg;
                float tilt = Mathf.Atan2(width / 2f, distance) * Mathf.Rad2Deg;
                degrees = side == MenuControlsSide.Left ? azimuth - GapDegrees - tilt : azimuth + GapDegrees + tilt;
                local = Quaternion.Euler(0f, degrees, 0f);
                offset = new Vector3(0f, screen.y, 0f);
            }

            // The panel is swung out at the screen's distance, then shifted to line up with the
            // screen on the other axis.
            Vector3 localPosition = local * new Vector3(0f, 0f, distance) + offset;

            Transform head = eye.transform;
            Transform panel = _panel.transform;
            // Head-relative placement with the head's rotation keeps the panel facing the head.
            panel.SetPositionAndRotation(head.TransformPoint(localPosition), head.rotation * local);
            panel.localScale = new Vector3(width, width * _aspect, 1f);
            _panel.layer = LayerHelper.GetVrUiLayer();
            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);
            }

            if (showingFor != _loggedWhere)
            {
                _loggedWhere = showingFor;
                Plugin.Log.LogInfo("Menu controls: controller layout" + (_showingMirrored ? " (mirrored, MirrorButtons)" : "") + " shown in " + showingFor + ", "
                    + (side == MenuControlsSide.Left ? "left of" : side == MenuControlsSide.Below ? "below" : "right of")
                    + " the floating screen, " + $"{Mathf.Abs(degrees):0}° from straight ahead, {width:0.00} m wide at {distance:0.00} m.");
            }
        }

        private bool Create()
        {
            try
            {
                _texture = EmbeddedImage.Load(ImageResource, "SBGVR controller layout");
                _texture.anisoLevel = 8;
                _aspect = (float)_texture.height / _texture.width;

                _panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _panel.name = "SBGVR Menu Controls";
                _panel.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(_panel);
                // The quad primitive comes with a collider. Removing it keeps the panel out of
                // physics queries.
                Collider collider = _panel.GetComponent<Collider>();
                if (collider != null)
                {
                    Destroy(collider);
                }

                Renderer renderer = _panel.GetComponent<Renderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                UiSorting.DrawLast(renderer, OrdersAfterScreen);

                _material = new Material(Canvas.GetDefaultCanvasMaterial())
                {
                    name = "SBGVR menu controls",
                    mainTexture = _texture,
                    renderQueue = RenderQueue,
                };
                // Always draws the panel whatever lies in front of it in depth.
                _material.SetInt(GuiZTest.Id, (int)CompareFunction.Always);
                renderer.sharedMaterial = _material;
                // The panel stays hidden until Place shows it.
                _panel.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Menu controls: couldn't show the controller layout: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Shows the mirrored image while the setting is on and it could be loaded, the normal one otherwise.
        /// </summary>
        private void ShowLayout(bool mirrored)
        {
            // The mirrored image loads at most once. After a failure, the normal image is used
            // from then on.
            if (mirrored && _mirroredTexture == null && !_mirroredFailed)
            {
                try
                {
                    _mirroredTexture = EmbeddedImage.Load(MirroredImageResource, "SBGVR controller layout (mirrored)");
                    _mirroredTexture.anisoLevel = 8;
                }
                catch (Exception e)
                {
                    _mirroredFailed = true;
                    Plugin.Log.LogError("Menu controls: couldn't show the mirrored layout, showing the normal one: "
                        + e.GetBaseException().Message);
                }
            }

            bool wanted = mirrored && _mirroredTexture != null;
            // The material is touched only when the wanted image changes.
            if (wanted == _showingMirrored)
            {
                return;
            }

            _showingMirrored = wanted;
            _material.mainTexture = wanted ? _mirroredTexture : _texture;

            // Logs the placement again with the new image.
            _loggedWhere = null;
        }

    }
}
