using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace SBGVR.View;

/// In VR the settings menu's Field of View slider drives the CameraDistance setting
/// instead. While VR runs the slider is re-limited to the distance range and its label
/// reads "Camera Distance". Outside VR everything belongs to the game again.
internal sealed class CameraDistanceSlider : MonoBehaviour
{
	private const string Label = "Camera Distance";
	/// <summary>
	/// One slider unit is 5 percent, so the range of 10 to 35 units shows 50% to 175% and stores a
	/// distance of 0.5 to 1.75.
	/// </summary>
	private const int PercentPerUnit = 5;
	private const int MinUnits = 10;
	private const int MaxUnits = 35;

	private static readonly AccessTools.FieldRef<SliderOption, Action> OnChanged =
		AccessTools.FieldRefAccess<SliderOption, Action>("onChanged");
	private static readonly AccessTools.FieldRef<SliderOption, TextMeshProUGUI> NameLabel =
		AccessTools.FieldRefAccess<SliderOption, TextMeshProUGUI>("nameLabel");

	/// Settings menus whose FOV slider may be borrowed; they are checked from LateUpdate.
	private static readonly List<SettingsMenu> Menus = new();

	/// Menus whose slider is currently Camera Distance.
	private static readonly Dictionary<SliderOption, Distance> InDistanceMode = new();

	internal static void Register(SettingsMenu menu)
	{
		if (menu != null && !Menus.Contains(menu)) Menus.Add(menu);
	}

	private sealed class Distance
	{
		/// The handler the game registered.
		internal Action GameAction;
		/// The slider's own name, for handing it back.
		internal string GameLabel;
		/// Our handler; Applying guards it while we move the value.
		internal Action Action;
		internal bool Applying;
	}

	private void LateUpdate()
	{
		// The loop runs backwards so that RemoveAt does not skip the entry after a destroyed menu.
		for (var i = Menus.Count - 1; i >= 0; i--)
		{
			var menu = Menus[i];
			if (menu == null)
			{
				Menus.RemoveAt(i);
				continue;
			}
			if (!menu.isActiveAndEnabled) continue;
			var option = menu.fieldOfView;
			if (option == null || option.Slider == null) continue;
			var inMode = InDistanceMode.TryGetValue(option, out var distance);

			if (VrState.IsRunning)
			{
				if (!inMode)
				{
					// Only once the game has registered its own handler.
					if (OnChanged(option) != null) EnterDistanceMode(option);
				}
				else Keep(option, distance);
			}
			else if (inMode) EnterFovMode(option, distance);
		}
		// Options destroyed while in distance mode are swept out.
		if (InDistanceMode.Count > Menus.Count)
		{
			var stale = new List<SliderOption>();
			// Stale keys are collected first, because removing from the dictionary during the
			// foreach would throw.
			foreach (var option in InDistanceMode.Keys) if (option == null) stale.Add(option);
			foreach (var option in stale) InDistanceMode.Remove(option);
		}
	}

	private static void EnterDistanceMode(SliderOption option)
	{
		var nameLabel = NameLabel(option);
		var distance = new Distance
		{
			GameAction = OnChanged(option),
			GameLabel = nameLabel != null ? nameLabel.text : null
		};
		// The closure captures this option and its own Distance, so each slider's handler guards
		// and updates only itself.
		distance.Action = () => DistanceChanged(option, distance);
		InDistanceMode[option] = distance;
		// Applying is raised before the handler is swapped in and the limits and value change.
		// Anything fired meanwhile then writes nothing to CameraDistance.
		distance.Applying = true;
		try
		{
			OnChanged(option) = distance.Action;
			var slider = option.Slider;
			slider.wholeNumbers = true;
			slider.minValue = MinUnits;
			slider.maxValue = MaxUnits;
			slider.SetValueWithoutNotify(UnitsOf(Settings.CameraDistance.Value));
			option.SetValueText(PercentText(slider.value));
			if (nameLabel != null) nameLabel.text = Label;
		}
		finally
		{
			distance.Applying = false;
		}
		if (Settings.DiagnosticsEnabled.Value)
			Plugin.Log.LogInfo($"[diag] Camera distance: the settings menu's Field of View "
				+ $"slider is Camera Distance ({PercentText(option.Slider.value)}) while VR runs.");
	}

