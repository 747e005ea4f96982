// Stand-in for TextMeshPro's assets (TMPro: TMP_Asset, TMP_FontAsset, TMP_SpriteAsset with its glyph and sprite
// character tables, name lookup and fallbacks) and for the glyph types of UnityEngine.TextCore.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    /// <summary>A glyph's rectangle in its atlas, in pixels from the bottom left.</summary>
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public GlyphRect(Rect rect) : this((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height) { }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public Glyph() { }

        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }
}

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        [SerializeField] private string m_Version;

        /// <summary>Hash of the asset's name, as sprite tags and OnSpriteAssetRequest use it.</summary>
        public int hashCode;
        public Material material;

        public string version { get => m_Version; internal set => m_Version = value; }
        public int instanceID => GetInstanceID();

        internal static int NameHash(string name)
        {
            int hash = 0;
            foreach (char c in name ?? string.Empty) hash = ((hash << 5) + hash) ^ c;
            return hash;
        }
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_TextElement
    {
        public TMP_TextElementType elementType { get; protected set; }
        public uint unicode { get; set; }
        public TMP_Asset textAsset { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;

        public TMP_SpriteGlyph() { }

        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex, Sprite sprite)
            : base(index, metrics, glyphRect, scale, atlasIndex) => this.sprite = sprite;
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public TMP_SpriteCharacter() => elementType = TMP_TextElementType.Sprite;

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph) : this()
        {
            this.unicode = unicode;
            textAsset = spriteAsset;
            this.glyph = glyph;
            glyphIndex = glyph != null ? glyph.index : 0;
        }

        public string name { get; set; }
    }

    /// <summary>A sprite sheet with a glyph per sprite and a named sprite character per glyph. Lookups by name and
    /// unicode are built on first use and again by UpdateLookupTables, so tables written directly need that call.
    /// </summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        [SerializeField] private List<TMP_SpriteGlyph> m_GlyphTable = new List<TMP_SpriteGlyph>();
        [SerializeField] private List<TMP_SpriteCharacter> m_SpriteCharacterTable = new List<TMP_SpriteCharacter>();
        private Dictionary<string, int> m_NameLookup;
        private Dictionary<uint, int> m_UnicodeLookup;
        private Dictionary<uint, TMP_SpriteGlyph> m_GlyphIndexLookup;

        public List<TMP_SpriteGlyph> spriteGlyphTable { get => m_GlyphTable; internal set => m_GlyphTable = value; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get => m_SpriteCharacterTable; internal set => m_SpriteCharacterTable = value; }

        public Dictionary<uint, TMP_SpriteGlyph> spriteGlyphLookupTable
        {
            get
            {
                if (m_GlyphIndexLookup == null) UpdateLookupTables();
                return m_GlyphIndexLookup;
            }
        }

        /// <summary>Rebuilds the lookups from the tables; each character gets the glyph its glyphIndex names, and the
        /// first character of a name or unicode wins.</summary>
        public void UpdateLookupTables()
        {
            hashCode = NameHash(name);
            m_GlyphIndexLookup = new Dictionary<uint, TMP_SpriteGlyph>();
            foreach (TMP_SpriteGlyph glyph in m_GlyphTable ?? new List<TMP_SpriteGlyph>())
                if (glyph != null) m_GlyphIndexLookup.TryAdd(glyph.index, glyph);
            m_NameLookup = new Dictionary<string, int>();
            m_UnicodeLookup = new Dictionary<uint, int>();
            List<TMP_SpriteCharacter> characters = m_SpriteCharacterTable ?? new List<TMP_SpriteCharacter>();
            for (int i = 0; i < characters.Count; i++)
            {
                TMP_SpriteCharacter character = characters[i];
                if (character == null) continue;
                if (m_GlyphIndexLookup.TryGetValue(character.glyphIndex, out TMP_SpriteGlyph glyph)) character.glyph = glyph;
                character.textAsset = this;
                if (character.name != null) m_NameLookup.TryAdd(character.name, i);
                m_UnicodeLookup.TryAdd(character.unicode, i);
            }
        }

        /// <summary>The index in the sprite character table of the sprite of that name, or -1.</summary>
        public int GetSpriteIndexFromName(string name)
        {
            if (m_NameLookup == null) UpdateLookupTables();
            return name != null && m_NameLookup.TryGetValue(name, out int index) ? index : -1;
        }

        public int GetSpriteIndexFromUnicode(uint unicode)
        {
            if (m_UnicodeLookup == null) UpdateLookupTables();
            return m_UnicodeLookup.TryGetValue(unicode, out int index) ? index : -1;
        }

        /// <summary>The asset holding a sprite of that name: this one, else (if asked) its fallbacks, depth first.
        /// </summary>
        public static TMP_SpriteAsset SearchForSpriteByName(TMP_SpriteAsset spriteAsset, string name, bool includeFallbacks, out int spriteIndex)
        {
            return Search(spriteAsset, name, includeFallbacks, new HashSet<TMP_SpriteAsset>(), out spriteIndex);
        }

        private static TMP_SpriteAsset Search(TMP_SpriteAsset asset, string name, bool includeFallbacks, HashSet<TMP_SpriteAsset> seen, out int spriteIndex)
        {
            spriteIndex = -1;
            if (asset == null || !seen.Add(asset)) return null;
            spriteIndex = asset.GetSpriteIndexFromName(name);
            if (spriteIndex >= 0) return asset;
            if (includeFallbacks && asset.fallbackSpriteAssets != null)
                foreach (TMP_SpriteAsset fallback in asset.fallbackSpriteAssets)
                {
                    TMP_SpriteAsset found = Search(fallback, name, true, seen, out spriteIndex);
                    if (found != null) return found;
                }
            spriteIndex = -1;
            return null;
        }
    }
}
