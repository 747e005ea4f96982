/*
 * While VR runs and the FullViewFades setting is on, the game's full-screen colour overlay and
 * main menu overlay are hidden and redrawn as two spheres centred on the view camera. Harmony
 * patches report each overlay change into static state shared with this component. SetActive
 * zeroes or restores the game's own overlay alphas when that state flips. Before each render,
 * OnBeforeRender passes the recorded colours and alphas to the spheres, which switch themselves
 * off when nearly transparent.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Uuvr;
using Uuvr.VrUi;

namespace SBGVR.Fades;

/// <summary>
/// While active, hides the game's colour overlay and main menu overlay and draws them instead as
/// two spheres around the view camera: the colour overlay over the UI, the menu overlay behind it.
/// The spheres are refreshed before each render.
/// </summary>
internal sealed class FullViewFade : MonoBehaviour
{
    /// <summary>
    /// The menu sphere sits one queue before the colour sphere, so when both show, the colour
    /// overlay covers the menu tint.
    /// </summary>
    private const int BehindUiQueue = 4999;
    private const int OverUiQueue = 5000;

    // Sorting orders the over-UI sphere is drawn after the screen UI.
    private const int OverUiOrdersAfterScreen = 1;

    private static readonly AccessTools.FieldRef<ColorOverlay, Image> OverlayImage = AccessTools.FieldRefAccess<ColorOverlay, Image>("overlay");
    /// <summary>
    /// The overlay keeps its intended alpha in this field, apart from the image colour, so the
    /// alpha can be restored after the image alpha was forced to zero.
    /// </summary>
    private static readonly AccessTools.FieldRef<ColorOverlay, float> OverlayAlpha = AccessTools.FieldRefAccess<ColorOverlay, float>("alpha");
    private static readonly AccessTools.FieldRef<MainMenuBackgroundHandler, CanvasGroup> MenuOverlayGroup =
        AccessTools.FieldRefAccess<MainMenuBackgroundHandler, CanvasGroup>("overlayCanvasGroup");

    private static ColorOverlay _colorOverlay;
    private static MainMenuBackgroundHandler _menu;
    /// <summary>
    /// The last alpha the menu asked for, recorded even while its setter is skipped, so that
    /// deactivating can restore it.
    /// </summary>
    private static float _menuAlpha;
    private static bool _active;

    private FadeSphere _over;
    private FadeSphere _behind;

    internal static bool Active => _active;

    private void Awake()
    {
        // Both spheres are parented to this object and start inactive until Show gets a visible
        // alpha.
        _over = new FadeSphere("SBGVR fade (over UI)", OverUiQueue, OverUiOrdersAfterScreen, transform);
        _behind = new FadeSphere("SBGVR fade (behind UI)", BehindUiQueue, 0, transform);
    }

    private void OnEnable()
    {
        Application.onBeforeRender += OnBeforeRender;
        VrState.Changed += OnVrChanged;
        Settings.FullViewFades.SettingChanged += OnSettingChanged;
        // Evaluated on enable, so the state matches VR and the setting without waiting for either
        // event.
        SetActive(VrState.IsRunning && Settings.FullViewFades.Value);
    }

    private void OnDisable()
    {
        Application.onBeforeRender -= OnBeforeRender;
        VrState.Changed -= OnVrChanged;
        Settings.FullViewFades.SettingChanged -= OnSettingChanged;
        // Disabling restores the game's own overlays.
        SetActive(false);
    }

    private void OnVrChanged(bool running)
    {
        SetActive(running && Settings.FullViewFades.Value);
    }

    private void OnSettingChanged(object sender, System.EventArgs e)
    {
        SetActive(VrState.IsRunning && Settings.FullViewFades.Value);
    }

    private static void SetActive(bool active)
    {
        // Overlays are touched only on a transition, so repeated calls with the same value do
        // nothing.
        if (_active == active)
        {
            return;
        }

        _active = active;

        // Hide the game's own overlays while the spheres draw them, and restore them otherwise.
        if (_colorOverlay == null && SingletonBehaviour<ColorOverlay>.HasInstance)
        {
            // Fetched lazily, because the colour overlay patches may not have run yet.
            _colorOverlay = SingletonBehaviour<ColorOverlay>.Instance;
        }

        if (_colorOverlay != null)
        {
            // Reuses ColorOverlayChanged, which reads the _active value just set to zero or
            // restore the image alpha.
            ColorOverlayChanged(_colorOverlay);
        }

        // The menu handler is known only after its alpha setter has passed through the prefix at
        // least once.
        if (_menu != null)
        {
            var group = MenuOverlayGroup(_menu);
            if (group != null)
            {
                group.alpha = active ? 0f : _menuAlpha;
            }
        }
    }

    /// <summary>
    /// Runs after the game's SetAlpha and SetColorInternal, so whatever alpha the game just wrote
    /// is overwritten again while active. For example, a fade to 0.6 keeps the image alpha at 0,
    /// and the 0.6 in the field drives the sphere.
    /// </summary>
    internal static void ColorOverlayChanged(ColorOverlay overlay)
    {
        _colorOverlay = overlay;

        var image = OverlayImage(overlay);
        if (image == null)
        {
            return;
        }

        var color = image.color;
        color.a = _active ? 0f : OverlayAlpha(overlay);
        image.color = color;
    }

    /// <summary>Records the menu overlay's alpha; while active, keeps the menu's own overlay
    /// hidden and skips the original setter.</summary>
    internal static bool MenuOverlayChanged(MainMenuBackgroundHandler menu, float alpha)
    {
        // The return value is the Harmony prefix result: true runs the game's setter and false
        // skips it.
        _menu = menu;
        _menuAlpha = alpha;

        if (!_active)
        {
            return true;
        }

        var group = MenuOverlayGroup(menu);
        if (group != null)
        {
            group.alpha = 0f;
        }

        return false;
    }

    private void OnBeforeRender()
    {
        // The spheres are centred on the view camera.
        var camera = VrState.ViewCamera();

        // An alpha of zero makes Show hide a sphere, so when inactive or without a camera both
        // spheres are turned off.
        var overAlpha = 0f;
        var overColor = Color.black;
        var behindAlpha = 0f;
        var behindColor = Color.black;
        if (_active && camera != null)
        {
            // A disabled overlay adds nothing, even if its alpha field is still non-zero.
            if (_colorOverlay != null && _colorOverlay.gameObject.activeInHierarchy)
            {
                // The alpha comes from the field, because the image alpha is zero while active;
                // Show replaces the colour's alpha anyway.
                overAlpha = OverlayAlpha(_colorOverlay);
                var image = OverlayImage(_colorOverlay);
                if (image != null)
                {
                    overColor = image.color;
                }
            }

            // The menu overlay is drawn behind the UI, tinted by its first graphic.
            if (_menu != null && _menu.isActiveAndEnabled)
            {
                behindAlpha = _menuAlpha;
                var group = MenuOverlayGroup(_menu);
                var graphic = group != null ? group.GetComponentInChildren<Graphic>(true) : null;
                if (graphic != null)
                {
                    behindColor = graphic.color;
                    // The effective alpha is group alpha times graphic alpha, for example 0.5 ×
                    // 0.8 = 0.4.
                    behindAlpha *= graphic.color.a;
                }
            }
        }

        // Called every frame, even when inactive, so that spheres left visible get hidden.
        _over.Show(camera, overColor, overAlpha);
        _behind.Show(camera, behindColor, behindAlpha);
    }

    /// <summary>
    /// A sphere around the camera drawn with the default canvas material, tinted with a fade's
    /// colour and always passing the depth test.
    /// </summary>
    private sealed class FadeSphere
    {
        private readonly GameObject _object;
        private readonly Renderer _renderer;
        private readonly Material _material;

        internal FadeSphere(string name, int renderQueue, int ordersAfterScreen, Transform parent)
        {
            _object = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _object.name = name;
            _object.hideFlags = HideFlags.HideAndDontSave;

            var collider = _object.GetComponent<Collider>();
            // The primitive's collider is removed so the sphere takes no part in physics or
            // raycasts.
            Destroy(collider);

            _object.transform.SetParent(parent, false);

            _renderer = _object.GetComponent<Renderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // The over-UI sphere passes 1 and the behind sphere 0 as its sorting offset relative
            // to the screen UI.
            UiSorting.DrawLast(_renderer, ordersAfterScreen);

            _material = new Material(Canvas.GetDefaultCanvasMaterial())
            {
                name = name,
                renderQueue = renderQueue
            };
            // The depth test always passes, so scene geometry inside the sphere cannot hide the
            // fade.
            _material.SetInt(Rendering.GuiZTest.Id, (int)CompareFunction.Always);
            _renderer.sharedMaterial = _material;

            _object.SetActive(false);
        }

        internal void Show(Camera camera, Color color, float alpha)
        {
            // Near-zero alphas count as off, which avoids drawing an invisible sphere.
            if (camera == null || alpha <= 0.001f)
            {
                if (_object.activeSelf)
                {
                    _object.SetActive(false);
                }
                return;
            }

            color.a = Mathf.Clamp01(alpha);
            _material.color = color;

            // The layer is set again on every call, so the sphere stays on the layer the helper
            // currently returns.
            _object.layer = LayerHelper.GetVrUiLayer();
            // The unit primitive sphere has a diameter of 1, hence the doubled scale. For a near
            // plane of 0.3 the radius is 0.6 and the scale 1.2, keeping the sphere beyond the near
            // plane.
            var radius = Mathf.Max(0.35f, camera.nearClipPlane * 2f);
            _object.transform.position = camera.transform.position;
            _object.transform.localScale = Vector3.one * (radius * 2f);

            // Kept active only while a fade is showing.
            if (!_object.activeSelf)
            {
                _object.SetActive(true);
            }
        }
    }
}

/// <summary>
/// Harmony hooks that forward every change the game makes to either overlay into FullViewFade.
/// </summary>
[HarmonyPatch]
internal static class FullViewFadePatches
{
    [HarmonyPatch(typeof(ColorOverlay), nameof(ColorOverlay.SetAlpha))]
    [HarmonyPostfix]
    private static void ColorOverlaySetAlpha(ColorOverlay __instance)
    {
        FullViewFade.ColorOverlayChanged(__instance);
    }

    [HarmonyPatch(typeof(ColorOverlay), "SetColorInternal")]
    [HarmonyPostfix]
    private static void ColorOverlaySetColor(ColorOverlay __instance)
    {
        FullViewFade.ColorOverlayChanged(__instance);
    }

    /// <summary>
    /// As a prefix, this lets FullViewFade skip the menu's own setter while the spheres are active.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuBackgroundHandler), "SetOverlayCanvasAlpha")]
    [HarmonyPrefix]
    private static bool MenuSetOverlayCanvasAlpha(MainMenuBackgroundHandler __instance, float alpha)
    {
        return FullViewFade.MenuOverlayChanged(__instance, alpha);
    }
}
