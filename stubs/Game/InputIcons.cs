// Stand-in for the game's input icon classes: InputIcon, InputIconCollection, InputIconsSet and InputIconsSets.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>The picture shown for one binding path: a sprite, and its name in the set's TMP sprite asset.</summary>
[Serializable]
public class InputIcon
{
    [SerializeField] private string bindingPath;
    [SerializeField] private string iconName;
    [SerializeField] private Sprite icon;

    public InputIcon(string bindingPath, string iconName, Sprite icon)
    {
        this.bindingPath = bindingPath;
        this.iconName = iconName;
        this.icon = icon;
    }

    public string BindingPath => bindingPath;
    public string IconName => iconName;
    public Sprite Icon => icon;
}

/// <summary>An asset listing the icons of one kind of device.</summary>
public class InputIconCollection : ScriptableObject
{
    [SerializeField] private InputIcon[] icons = Array.Empty<InputIcon>();

    public void SetIcons(params InputIcon[] newIcons) => icons = newIcons ?? Array.Empty<InputIcon>();

    public InputIcon GetIcon(string bindingPath)
    {
        foreach (InputIcon icon in icons)
        {
            if (icon != null && icon.BindingPath == bindingPath)
                return icon;
        }
        return null;
    }
}

/// <summary>A device's icons together with the TMP sprite asset their names are looked up in.</summary>
[Serializable]
public class InputIconsSet
{
    [SerializeField] private InputIconCollection icons;
    [SerializeField] private TMP_SpriteAsset spriteAsset;

    public InputIconsSet() { }

    public InputIconsSet(InputIconCollection icons, TMP_SpriteAsset spriteAsset)
    {
        this.icons = icons;
        this.spriteAsset = spriteAsset;
    }

    public InputIconCollection Icons => icons;
    public TMP_SpriteAsset SpriteAsset => spriteAsset;

    /// <summary>The TMP rich-text tag that draws the binding's icon, or null when the set has none for it.</summary>
    public string GetSpriteTag(string bindingPath)
    {
        InputIcon icon = icons != null ? icons.GetIcon(bindingPath) : null;
        if (icon == null || spriteAsset == null)
            return null;
        return $"<sprite=\"{spriteAsset.name}\" name=\"{icon.IconName}\">";
    }
}

/// <summary>The icon sets of every device type.</summary>
public class InputIconsSets : ScriptableObject
{
    private readonly Dictionary<InputManager.DeviceType, InputIconsSet> sets = new Dictionary<InputManager.DeviceType, InputIconsSet>();

    public void SetIconSet(InputManager.DeviceType deviceType, InputIconsSet set) => sets[deviceType] = set;

    public InputIconsSet GetIconSet(InputManager.DeviceType deviceType) =>
        sets.TryGetValue(deviceType, out InputIconsSet set) ? set : null;
}
