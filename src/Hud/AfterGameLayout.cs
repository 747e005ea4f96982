using System.Collections.Generic;
using HarmonyLib;

namespace SBGVR.Hud;

/// <summary>Runs world-space reticle placement and the aim line's drawing after the game's HUD layout</summary>
internal sealed class AfterGameLayout : IPostPostLateBUpdateCallback, IAnyBUpdateCallback
{
    /// <summary>The callback if registered</summary>
    private static AfterGameLayout _instance;

    /// <summary>Whether the callback order has been checked</summary>
    private static bool _checkedOrder;

    /// <summary>Whether the callback is registered</summary>
    internal static bool Registered => _instance is not null;

    /// <summary>Registers the late callback, logging a warning if it can't</summary>
    internal static void Register()
    {
        try
        {
            RegisterCallback();
        }

        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"World-space reticles: couldn't run after the game's HUD layout ({e.GetBaseException().Message}); placed in LateUpdate instead, which can trail the view by a frame.");
        }
    }

    /// <summary>
    /// Kept out of line so that a missing game type throws when this method is compiled, inside
    /// Register's try, rather than escaping it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterCallback()
    {
        // Registers at most once.
        if (_instance is not null)
            return;

        var callback = new AfterGameLayout();
        BUpdate.RegisterCallback(callback, BUpdateLoopType.PostPostLateBUpdate);
        // Set only after registration succeeds, so Registered stays false if it throws.
        _instance = callback;
    }

    /// <summary>Places the world-space reticles and draws the aim line, if they're active</summary>
    public void OnPostPostLateBUpdate()
    {
        // Checked once, on the first call, when the list is already filled.
        if (!_checkedOrder)
            CheckOrder();

        // Skips components that are missing or disabled.
        if (Reticles != null && Reticles.isActiveAndEnabled)
            Reticles.Place();

        if (Line != null && Line.isActiveAndEnabled)
            Line.Draw();
    }

    internal static WorldReticles Reticles;
    internal static AimLine Line;

    private void CheckOrder()
    {
        _checkedOrder = true;
        if (!Settings.DiagnosticsEnabled.Value)
            return;

        try
        {
            if (AccessTools.Field(typeof(BUpdate), "postPostLateUpdateCallbacks")?.GetValue(null) is not List<IPostPostLateBUpdateCallback> list)
                return;

            var index = list.IndexOf(this);
            // Index 0 is read as running last; any higher index means that many callbacks run
            // after this one.
            Plugin.Log.LogInfo(index == 0
                ? $"[diag] World-space reticles: placed after the game's HUD layout, last of {list.Count} late callbacks."
                : $"[diag] World-space reticles: {index} of {list.Count} late callbacks run after the reticles are placed.");
        }

        catch (System.Exception e)
        {
            Plugin.Log.LogInfo($"[diag] World-space reticles: couldn't check the late callback order: {e.GetBaseException().Message}");
        }
    }
}
