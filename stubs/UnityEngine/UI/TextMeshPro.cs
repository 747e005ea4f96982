// Stand-in for TextMeshPro's UI text (TMPro): TMP_Text / TextMeshProUGUI hold their text, font material and sprite
// asset; when rebuilt (or on ForceMeshUpdate) the text is parsed into textInfo and textBounds. Rich-text tags are
// dropped, <sprite> tags resolve to a sprite asset (a named one is asked for through OnSpriteAssetRequest, then
// looked for among the loaded ones) and a sprite in it (with its fallbacks). Layout is plain: half an em per
// character, an em per sprite, an em per line, centred in the rect. There is no mesh.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        /// <summary>The sprite's asset, for a sprite; null for a character.</summary>
        public TMP_SpriteAsset spriteAsset;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];

        internal void Add(TMP_CharacterInfo info)
        {
            if (characterCount == characterInfo.Length) Array.Resize(ref characterInfo, characterCount * 2);
            characterInfo[characterCount++] = info;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex TagAttribute = new Regex("(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s\"]+))");

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected TMP_SpriteAsset m_spriteAsset;
        [SerializeField] protected float m_fontSize = 36f;
        protected TMP_TextInfo m_textInfo;
        private Bounds m_TextBounds;

        /// <summary>Asked for a sprite asset named in a sprite tag that the text's own asset doesn't answer; gets the
        /// name's hash and the name. The first handler returning an asset wins.</summary>
        public static event Func<int, string, TMP_SpriteAsset> OnSpriteAssetRequest;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value) return;
                m_text = value;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                SetAllDirty();
            }
        }

        /// <summary>The material shared with other texts: its own if set, else the font's.</summary>
        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set
            {
                if (m_sharedMaterial == value) return;
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        /// <summary>A text draws with its font material.</summary>
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }

        public TMP_SpriteAsset spriteAsset
        {
            get => m_spriteAsset;
            set
            {
                if (m_spriteAsset == value) return;
                m_spriteAsset = value;
                SetVerticesDirty();
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                if (m_fontSize == value) return;
                m_fontSize = value;
                SetVerticesDirty();
            }
        }

        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo();

        /// <summary>The bounds of what the last parse drew, in the rect's local space; empty when it drew nothing.</summary>
        public Bounds textBounds => m_TextBounds;

        public void ForceMeshUpdate() => GenerateTextInfo();

        public override void Rebuild(CanvasUpdate update)
        {
            base.Rebuild(update);
            if (update == CanvasUpdate.PreRender && IsActive()) GenerateTextInfo();
        }

        private void GenerateTextInfo()
        {
            TMP_TextInfo info = textInfo;
            info.characterCount = 0;
            string s = m_text ?? string.Empty;
            float lineWidth = 0f, width = 0f;
            int line = 0;
            bool drawn = false;
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (close > i)
                {
                    string tag = s.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("sprite", StringComparison.OrdinalIgnoreCase) && AddSprite(info, tag))
                    {
                        lineWidth += m_fontSize;
                        drawn = true;
                    }
                    i = close;
                    continue;
                }
                if (s[i] == '\n')
                {
                    width = Mathf.Max(width, lineWidth);
                    lineWidth = 0f;
                    line++;
                    continue;
                }
                info.Add(new TMP_CharacterInfo { character = s[i] });
                lineWidth += m_fontSize * 0.5f;
                drawn |= !char.IsWhiteSpace(s[i]);
            }
            width = Mathf.Max(width, lineWidth);
            info.lineCount = line + 1;
            RectTransform rect = rectTransform;
            Vector2 centre = rect != null ? rect.rect.center : Vector2.zero;
            m_TextBounds = drawn
                ? new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(width, info.lineCount * m_fontSize, 0f))
                : default;
        }

        // <sprite=2>, <sprite index=2>, <sprite name="x">, <sprite="Asset" index=2>, <sprite="Asset" name="x">.
        private bool AddSprite(TMP_TextInfo info, string tag)
        {
            string assetName = null, spriteName = null;
            int spriteIndex = -1;
            foreach (Match m in TagAttribute.Matches(tag))
            {
                string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "sprite":
                        if (!int.TryParse(value, out spriteIndex))
                        {
                            spriteIndex = -1;
                            assetName = value;
                        }
                        break;
                    case "name":
                        spriteName = value;
                        break;
                    case "index":
                        if (!int.TryParse(value, out spriteIndex)) spriteIndex = -1;
                        break;
                }
            }
            TMP_SpriteAsset asset = assetName != null ? FindSpriteAsset(assetName) : m_spriteAsset;
            if (asset != null && spriteName != null)
                asset = TMP_SpriteAsset.SearchForSpriteByName(asset, spriteName, true, out spriteIndex);
            if (asset == null || spriteIndex < 0 || spriteIndex >= asset.spriteCharacterTable.Count) return false;
            TMP_SpriteCharacter sprite = asset.spriteCharacterTable[spriteIndex];
            info.Add(new TMP_CharacterInfo
            {
                character = sprite != null && sprite.unicode <= char.MaxValue ? (char)sprite.unicode : '\0',
                spriteAsset = asset,
            });
            return true;
        }

        private TMP_SpriteAsset FindSpriteAsset(string name)
        {
            int hash = TMP_Asset.NameHash(name);
            if (m_spriteAsset != null && m_spriteAsset.name == name) return m_spriteAsset;
            Func<int, string, TMP_SpriteAsset> handlers = OnSpriteAssetRequest;
            if (handlers != null)
                foreach (Func<int, string, TMP_SpriteAsset> handler in handlers.GetInvocationList())
                {
                    TMP_SpriteAsset asset = handler(hash, name);
                    if (asset != null) return asset;
                }
            // The project's own assets (the ones not made at run time with DontSave) stand for TMP's resources folder.
            foreach (TMP_SpriteAsset loaded in Live<TMP_SpriteAsset>())
                if ((loaded.hideFlags & HideFlags.DontSave) == 0 && loaded.name == name) return loaded;
            return null;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>An extra draw of a text (another material, such as its sprites), on a child of the text.</summary>
    public class TMP_SubMeshUI : MaskableGraphic { }
}
