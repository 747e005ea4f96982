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

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>A glyph's size and placement in its atlas; only its metrics and scale are kept.</summary>
    public class Glyph
    {
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.metrics = metrics;
            this.scale = scale;
        }

        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; } = 1f;
    }
}

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        // Read by name through reflection, as in the package.
        [SerializeField] private string m_Version;

        public Material material;

        /// <summary>Hash of an asset's name, as sprite tags and OnSpriteAssetRequest use it.</summary>
        internal static int NameHash(string name)
        {
            int hash = 0;
            foreach (char c in name ?? string.Empty) hash = ((hash << 5) + hash) ^ c;
            return hash;
        }
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteGlyph : Glyph
    {
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex, Sprite sprite)
            : base(index, metrics, glyphRect, scale, atlasIndex) { }
    }

    public class TMP_SpriteCharacter
    {
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph) => this.unicode = unicode;

        public uint unicode { get; set; }
        public string name { get; set; }
    }

    /// <summary>A sprite sheet with a glyph per sprite and a named sprite character per glyph. The lookup by name is
    /// built on first use and again by UpdateLookupTables, so tables written directly need that call.</summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        // Read by name through reflection, as in the package.
        [SerializeField] private List<TMP_SpriteGlyph> m_GlyphTable = new List<TMP_SpriteGlyph>();
        [SerializeField] private List<TMP_SpriteCharacter> m_SpriteCharacterTable = new List<TMP_SpriteCharacter>();
        private Dictionary<string, int> m_NameLookup;

        public List<TMP_SpriteGlyph> spriteGlyphTable { get => m_GlyphTable; internal set => m_GlyphTable = value; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get => m_SpriteCharacterTable; internal set => m_SpriteCharacterTable = value; }

        /// <summary>Rebuilds the lookup from the table; the first character of a name wins.</summary>
        public void UpdateLookupTables()
        {
            m_NameLookup = new Dictionary<string, int>();
            List<TMP_SpriteCharacter> characters = m_SpriteCharacterTable ?? new List<TMP_SpriteCharacter>();
            for (int i = 0; i < characters.Count; i++)
                if (characters[i]?.name != null) m_NameLookup.TryAdd(characters[i].name, i);
        }

        /// <summary>The index in the sprite character table of the sprite of that name, or -1.</summary>
        public int GetSpriteIndexFromName(string name)
        {
            if (m_NameLookup == null) UpdateLookupTables();
            return name != null && m_NameLookup.TryGetValue(name, out int index) ? index : -1;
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
