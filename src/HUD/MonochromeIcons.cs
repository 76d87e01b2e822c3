using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ironbound.HUD;

/// <summary>
/// White silhouettes of game sprites that keep only the source's alpha, so an Image colour tints
/// them into the faded monochrome icons of the HUD and the books. Each source is converted once
/// and cached; a sprite whose pixels cannot be read gives null, and callers fall back to their own
/// art.
/// </summary>
internal sealed class MonochromeIcons : IDisposable
{
    private readonly Dictionary<Sprite, Sprite> made = new();
    private readonly List<UnityEngine.Object> owned = new();

    internal Sprite Get(Sprite source)
    {
        if (!source) return null;
        if (made.TryGetValue(source, out Sprite cached))
        {
            // A stored null marks a source already found unreadable, so it is not tried again; a
            // copy destroyed from outside is made afresh.
            if (cached is null) return null;
            if (cached) return cached;
        }
        Sprite icon = Convert(source);
        made[source] = icon;
        return icon;
    }

    private Sprite Convert(Sprite source)
    {
        Texture2D texture = source.texture;
        // Textures not imported as readable keep no pixels on the CPU side, so there is nothing
        // to copy from.
        if (!texture || !texture.isReadable) return null;
        // The texture rect, not the whole texture, so a sprite packed in an atlas copies only its
        // own cell.
        Rect area = source.textureRect;
        int x = Mathf.RoundToInt(area.x), y = Mathf.RoundToInt(area.y);
        int width = Mathf.RoundToInt(area.width), height = Mathf.RoundToInt(area.height);
        if (width <= 0 || height <= 0) return null;
        Color[] pixels = texture.GetPixels(x, y, width, height);
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color(1f, 1f, 1f, pixels[i].a);
        var copy = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = source.name + " (monochrome)",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        copy.SetPixels(pixels);
        // The copy is never read again, so its CPU-side pixels are released after the upload.
        copy.Apply(false, true);
        Sprite icon = Sprite.Create(copy, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100);
        icon.name = copy.name;
        owned.Add(copy);
        owned.Add(icon);
        return icon;
    }

    public void Dispose()
    {
        foreach (UnityEngine.Object item in owned)
            if (item) UnityEngine.Object.Destroy(item);
        owned.Clear();
        made.Clear();
    }
}
