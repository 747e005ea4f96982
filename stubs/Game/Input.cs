// Stand-in for the game's input classes: InputManager (which kind of device the player is using, and the button
// prompt icons for it), PlayerInput and GameControls (the game's input actions).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Follows the device the player uses: a gamepad with any input becomes the current device, and a key pressed on the
/// keyboard takes it back. On each switch the icon set for the new device type becomes current and
/// SwitchedInputDeviceType is raised.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class InputManager : MonoBehaviour
{
    public enum DeviceType
    {
        KeyboardMouse,
        GenericGamepad,
    }

    /// <summary>How far a stick must be pushed to count as input.</summary>
    private const float StickDeadZone = 0.2f;

    private static InputIconsSets iconSets;
    private static InputIconsSet currentDeviceIconSet;

    public static event Action SwitchedInputDeviceType;

    public static bool UsingGamepad { get; private set; }

    /// <summary>The gamepad used last, until it is removed.</summary>
    public static Gamepad CurrentGamepad { get; private set; }

    public static DeviceType CurrentDeviceType { get; private set; }

    /// <summary>The icon sets of every device type; empty until filled.</summary>
    public static InputIconsSets IconSets => iconSets;

    public static InputIconsSet CurrentDeviceIconSet => currentDeviceIconSet;

    private void Awake()
    {
        if (iconSets == null)
            iconSets = ScriptableObject.CreateInstance<InputIconsSets>();
        RefreshCurrentDeviceType();
    }

    private void Update()
    {
        if (CurrentGamepad != null && !CurrentGamepad.added)
        {
            CurrentGamepad = null;
            if (UsingGamepad)
                Switch(false, null);
        }
        foreach (Gamepad gamepad in Gamepad.all)
        {
            if (!gamepad.enabled || !HasInput(gamepad))
                continue;
            if (!UsingGamepad || CurrentGamepad != gamepad)
                Switch(true, gamepad);
            return;
        }
        if (UsingGamepad && Keyboard.current != null && AnyKeyPressed(Keyboard.current))
            Switch(false, CurrentGamepad);
    }

    private static void Switch(bool usingGamepad, Gamepad gamepad)
    {
        UsingGamepad = usingGamepad;
        CurrentGamepad = gamepad;
        RefreshCurrentDeviceType();
    }

    /// <summary>Sets the device type from the device in use and makes its icon set current, raising
    /// SwitchedInputDeviceType when either changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshCurrentDeviceType()
    {
        DeviceType type = UsingGamepad ? DeviceType.GenericGamepad : DeviceType.KeyboardMouse;
        InputIconsSet set = iconSets != null ? iconSets.GetIconSet(type) : null;
        bool changed = type != CurrentDeviceType || set != currentDeviceIconSet;
        CurrentDeviceType = type;
        currentDeviceIconSet = set;
        if (changed)
            SwitchedInputDeviceType?.Invoke();
    }

    private static bool HasInput(Gamepad gamepad)
    {
        foreach (InputControl control in gamepad.allControls)
        {
            if (control is ButtonControl button && button.isPressed)
                return true;
            if (control is Vector2Control stick && stick.ReadValue().magnitude > StickDeadZone)
                return true;
        }
        return false;
    }

    private static bool AnyKeyPressed(Keyboard keyboard)
    {
        foreach (KeyControl key in keyboard.allKeys)
        {
            if (key.wasPressedThisFrame)
                return true;
        }
        return false;
    }
}

/// <summary>The player's input: the game's actions, enabled.</summary>
public static class PlayerInput
{
    private static GameControls controls;

    public static GameControls Controls
    {
        get
        {
            if (controls == null)
            {
                controls = new GameControls();
                controls.Enable();
            }
            return controls;
        }
    }
}

/// <summary>The game's input actions, by map: Camera.Look turns the camera, Gameplay.Move walks.</summary>
public class GameControls
{
    public GameControls()
    {
        var look = new InputAction("Look", InputActionType.Value, "<Gamepad>/rightStick");
        look.AddBinding("<Mouse>/delta");
        Camera = new CameraActions(look);
        Gameplay = new GameplayActions(new InputAction("Move", InputActionType.Value, "<Gamepad>/leftStick"));
    }

    public CameraActions Camera { get; }
    public GameplayActions Gameplay { get; }

    public void Enable()
    {
        Camera.Look.Enable();
        Gameplay.Move.Enable();
    }

    public readonly struct CameraActions
    {
        public CameraActions(InputAction look) => Look = look;

        public InputAction Look { get; }
    }

    public readonly struct GameplayActions
    {
        public GameplayActions(InputAction move) => Move = move;

        public InputAction Move { get; }
    }
}
