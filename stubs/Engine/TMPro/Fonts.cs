// Stand-in for TextMesh Pro's font and sprite assets: a font asset made from a font file knows which characters the file's cmap table covers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    [Serializable]
    public struct TMP_FontWeightPair
    {
        public TMP_FontAsset regularTypeface;
    }

    public class TMP_SpriteAsset : ScriptableObject
    {
    }

    public class TMP_FontAsset : ScriptableObject
    {
        private HashSet<int> covered = new HashSet<int>();

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public TMP_FontWeightPair[] fontWeightTable { get; } = new TMP_FontWeightPair[10];

        /// <summary>A font asset for a TrueType or OpenType file, or null when the file cannot be read as one.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            HashSet<int> coverage;
            try
            {
                coverage = FontFile.Coverage(File.ReadAllBytes(fontFilePath), faceIndex);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is IndexOutOfRangeException || error is ArgumentException)
            {
                coverage = null;
            }
            // samplingPointSize, atlasPadding and renderMode are ignored, and the atlas texture
            // stays blank. TextMesh Pro uses these values when it renders glyphs into the atlas.
            if (coverage == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = Path.GetFileNameWithoutExtension(fontFilePath);
            asset.covered = coverage;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Material" };
            asset.atlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) { name = asset.name + " Atlas" } };
            return asset;
        }

        /// <summary>Takes the characters the font file has; the others come back in missingCharacters.</summary>
        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            // This only checks the font file's coverage and draws nothing into the atlas. In
            // TextMesh Pro, the characters that are found are rendered into the atlas texture.
            var missing = new System.Text.StringBuilder();
            foreach (var c in characters ?? "")
            {
                if (!covered.Contains(c)) missing.Append(c);
            }
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }
    }

    /// <summary>Reads which code points a TrueType/OpenType file maps to glyphs (cmap formats 4 and 12, the basic plane).</summary>
    internal static class FontFile
    {
        private static int U16(byte[] b, int at) => b[at] << 8 | b[at + 1];

        private static int U32(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

        internal static HashSet<int> Coverage(byte[] data, int faceIndex)
        {
            int font = 0;
            if (U32(data, 0) == 0x74746366) font = U32(data, 12 + 4 * faceIndex);
            int version = U32(data, font);
            if (version != 0x00010000 && version != 0x4F54544F && version != 0x74727565) return null;
            int cmap = -1;
            for (int i = 0, count = U16(data, font + 4); i < count; i++)
            {
                int record = font + 12 + 16 * i;
                if (U32(data, record) == 0x636D6170) cmap = U32(data, record + 8);
            }
            if (cmap < 0) return null;
            int best = -1, bestFormat = 0;
            for (int i = 0, count = U16(data, cmap + 2); i < count; i++)
            {
                int record = cmap + 4 + 8 * i;
                int platform = U16(data, record), encoding = U16(data, record + 2);
                int table = cmap + U32(data, record + 4);
                int format = U16(data, table);
                bool unicode = platform == 0 || platform == 3 && (encoding == 1 || encoding == 10);
                if (unicode && (format == 12 || format == 4 && bestFormat != 12))
                {
                    best = table;
                    bestFormat = format;
                }
            }
            if (best < 0) return null;
            var covered = new HashSet<int>();
            if (bestFormat == 12)
            {
                for (int g = 0, groups = U32(data, best + 12); g < groups; g++)
                {
                    int group = best + 16 + 12 * g;
                    int start = U32(data, group), end = Math.Min(U32(data, group + 4), 0xFFFF);
                    for (int c = start; c <= end; c++) covered.Add(c);
                }
                return covered;
            }
            int segments = U16(data, best + 6) / 2;
            int ends = best + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, offsets = deltas + 2 * segments;
            for (int s = 0; s < segments; s++)
            {
                int start = U16(data, starts + 2 * s), end = U16(data, ends + 2 * s), delta = U16(data, deltas + 2 * s), offset = U16(data, offsets + 2 * s);
                for (int c = start; c <= end && c < 0xFFFF; c++)
                {
                    int glyph = offset == 0 ? c + delta & 0xFFFF : U16(data, offsets + 2 * s + offset + 2 * (c - start));
                    if (offset != 0 && glyph != 0) glyph = glyph + delta & 0xFFFF;
                    if (glyph != 0) covered.Add(c);
                }
            }
            return covered;
        }
    }
}
