// Stand-in for the game's menu classes: the main and pause menus, the settings menu and its slider option, the main
// menu's background overlay and its sliding camera scenario.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The main menu; it has an instance while it is up.</summary>
public class MainMenu : SingletonBehaviour<MainMenu> { }

/// <summary>The pause menu; the game is paused while one is enabled.</summary>
public class PauseMenu : MonoBehaviour
{
    private static PauseMenu open;

    public static bool IsPaused => open != null;

    private void OnEnable() => open = this;

    private void OnDisable()
    {
        if (open == this)
            open = null;
    }
}

/// <summary>A labelled slider in a menu: moving it calls the handler its menu gave it.</summary>
public class SliderOption : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameLabel;
    [SerializeField] private TextMeshProUGUI valueLabel;
    [SerializeField] private Slider slider;
    private Action onChanged;

    public Slider Slider => slider;
    public string NameText => nameLabel.text;
    public string ValueText => valueLabel.text;

    private void Awake()
    {
        if (nameLabel == null)
            nameLabel = HudLayout.Child<TextMeshProUGUI>(this, "Name");
        if (valueLabel == null)
            valueLabel = HudLayout.Child<TextMeshProUGUI>(this, "Value");
        if (slider == null)
            slider = HudLayout.Child<Slider>(this, "Slider");
        slider.onValueChanged.AddListener(_ => onChanged?.Invoke());
    }

    public void Initialize(string name, Action onChanged)
    {
        nameLabel.text = name;
        this.onChanged = onChanged;
    }

    public void SetLimits(float min, float max)
    {
        slider.minValue = min;
        slider.maxValue = max;
    }

    public void SetValueText(string text) => valueLabel.text = text;
}

/// <summary>The settings menu's Field of View slider, bound to the game's graphics settings.</summary>
public class SettingsMenu : MonoBehaviour
{
    public SliderOption fieldOfView;

    private void Awake()
    {
        if (fieldOfView == null)
            fieldOfView = HudLayout.Child<SliderOption>(this, "Field of View");
        fieldOfView.SetLimits(45f, 90f);
        fieldOfView.Slider.wholeNumbers = true;
        fieldOfView.Initialize("Field of View", OnFieldOfViewChanged);
    }

    /// <summary>Shows the settings' current values each time the menu opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        int fov = GameSettings.All?.Graphics?.FieldOfView ?? 60;
        fieldOfView.Slider.SetValueWithoutNotify(fov);
        fieldOfView.SetValueText($"{fov}°");
    }

    private void OnFieldOfViewChanged()
    {
        int fov = Mathf.RoundToInt(fieldOfView.Slider.value);
        if (GameSettings.All?.Graphics != null)
            GameSettings.All.Graphics.FieldOfView = fov;
        fieldOfView.SetValueText($"{fov}°");
    }
}

/// <summary>The main menu's full-screen overlay, faded through a canvas group that holds its image.</summary>
public class MainMenuBackgroundHandler : MonoBehaviour
{
    [SerializeField] private CanvasGroup overlayCanvasGroup;
    /// <summary>The alpha the menu last gave its overlay; each fade starts from it.</summary>
    private float overlayAlpha;
    private float fadeFrom;
    private float fadeTo;
    private float fadeDuration;
    private float fadeElapsed;
    private bool fading;

    public CanvasGroup OverlayCanvasGroup => overlayCanvasGroup;

    private void Awake()
    {
        if (overlayCanvasGroup != null)
            return;
        overlayCanvasGroup = HudLayout.Child<CanvasGroup>(this, "Overlay");
        overlayCanvasGroup.gameObject.AddComponent<Image>().color = Color.black;
        overlayCanvasGroup.alpha = 0f;
    }

    /// <summary>Fades the overlay to <paramref name="alpha"/> over <paramref name="duration"/> seconds (at once for 0).</summary>
    public void FadeOverlay(float alpha, float duration)
    {
        fadeFrom = overlayAlpha;
        fadeTo = alpha;
        fadeDuration = duration;
        fadeElapsed = 0f;
        fading = duration > 0f;
        if (!fading)
            SetOverlayCanvasAlpha(overlayAlpha = alpha);
    }

    private void Update()
    {
        if (!fading)
            return;
        fadeElapsed += Time.deltaTime;
        fading = fadeElapsed < fadeDuration;
        SetOverlayCanvasAlpha(overlayAlpha = Mathf.Lerp(fadeFrom, fadeTo, fadeElapsed / fadeDuration));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetOverlayCanvasAlpha(float alpha)
    {
        overlayCanvasGroup.alpha = alpha;
    }
}

/// <summary>The main menu's scene: its camera slides back and forth between two points, easing at each end.</summary>
public class MainMenuScenario : MonoBehaviour
{
    private const float SlideSeconds = 20f;

    [SerializeField] private Transform cameraTransform;
    [SerializeField] private Transform cameraPointA;
    [SerializeField] private Transform cameraPointB;

    public Transform CameraTransform => cameraTransform;

    public void Initialize(Transform camera, Transform pointA, Transform pointB)
    {
        cameraTransform = camera;
        cameraPointA = pointA;
        cameraPointB = pointB;
    }

    private void Update()
    {
        if (cameraTransform == null || cameraPointA == null || cameraPointB == null)
            return;
        float t = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(Time.time / SlideSeconds, 1f));
        cameraTransform.SetPositionAndRotation(
            Vector3.Lerp(cameraPointA.position, cameraPointB.position, t),
            Quaternion.Slerp(cameraPointA.rotation, cameraPointB.rotation, t));
    }
}