	private static void Keep(SliderOption option, Distance distance)
	{
		// Re-applied: whatever rewrote the option's name, value or value text is overruled. The
		// game's label is saved before it is replaced.
		var nameLabel = NameLabel(option);
		if (nameLabel != null && nameLabel.text != Label)
		{
			distance.GameLabel = nameLabel.text;
			nameLabel.text = Label;
		}
		var wanted = UnitsOf(Settings.CameraDistance.Value);
		// The value is rewritten only when the setting has moved away from what the slider shows,
		// for example when it was changed elsewhere.
		if (!Mathf.Approximately(option.Slider.value, wanted))
		{
			distance.Applying = true;
			try
			{
				option.Slider.SetValueWithoutNotify(wanted);
			}
			finally
			{
				distance.Applying = false;
			}
		}
		// The text is rewritten every time, because a rewrite clamped to the current value still
		// replaces the text.
		option.SetValueText(PercentText(wanted));
	}

	private static void EnterFovMode(SliderOption option, Distance distance)
	{
		// The entry is removed first so that the next LateUpdate cannot Keep this option again.
		InDistanceMode.Remove(option);
		// The field of view falls back to 60 while the game's graphics settings are unavailable.
		var fieldOfView = GameSettings.All?.Graphics?.FieldOfView ?? 60;
		distance.Applying = true;
		try
		{
			var slider = option.Slider;
			option.SetLimits(45f, 90f);
			slider.SetValueWithoutNotify(fieldOfView);
			// The game's handler returns only after the value was set without notify, so restoring
			// the slider does not trigger a field-of-view change.
			OnChanged(option) = distance.GameAction;
			option.SetValueText(string.Format("{0}°", fieldOfView));
			RestoreLabel(option, distance.GameLabel);
		}
		finally
		{
			distance.Applying = false;
		}
	}

	private static void RestoreLabel(SliderOption option, string gameLabel)
	{
		var nameLabel = NameLabel(option);
		if (nameLabel == null) return;
		// The localized label is refreshed first; if the name is still ours, the saved
		// one is put back.
		var localize = nameLabel.GetComponent<LocalizeStringEvent>();
		if (localize != null) localize.RefreshString();
		// The saved name is used only if the localized refresh left our label in place. A null
		// saved name leaves the label as it is.
		if (nameLabel.text == Label && gameLabel != null) nameLabel.text = gameLabel;
	}

	/// Stores the slider's whole units as the camera distance and shows them as a percentage.
	private static void DistanceChanged(SliderOption option, Distance distance)
	{
		if (distance.Applying) return;
		// Slider units are rounded and clamped, for example 23 units becomes 23 × 5 / 100 = 1.15.
		var units = Mathf.Clamp(Mathf.Round(option.Slider.value), MinUnits, MaxUnits);
		Settings.CameraDistance.Value = units * PercentPerUnit / 100f;
		option.SetValueText(PercentText(units));
	}

	/// <summary>
	/// Distance converts to whole units, for example 1.07 → 21.4 → 21, and 3.0 → 60 → clamped to
	/// 35.
	/// </summary>
	private static float UnitsOf(float distance) =>
		Mathf.Clamp(Mathf.Round(distance * 100f / PercentPerUnit), MinUnits, MaxUnits);

	/// <summary>
	/// Units convert to percent text, for example 21 units gives "105%".
	/// </summary>
	private static string PercentText(float units) =>
		$"{Mathf.RoundToInt(units * PercentPerUnit)}%";
}

[HarmonyPatch]
internal static class CameraDistanceSliderPatches
{
	[HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.OnEnable))]
	[HarmonyPostfix]
	private static void MenuOpened(SettingsMenu __instance) => CameraDistanceSlider.Register(__instance);
}
