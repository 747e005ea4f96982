// Stand-in for the game's settings classes: GameSettings (the player's options, with its General and Graphics
// parts), ItemSettings (the items' tuning) and LayerSettings (the physics layers the items aim at).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player's options. All holds the ones in use.</summary>
public class GameSettings
{
    public static GameSettings All { get; set; } = new GameSettings();

    public GeneralSettings General { get; set; } = new GeneralSettings();
    public GraphicsSettings Graphics { get; set; } = new GraphicsSettings();

    public class GeneralSettings
    {
        /// <summary>How strongly the camera shakes, 0 (never) to 1 (full).</summary>
        public float ScreenshakeFactor { get; set; } = 1f;
    }

    public class GraphicsSettings
    {
        private int fieldOfView = 60;

        /// <summary>The flat screen's vertical field of view, in degrees.</summary>
        public int FieldOfView
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => fieldOfView;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => fieldOfView = value;
        }
    }
}

/// <summary>The items' tuning: aiming ranges, the railgun scope's zoom, lock-on and throw limits.</summary>
public class ItemSettings
{
    public float DuelingPistolMaxAimingDistance { get; set; } = 60f;
    public float ElephantGunMaxAimingDistance { get; set; } = 80f;
    public float RocketLauncherMaxAimingDistance { get; set; } = 100f;
    public float RailgunMaxAimingDistance { get; set; } = 200f;
    public float ThunderstormMaxAimingDistance { get; set; } = 60f;

    /// <summary>The railgun scope's field of view goes from the initial to the final one over the change duration.</summary>
    public float RailgunZoomInitialFov { get; set; } = 40f;
    public float RailgunZoomFinalFov { get; set; } = 15f;
    public float RailgunZoomFovChangeDuration { get; set; } = 0.5f;

    /// <summary>The rocket launcher locks on to targets within this angle of the view and this distance.</summary>
    public float RocketLauncherLockOnMaxAngle { get; set; } = 15f;
    public float RocketLauncherLockOnMaxDistance { get; set; } = 100f;

    /// <summary>A freeze bomb is thrown this many degrees above the view's forward.</summary>
    public float FreezeBombThrowPitch { get; set; } = 15f;
}

/// <summary>The physics layers each kind of aim hits.</summary>
public class LayerSettings
{
    // Every layer but Ignore Raycast (2).
    private const int AllButIgnoreRaycast = ~(1 << 2);

    public LayerMask GunHittablesMask { get; set; } = AllButIgnoreRaycast;
    public LayerMask RocketHittablesMask { get; set; } = AllButIgnoreRaycast;
    public LayerMask RailgunAimablesMask { get; set; } = AllButIgnoreRaycast;
    public LayerMask ThunderstormAimablesMask { get; set; } = AllButIgnoreRaycast;
}
