/*
 * Builds TextMesh Pro font assets from font files embedded in the assembly and caches them by file
 * name. Get copies the resource to the BepInEx cache folder through Extract, builds a dynamic SDF
 * asset in Create, and can attach a second file as a fallback. Dispose walks every cached asset
 * and its fallbacks and destroys them.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace Ironbound.UI;

/// <summary>
/// Loads the embedded font files as TextMesh Pro font assets, cached by file name, with the
/// extended Latin set pre-rasterised.
/// </summary>
internal static class FontLibrary
{
    /// <summary>
    /// Characters pre-added to the atlas of every font except the rune font.
    /// </summary>
    private const string Common =
        " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~¡¢£¤¥¦§¨©ª«¬®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿĞğİıŞşŁłŒœŠšŽžŸ–—‘’‚“”„†‡•…‰‹›€™→←↑↓";

    private const string RuneFont = "NotoSansRunic-Regular.ttf";

    private static readonly Dictionary<string, TMP_FontAsset> loaded = new();

    internal static TMP_FontAsset Get(string file, string extended = null)
    {
        // A failed load is stored as null, so it is returned here and not retried until Dispose
        // clears the cache.
        if (loaded.TryGetValue(file, out var existing)) return existing;
        var asset = Create(file);
        // The fallback is only built for a loaded asset and is not cached under its own name, so
        // later Get calls for that file build another asset.
        if (asset && extended != null && Create(extended) is { } fallback)
            asset.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
        loaded[file] = asset;
        return asset;
    }

    /// <summary>Destroys every loaded font asset together with its material, atlas textures and fallbacks.</summary>
    internal static void Dispose()
    {
        // The set removes duplicates, so objects shared between assets are destroyed once.
        var owned = new HashSet<Object>();
        foreach (var asset in loaded.Values) Track(asset, owned);
        foreach (var dead in owned) Object.Destroy(dead);
        loaded.Clear();
    }

    private static TMP_FontAsset Create(string file)
    {
        try
        {
            var path = Extract(file);
            if (path == null) return null;
            // Face 0, sampling size 64, padding 7, SDF antialiased rendering, 1024 by 1024 atlas.
            var asset = TMP_FontAsset.CreateFontAsset(path, 0, 64, 7, GlyphRenderMode.SDFAA, 1024, 1024);
            if (!asset) { Debug.LogWarning($"[Ironbound] Could not load font {file}."); return null; }
            asset.name = "Ironbound " + Path.GetFileNameWithoutExtension(file);
            var characters = Common;
            // The rune font pre-rasterises the whole Runic block instead of the common set.
            if (file == RuneFont)
            {
                characters = "";
                // Adds every character from the first listed code point through the last one,
                // inclusive.
                for (var next = 'ᚠ'; next <= '\u16F8'; next++) characters += next;
            }
            // Characters the file lacks are only counted in the log.
            asset.TryAddCharacters(characters, out var unresolved);
            Debug.Log($"[Ironbound] Font {asset.name} loaded" +
                (unresolved.Length > 0 ? $" ({unresolved.Length} characters not in this file)." : "."));
            return asset;
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning($"[Ironbound] Could not load font {file}: {exception.Message}");
            return null;
        }
    }

    private static string Extract(string file)
    {
        using var resource = typeof(FontLibrary).Assembly.GetManifestResourceStream("Ironbound.Fonts." + file);
        if (resource == null) return null;
        var directory = Path.Combine(BepInEx.Paths.CachePath, "Ironbound", "Fonts");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, file);
        // A cached copy is reused only when its size equals the resource's; otherwise it is
        // overwritten.
        if (File.Exists(path) && new FileInfo(path).Length == resource.Length) return path;
        using var target = File.Create(path);
        resource.CopyTo(target);
        return path;
    }

    private static void Track(TMP_FontAsset asset, HashSet<Object> owned)
    {
        // Add returns false for an asset already seen, which also stops recursion through shared
        // fallbacks.
        if (!asset || !owned.Add(asset)) return;
        if (asset.material) owned.Add(asset.material);
        foreach (var texture in asset.atlasTextures) if (texture) owned.Add(texture);
        if (asset.fallbackFontAssetTable != null) foreach (var child in asset.fallbackFontAssetTable) Track(child, owned);
    }
}
