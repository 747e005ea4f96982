/*
 * Both LateUpdate and the Harmony postfix on InputManager.RefreshCurrentDeviceType call Refresh,
 * and RefreshSet then decides whether InputManager's current icon set should be one of the two
 * cached Quest sets or the game's own set. The Quest sets are built the first time they are
 * needed, through GetSet and BuildSet. The first build also runs LoadIcons, which creates the one
 * sprite asset and sprite dictionary that both sets share. All state is static, so the component's
 * OnEnable and OnDisable only flip a shared flag and hook TMP's sprite-asset lookup. After a
 * failure, Refresh keeps running only while a Quest set exists, so that it can be swapped back
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using SBGVR.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace SBGVR.Hud
{
    // VR: shows Meta Quest Touch pictures in place of the game's gamepad button prompts.
    // While VR is running and the Touch controllers are in use, the game's current icon set
    // is swapped for a copy of its gamepad set. In that copy, every gamepad binding found in
    // <see cref="Layout"/> (or <see cref="MirroredLayout"/> with MirrorButtons on) points at
    // a sprite cut from this mod's own atlas (<c>meta-button-prompts.png</c>). The copy is
    // served under its own TMP sprite asset (<see cref="SpriteAssetName"/>), which falls back
    // to the game's asset for anything not in the atlas. Otherwise the game's own set for the
    // current device type is put back. Re-applied every LateUpdate, because the game
    // rebuilds its icon sets on its own. Any failure leaves the game's prompts as they are.
    internal sealed class MetaButtonPrompts : MonoBehaviour
    {
        private const string ImageResource = "SBGVR.meta-button-prompts.png";
        internal const string SpriteAssetName = "SBGVR Meta Quest Touch";
        private const int Cell = 128;
        private const int Columns = 8;
        /// <summary>
        /// Every sprite character is given this same code point, so the characters differ only by
        /// their glyph names.
        /// </summary>
        private const uint SpriteCharacterUnicode = 65534;

        /// <summary>
        /// True while a MetaButtonPrompts component is enabled; static so the Harmony postfix,
        /// which has no instance, sees it too.
        /// </summary>
        private static bool _enabled;
        /// <summary>
        /// Latched once set and never cleared here: no further set is built, and RefreshSet stops
        /// asking for one.
        /// </summary>
        private static bool _failed;
        private static Texture2D _atlas;
        /// <summary>
        /// Keyed by glyph name from GlyphNames and filled by LoadIcons; BuildSet looks layout
        /// values up here.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;
        private static TMP_SpriteAsset _spriteAsset;
        /// <summary>
        /// Built on first need and then reused; the mirrored set is separate, but both point at
        /// _spriteAsset.
        /// </summary>
        private static InputIconsSet _set;
        private static InputIconsSet _mirroredSet;

        private void OnEnable()
        {
            _enabled = true;
            // Sprite asset lookups by name go through here, so prompts naming our asset find it.
            TMP_Text.OnSpriteAssetRequest += FindSpriteAsset;
        }

        private void OnDisable()
        {
            _enabled = false;
            // With _enabled cleared, this call puts the game's set back if ours is current, and it
            // does so before the lookup hook is removed.
            Refresh();
            TMP_Text.OnSpriteAssetRequest -= FindSpriteAsset;
        }

        private void LateUpdate() => Refresh();

        internal static void Refresh()
        {
            // After a failure with nothing built there is nothing to undo, so no work is done; if
            // a Quest set exists, RefreshSet still runs to swap it out.
            if (_failed && _set == null && _mirroredSet == null) return;
            try
            {
                RefreshSet();
            }
            catch (Exception e)
            {
                // Only the first error is logged; later exceptions are dropped silently.
                if (_failed) return;
                _failed = true;
                Plugin.Log.LogError($"[FAILED] Meta Quest button prompts: {e.GetBaseException().Message}. The game's own button prompts stay.");
            }
        }

        private static void RefreshSet()
        {
            // Covers the reflection lookups in Game having found nothing.
            if (Game.CurrentSetField == null || Game.IconSetsField == null) return;
            if (!(Game.CurrentSetField.GetValue(null) is InputIconsSet current)) return;
            // MirrorButtons is read on every call, so changing it switches sets on the next
            // refresh. A build failure makes GetSet return null, which falls through to the
            // restore branch.
            InputIconsSet want = _enabled && !_failed && VrState.IsRunning && MotionControls.InUse && MotionControls.TouchControllers
                ? GetSet(Settings.MirrorButtons.Value) : null;
            if (want != null)
            {
                // Compared by reference, so Switch, its log line and the prompt event fire only
                // when the set really changes, not every frame.
                if (current != want) Switch(want, "Meta Quest Touch");
            }
            else if (current == _set || current == _mirroredSet)
            {
                InputIconsSets sets = Game.IconSetsField.GetValue(null) as InputIconsSets;
                // Restores the game's set only when one of ours is current; a set the game chose
                // itself is left alone.
                Switch(sets != null ? sets.GetIconSet(InputManager.CurrentDeviceType) : null, "the game's");
            }
        }

        // Sets 'currentDeviceIconSet', then raises 'SwitchedInputDeviceType' so the shown
        // prompts refresh.
        private static void Switch(InputIconsSet set, string which)
        {
            if (set == null) return;
            Game.CurrentSetField.SetValue(null, set);
            Plugin.Log.LogInfo($"Button prompts: showing {which} icons.");
            // A throwing prompt handler is logged as a warning here and does not reach Refresh, so
            // it never sets _failed.
            try { (Game.SwitchedField?.GetValue(null) as Action)?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Button prompts: a prompt couldn't refresh: {e.GetBaseException().Message}"); }
        }

        /// <summary>
        /// For any other name it answers null.
        /// </summary>
        private static TMP_SpriteAsset FindSpriteAsset(int hashCode, string name) => name == SpriteAssetName ? _spriteAsset : null;

        private static InputIconsSet GetSet(bool mirrored)
        {
            InputIconsSet set = mirrored ? _mirroredSet : _set;
            if (set != null) return set;
            // On failure nothing is cached and _failed is set, so RefreshSet's condition keeps the
            // want set null from then on.
            try { set = BuildSet(mirrored ? MirroredLayout : Layout, mirrored); }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"[FAILED] Meta Quest button prompts: {e.GetBaseException().Message}. The game's own button prompts stay.");
                return null;
            }
            if (mirrored) _mirroredSet = set;
            else _set = set;
            return set;
        }

        // A copy of the game's gamepad icon set with every binding in the layout pointing at
        // its Quest sprite.
        private static InputIconsSet BuildSet(Dictionary<string, string> layout, bool mirrored)
        {
            InputIconsSets sets = Game.IconSetsField.GetValue(null) as InputIconsSets;
            // Always copies the generic gamepad set, whatever device type is current.
            InputIconsSet source = sets != null ? sets.GetIconSet(InputManager.DeviceType.GenericGamepad) : null;
            if (source == null || Game.SetIcons(source) == null || Game.SetSpriteAsset(source) == null)
                throw new InvalidOperationException("the game's gamepad icons weren't found");
            // Needs the game's asset for its material, glyph metrics and fallback; only the first
            // call builds anything.
            LoadIcons(Game.SetSpriteAsset(source));
            // All edits below go to this instantiated collection, which is named and hidden so it
            // is never saved.
            InputIconCollection icons = UnityEngine.Object.Instantiate(Game.SetIcons(source));
            icons.name = SpriteAssetName + (mirrored ? " icons (mirrored)" : " icons");
            icons.hideFlags = HideFlags.HideAndDontSave;
            var replaced = 0;
            foreach (InputIcon icon in Game.CollectionIcons(icons))
            {
                if (icon == null || Game.IconBindingPath(icon) == null)
                    continue;
                // Bindings missing from the layout keep the game's sprite and name, which still
                // resolve through the fallback asset.
                if (!layout.TryGetValue(Game.IconBindingPath(icon), out var glyph))
                    continue;
                // Every layout value must be an entry in GlyphNames; otherwise this indexer
                // throws, and GetSet turns that into a failure.
                Game.IconSprite(icon) = _sprites[glyph];
                Game.IconName(icon) = glyph;
                replaced++;
            }
            var result = new InputIconsSet();
            Game.SetIcons(result) = icons;
            Game.SetSpriteAsset(result) = _spriteAsset;
            Plugin.Log.LogInfo($"[ok] Meta Quest button prompts{(mirrored ? " (MirrorButtons)" : "")}: " +
                $"{replaced} of {Game.CollectionIcons(icons).Length} gamepad icons replaced.");
            return result;
        }

        // The sprite asset: the game's material on the atlas texture, one sprite per glyph
        // with the game's own glyph metrics and scale, and the game's asset as fallback.
        // Created once.
        private static void LoadIcons(TMP_SpriteAsset gameAsset)
        {
            if (_spriteAsset != null) return;
            _atlas = LoadAtlas();
            _sprites = new Dictionary<string, Sprite>();
            // Borrowing the first game glyph's metrics and scale makes the Quest sprites sit and
            // size like the game's; the literal values apply only if the game's table is empty.
            TMP_SpriteGlyph sample = gameAsset.spriteGlyphTable.Count > 0 ? gameAsset.spriteGlyphTable[0] : null;
            GlyphMetrics metrics = sample != null ? sample.metrics : new GlyphMetrics(100, 100, -2, 67.5f, 100);
            var scale = sample != null ? sample.scale : 1.4f;
            var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            asset.name = SpriteAssetName;
            asset.hideFlags = HideFlags.HideAndDontSave;
            Game.AssetVersion(asset) = "1.1.0";
            asset.spriteSheet = _atlas;
            // The copy keeps the game's shader and settings, with only the texture swapped for the
            // atlas.
            asset.material = new Material(gameAsset.material) { name = "SBGVR Meta Quest Touch material", mainTexture = _atlas, hideFlags = HideFlags.HideAndDontSave };
            // Names that this asset lacks are looked up in the game's asset.
            asset.fallbackSpriteAssets = new List<TMP_SpriteAsset> { gameAsset };
            var glyphs = new List<TMP_SpriteGlyph>();
            var characters = new List<TMP_SpriteCharacter>();
            for (var i = 0; i < GlyphNames.Length; i++)
            {
                // Cells are filled left to right and top to bottom. For i = 10 on a 768-pixel-high
                // atlas: column 2 gives x = 256, and row 1 gives y = 768 − 2·128 = 512.
                var x = i % Columns * Cell;
                var y = _atlas.height - ((i / Columns) + 1) * Cell;   // sprite rects count from the bottom
                // Pivot at the centre, with pixelsPerUnit equal to Cell, so each sprite is one
                // unit across.
                var sprite = Sprite.Create(_atlas, new Rect(x, y, Cell, Cell), new Vector2(0.5f, 0.5f), Cell, 0, SpriteMeshType.FullRect);
                sprite.name = GlyphNames[i];
                sprite.hideFlags = HideFlags.HideAndDontSave;
                _sprites[GlyphNames[i]] = sprite;
                // Glyph index i equals the glyph's position in the list.
                var glyph = new TMP_SpriteGlyph((uint)i, metrics, new GlyphRect(x, y, Cell, Cell), scale, 0, sprite);
                glyphs.Add(glyph);
                characters.Add(new TMP_SpriteCharacter(SpriteCharacterUnicode, asset, glyph) { name = GlyphNames[i] });
            }
            Game.AssetGlyphs(asset) = glyphs;
            Game.AssetCharacters(asset) = characters;
            // The glyph and character tables were written through private fields, so the lookups
            // are rebuilt from them here.
            asset.UpdateLookupTables();
            // Assigned last, so the early return at the top only ever skips a fully built asset.
            _spriteAsset = asset;
        }

        // The embedded atlas: eight cells of 128 pixels across, glyphs in GlyphNames order.
        private static Texture2D LoadAtlas()
        {
            Texture2D texture = EmbeddedImage.Load(ImageResource, "SBGVR Meta Quest Touch icons");
            // Width must be exactly 1024 pixels. Height must cover the rows that GlyphNames needs:
            // 41 names → (41 + 7) / 8 = 6 rows → at least 768. Any extra height at the bottom is
            // ignored, because cells are counted from the top.
            if (texture.width != Cell * Columns || texture.height < (GlyphNames.Length + Columns - 1) / Columns * Cell)
                throw new InvalidDataException($"the button prompt icons are {texture.width} x {texture.height}, not {Cell * Columns} wide");
            return texture;
        }

        // The layout with left and right swapped: sticks, grips and triggers change sides,
        // and A/B trade places with X/Y.
        private static Dictionary<string, string> Mirror(Dictionary<string, string> layout)
        {
            var swap = new Dictionary<string, string>
            {
                ["StickLeft"] = "StickRight", ["StickRight"] = "StickLeft",
                ["GripLeft"] = "GripRight", ["GripRight"] = "GripLeft",
                ["TriggerLeft"] = "TriggerRight", ["TriggerRight"] = "TriggerLeft",
                ["ButtonA"] = "ButtonX", ["ButtonX"] = "ButtonA", ["ButtonB"] = "ButtonY", ["ButtonY"] = "ButtonB",
            };
            var mirrored = new Dictionary<string, string>();
            foreach (var entry in layout)
                mirrored[entry.Key] = System.Text.RegularExpressions.Regex.Replace(
                    entry.Value, "(Stick|Grip|Trigger)(Left|Right)|Button[ABXY]\\b", m => swap[m.Value]);
            return mirrored;
        }

        /// <summary>
        /// The index of each name is its atlas cell (column i % 8, row i / 8 from the top), so this
        /// order must match the image.
        /// </summary>
        internal static readonly string[] GlyphNames =
        {
            "StickLeft", "StickLeft_Up", "StickLeft_Down", "StickLeft_LeftDir", "StickLeft_RightDir",
            "StickLeft_Horizontal", "StickLeft_Vertical", "StickLeft_Press", "TriggerLeft", "GripLeft",
            "StickRight", "StickRight_Up", "StickRight_Down", "StickRight_LeftDir", "StickRight_RightDir",
            "StickRight_Horizontal", "StickRight_Vertical", "StickRight_Press", "TriggerRight", "GripRight",
            "ButtonA", "ButtonB", "ButtonX", "ButtonY", "ButtonMenu",
            "GripLeft+StickRight", "GripLeft+StickRight_Up", "GripLeft+StickRight_Down", "GripLeft+StickRight_LeftDir",
            "GripLeft+StickRight_RightDir", "GripLeft+StickRight_Horizontal", "GripLeft+StickRight_Vertical", "GripLeft+ButtonB",
            "GripRight+StickLeft", "GripRight+StickLeft_Up", "GripRight+StickLeft_Down", "GripRight+StickLeft_LeftDir",
            "GripRight+StickLeft_RightDir", "GripRight+StickLeft_Horizontal", "GripRight+StickLeft_Vertical", "GripRight+ButtonY",
        };

        /// <summary>
        /// Keys are the binding paths stored on the game's InputIcon entries; values must be names
        /// from GlyphNames.
        /// </summary>
        internal static readonly Dictionary<string, string> Layout = new Dictionary<string, string>
        {
            ["<Gamepad>/buttonSouth"] = "ButtonA",
            ["<Gamepad>/buttonEast"] = "ButtonB",
            ["<Gamepad>/buttonWest"] = "StickLeft_Press",
            ["<Gamepad>/buttonNorth"] = "ButtonY",
            ["<Gamepad>/leftShoulder"] = "GripLeft",
            ["<Gamepad>/rightShoulder"] = "GripRight",
            ["<Gamepad>/leftTrigger"] = "TriggerLeft",
            ["<Gamepad>/rightTrigger"] = "TriggerRight",
            ["<Gamepad>/leftStick"] = "StickLeft",
            ["<Gamepad>/leftStick/x"] = "StickLeft_Horizontal",
            ["<Gamepad>/leftStick/y"] = "StickLeft_Vertical",
            ["<Gamepad>/leftStick/up"] = "StickLeft_Up",
            ["<Gamepad>/leftStick/down"] = "StickLeft_Down",
            ["<Gamepad>/leftStick/left"] = "StickLeft_LeftDir",
            ["<Gamepad>/leftStick/right"] = "StickLeft_RightDir",
            ["<Gamepad>/rightStick"] = "StickRight",
            ["<Gamepad>/rightStick/x"] = "StickRight_Horizontal",
            ["<Gamepad>/rightStick/y"] = "StickRight_Vertical",
            ["<Gamepad>/rightStick/up"] = "StickRight_Up",
            ["<Gamepad>/rightStick/down"] = "StickRight_Down",
            ["<Gamepad>/rightStick/left"] = "StickRight_LeftDir",
            ["<Gamepad>/rightStick/right"] = "StickRight_RightDir",
            ["<Gamepad>/rightStickPress"] = "StickRight_Press",
            ["<Gamepad>/start"] = "ButtonMenu",
            ["<Gamepad>/select"] = "GripLeft+ButtonB",
            ["<Gamepad>/dpad"] = "GripLeft+StickRight",
            ["<Gamepad>/dpad/x"] = "GripLeft+StickRight_Horizontal",
            ["<Gamepad>/dpad/y"] = "GripLeft+StickRight_Vertical",
            ["<Gamepad>/dpad/up"] = "GripLeft+StickRight_Up",
            ["<Gamepad>/dpad/down"] = "GripLeft+StickRight_Down",
            ["<Gamepad>/dpad/left"] = "GripLeft+StickRight_LeftDir",
            ["<Gamepad>/dpad/right"] = "GripLeft+StickRight_RightDir",
        };

        /// <summary>
        /// C# static initializers run in textual order, so Layout is already filled when Mirror
        /// reads it.
        /// </summary>
        internal static readonly Dictionary<string, string> MirroredLayout = Mirror(Layout);

        // The game's private fields this reads and writes, looked up once.
        private static class Game
        {
            internal static readonly FieldInfo IconSetsField = AccessTools.Field(typeof(InputManager), "iconSets");
            internal static readonly FieldInfo CurrentSetField = AccessTools.Field(typeof(InputManager), "currentDeviceIconSet");
            internal static readonly FieldInfo SwitchedField = AccessTools.Field(typeof(InputManager), "SwitchedInputDeviceType");
            /// <summary>
            /// FieldRefAccess gives by-reference accessors, which is why BuildSet and LoadIcons can
            /// assign through calls such as Game.IconSprite(icon).
            /// </summary>
            internal static readonly AccessTools.FieldRef<InputIconsSet, InputIconCollection> SetIcons = AccessTools.FieldRefAccess<InputIconsSet, InputIconCollection>("icons");
            internal static readonly AccessTools.FieldRef<InputIconsSet, TMP_SpriteAsset> SetSpriteAsset = AccessTools.FieldRefAccess<InputIconsSet, TMP_SpriteAsset>("spriteAsset");
            internal static readonly AccessTools.FieldRef<InputIconCollection, InputIcon[]> CollectionIcons = AccessTools.FieldRefAccess<InputIconCollection, InputIcon[]>("icons");
            internal static readonly AccessTools.FieldRef<InputIcon, string> IconBindingPath = AccessTools.FieldRefAccess<InputIcon, string>("bindingPath");
            internal static readonly AccessTools.FieldRef<InputIcon, string> IconName = AccessTools.FieldRefAccess<InputIcon, string>("iconName");
            internal static readonly AccessTools.FieldRef<InputIcon, Sprite> IconSprite = AccessTools.FieldRefAccess<InputIcon, Sprite>("icon");
            internal static readonly AccessTools.FieldRef<TMP_Asset, string> AssetVersion = AccessTools.FieldRefAccess<TMP_Asset, string>("m_Version");
            internal static readonly AccessTools.FieldRef<TMP_SpriteAsset, List<TMP_SpriteGlyph>> AssetGlyphs = AccessTools.FieldRefAccess<TMP_SpriteAsset, List<TMP_SpriteGlyph>>("m_GlyphTable");
            internal static readonly AccessTools.FieldRef<TMP_SpriteAsset, List<TMP_SpriteCharacter>> AssetCharacters = AccessTools.FieldRefAccess<TMP_SpriteAsset, List<TMP_SpriteCharacter>>("m_SpriteCharacterTable");
        }
    }
}
