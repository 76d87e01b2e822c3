// Stand-in for the game's small shared helpers: Vector2i, Utils, the stable string hash, file sources, world keys and biomes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>An integer grid position (inventory cells, zones).</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Deterministic string hash used for every name key (ZDO values, status effects, prefabs).</summary>
public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same string gives the same hash in every process.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud
    }
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The folder under which save data lives; the host points it at its --dir.</summary>
    public static string SaveDataRoot = Path.Combine(Directory.GetCurrentDirectory(), "save");

    public static string GetSaveDataPath(FileHelpers.FileSource source)
    {
        Directory.CreateDirectory(SaveDataRoot);
        return SaveDataRoot;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>A prefab instance is named after its prefab with "(Clone)" appended.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindChild(child, name, searchType);
                if (found) return found;
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child.name == name) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    /// <summary>Moves a screen-space UI rect back inside the screen.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        Vector3[] corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        float dx = 0f;
        float dy = 0f;
        if (corners[0].x < 0f) dx = -corners[0].x;
        else if (corners[2].x > Screen.width) dx = Screen.width - corners[2].x;
        if (corners[0].y < 0f) dy = -corners[0].y;
        else if (corners[2].y > Screen.height) dy = Screen.height - corners[2].y;
        if (dx != 0f || dy != 0f) transform.position += new Vector3(dx, dy, 0f);
    }
}

public enum GlobalKeys
{
    NoBuildCost,
    NoWorkbench,
    TeleportAll
}

public static class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public static class WorldGenerator
{
    /// <summary>The far south of the map belongs to the ash lands.</summary>
    public static bool IsAshlands(float x, float z) => z < -8000f;

    /// <summary>The far north of the map belongs to the deep north.</summary>
    public static bool IsDeepnorth(float x, float z) => z > 8000f;

    private static readonly Heightmap.Biome[] s_rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

    /// <summary>Between the far south and north, the biomes lie in rings 1000 m wide around the centre, ocean beyond.</summary>
    public static Heightmap.Biome GetBiome(Vector3 point)
    {
        if (IsAshlands(point.x, point.z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(point.x, point.z)) return Heightmap.Biome.DeepNorth;
        int ring = (int)(new Vector2(point.x, point.z).magnitude / 1000f);
        return ring < s_rings.Length ? s_rings[ring] : Heightmap.Biome.Ocean;
    }
}

namespace Splatform
{
    /// <summary>The platform layer's namespace (the plug-in imports it); the platform a session runs on.</summary>
    public enum Platform
    {
        Steam
    }
}
