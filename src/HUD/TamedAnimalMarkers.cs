using System;
using System.Collections.Generic;
using Ironbound.Configuration;
using Ironbound.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Ironbound.HUD;

/// <summary>
/// Small yellow dots on the minimap for loaded, living tamed animals in explored areas. Drawn on
/// this client only; a dot goes as soon as its animal dies or unloads, and all of them go when the
/// setting is turned off.
/// </summary>
internal sealed class TamedAnimalMarkers : IDisposable
{
    private const float DotSize = 5f, RimSize = 7f, ScanInterval = 0.5f;
    private static readonly Color Yellow = Palette.Hex(0xF2D04B);

    private readonly InterfaceSettings settings;
    private readonly List<(Character Animal, RectTransform Dot)> dots = new();
    private readonly HashSet<Character> marked = new();
    private Minimap minimap;
    private RectTransform layer;
    private float nextScan;

    internal TamedAnimalMarkers(InterfaceSettings settings)
    {
        this.settings = settings;
    }

    internal void Tick()
    {
        Minimap current = Minimap.instance;
        // Dots hang from the old map's picture, so a new map starts over.
        if (current != minimap)
        {
            Dispose();
            minimap = current;
        }
        if (!minimap || !settings.TamedAnimalDots.Value)
        {
            Dispose();
            return;
        }
        if (!layer) Build(minimap);
        if (!minimap.m_smallRoot.activeInHierarchy) return;
        // Finding new animals is throttled; the dots already there follow their animals every
        // frame, since the map scrolls with the player.
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + ScanInterval;
            Scan();
        }
        Place();
    }

    public void Dispose()
    {
        if (layer) UnityEngine.Object.Destroy(layer.gameObject);
        layer = null;
        dots.Clear();
        marked.Clear();
        nextScan = 0f;
    }

    private void Build(Minimap map)
    {
        // A child of the map picture is clipped and moved with it, whatever frame it is given.
        layer = Ugui.Stretch(Ugui.Node(map.m_mapImageSmall.transform, "Ironbound Tamed Animals"));
        layer.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
    }

    private void Scan()
    {
        foreach (BaseAI ai in BaseAI.GetAllInstances())
        {
            if (!ai) continue;
            Character animal = ai.GetComponent<Character>();
            Tameable tame = ai.GetComponent<Tameable>();
            if (!animal || !tame || !tame.IsTamed() || animal.IsDead() || marked.Contains(animal)) continue;
            RectTransform dot = Ugui.Node(layer, "Tamed animal");
            dot.anchorMin = dot.anchorMax = Vector2.zero;
            dot.pivot = new Vector2(0.5f, 0.5f);
            dot.sizeDelta = new Vector2(RimSize, RimSize);
            Sprite disc = Theme.Current != null ? Theme.Current.Disc : null;
            Ugui.Stretch(Ugui.Image(dot, "Rim", disc, Palette.WithAlpha(Palette.Ink, 0.8f)));
            Ugui.Stretch(Ugui.Image(dot, "Dot", disc, Yellow), 1f, 1f, 1f, 1f);
            dots.Add((animal, dot));
            marked.Add(animal);
        }
    }

    /// <summary>
    /// World x and z map to the map texture, whose centre is the world centre; the picture shows
    /// the uvRect part of it, so a dot outside that window, or on unexplored ground, is hidden.
    /// </summary>
    private void Place()
    {
        Rect window = minimap.m_mapImageSmall.uvRect;
        Vector2 size = layer.rect.size;
        float span = minimap.m_textureSize * minimap.m_pixelSize;
        for (int i = dots.Count - 1; i >= 0; i--)
        {
            (Character animal, RectTransform dot) = dots[i];
            // A destroyed animal has unloaded; a dead one keeps its body a while but loses its dot.
            if (!animal || animal.IsDead() || !dot)
            {
                if (dot) UnityEngine.Object.Destroy(dot.gameObject);
                dots.RemoveAt(i);
                marked.Remove(animal);
                continue;
            }
            Vector3 position = animal.transform.position;
            var uv = new Vector2(position.x / span + 0.5f, position.z / span + 0.5f);
            var local = new Vector2((uv.x - window.x) / window.width, (uv.y - window.y) / window.height);
            bool visible = local.x >= 0f && local.x <= 1f && local.y >= 0f && local.y <= 1f
                && minimap.IsExplored(position);
            if (dot.gameObject.activeSelf != visible) dot.gameObject.SetActive(visible);
            if (visible) dot.anchoredPosition = new Vector2(local.x * size.x, local.y * size.y);
        }
    }
}
