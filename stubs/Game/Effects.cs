// Stand-in for the game's screen effects: the colour overlay, the impact frame controller and the URP render
// features for flash frames, the CRT look, menu blur and the smoke bomb's stealth frame.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A full-screen coloured image the game fades in and out (to black between scenes, for example).</summary>
public class ColorOverlay : SingletonBehaviour<ColorOverlay>
{
    [SerializeField] private Image overlay;
    [SerializeField] private float alpha;

    public Image Overlay => overlay;

    protected override void Awake()
    {
        base.Awake();
        if (overlay == null)
        {
            overlay = GetComponent<Image>();
            if (overlay == null)
                overlay = gameObject.AddComponent<Image>();
            SetColorInternal(Color.black);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlpha(float alpha)
    {
        this.alpha = Mathf.Clamp01(alpha);
        Color color = overlay.color;
        color.a = this.alpha;
        overlay.color = color;
    }

    public void SetColor(Color color) => SetColorInternal(color);

    /// <summary>The colour's own alpha is replaced by the overlay's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetColorInternal(Color color)
    {
        color.a = alpha;
        overlay.color = color;
    }
}

/// <summary>Plays the game's impact frames (a held, high-contrast frame after a big hit); counts the ones played.</summary>
public class ImpactFrameController : SingletonBehaviour<ImpactFrameController>
{
    public int PlayedCount { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayImpactFrame() => PlayedCount++;
}

namespace Game.Rendering
{
    /// <summary>A screen effect's pass: sets the effect's global shader property for the camera it runs on.</summary>
    public sealed class ScreenEffectPass : UnityEngine.Rendering.Universal.ScriptableRenderPass
    {
        private readonly int propertyId;
        private readonly float value;

        public ScreenEffectPass(string property, float value)
        {
            Property = property;
            this.value = value;
            propertyId = Shader.PropertyToID(property);
            renderPassEvent = UnityEngine.Rendering.Universal.RenderPassEvent.AfterRenderingPostProcessing;
        }

        public string Property { get; }

        public override void Execute(UnityEngine.Rendering.ScriptableRenderContext context, ref UnityEngine.Rendering.Universal.RenderingData renderingData)
        {
            var cmd = new UnityEngine.Rendering.CommandBuffer { name = Property };
            cmd.SetGlobalFloat(propertyId, value);
            context.ExecuteCommandBuffer(cmd);
        }
    }
}

namespace Game.Rendering.FlashFrame
{
    using UnityEngine.Rendering.Universal;

    /// <summary>A white frame over the picture (the flash camera's flash); drawn while Enabled.</summary>
    public class FlashFrameFeature : ScriptableRendererFeature
    {
        public static bool Enabled { get; set; }

        private ScreenEffectPass pass;

        public override void Create() => pass = new ScreenEffectPass("_FlashFrameIntensity", 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (Enabled)
                renderer.EnqueuePass(pass);
        }
    }
}

namespace Game.Rendering.CRT
{
    using UnityEngine.Rendering.Universal;

    /// <summary>The CRT look (scanlines and curvature); drawn while Enabled.</summary>
    public class CRTFeature : ScriptableRendererFeature
    {
        public static bool Enabled { get; set; }

        private ScreenEffectPass pass;

        public override void Create() => pass = new ScreenEffectPass("_CRTStrength", 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (Enabled)
                renderer.EnqueuePass(pass);
        }
    }
}

namespace Game.Rendering.Blur
{
    using UnityEngine.Rendering.Universal;

    /// <summary>Blurs the picture behind the menus; drawn while Enabled.</summary>
    public class BlurFeature : ScriptableRendererFeature
    {
        public static bool Enabled { get; set; }

        private ScreenEffectPass pass;

        public override void Create() => pass = new ScreenEffectPass("_BlurRadius", 2f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (Enabled)
                renderer.EnqueuePass(pass);
        }
    }
}

namespace Game.Rendering.StealthFrame
{
    using UnityEngine.Rendering.Universal;

    /// <summary>The smoke bomb's frame around the screen while the local player is hidden; drawn while Enabled.</summary>
    public class StealthFrameFeature : ScriptableRendererFeature
    {
        public static bool Enabled { get; set; }

        private ScreenEffectPass pass;

        public override void Create() => pass = new ScreenEffectPass("_StealthFrameIntensity", 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (Enabled)
                renderer.EnqueuePass(pass);
        }
    }
}
