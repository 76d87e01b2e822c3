// Stand-in for UnityEngine's sound and physics: AudioClip (samples kept), AudioSource (remembers what it played), Rigidbody, colliders, and Physics against one flat ground plane (EngineHost.Ground, default y = 0).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }

        /// <summary>
        /// frequency and stream are ignored, so the clip keeps no sample rate; Unity stores
        /// frequency on the clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start >= this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    /// <summary>Plays nothing aloud; each Play is recorded in EngineHost.Sounds.</summary>
    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<string> played = new List<string>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public void Play()
        {
            if (!isActiveAndEnabled || !clip) return;
            played.Add(clip.name);
        }

        /// <summary>
        /// Empty in this stub, and it leaves the played list as it is; in Unity, Stop halts the
        /// clip that is playing.
        /// </summary>
        public void Stop() { }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public class Collider : Component
    {
    }

    public sealed class CapsuleCollider : Collider
    {
        /// <summary>
        /// Fixed and read-only in this stub, unlike Unity, where radius and height can be set.
        /// </summary>
        public float radius { get; } = 0.5f;
        public float height { get; } = 2f;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Always false and read-only here, unlike Unity, where isKinematic can be set.
        /// </summary>
        public bool isKinematic { get; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 normal { get; set; }
    }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
        };

        /// <summary>The layer with this name; names the engine does not know get the next free layer from 8 up.</summary>
        public static int NameToLayer(string layerName)
        {
            if (!layers.TryGetValue(layerName, out var layer))
            {
                // Unity returns -1 for a name that has no layer. This stub instead hands out a new
                // layer. The first unknown name finds 5 entries and gets 8, the next gets 9, and
                // -1 comes only once the number would pass 31.
                layer = 8 + layers.Count - 5;
                if (layer > 31) return -1;
                layers[layerName] = layer;
            }
            return layer;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>The world holds one flat ground plane at height EngineHost.Ground, which answers every layer mask, and nothing else.</summary>
    public static class Physics
    {
        internal static float ground;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (layerMask == 0 || Math.Abs(direction.y) < 1e-6f) return false;
            float distance = (ground - origin.y) / direction.y;
            if (distance < 0f || distance > maxDistance) return false;
            hitInfo = new RaycastHit { normal = Vector3.up };
            return true;
        }

        /// <summary>True when the capsule reaches down to the ground plane.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            layerMask != 0 && Math.Min(start.y, end.y) - radius <= ground && Math.Max(start.y, end.y) + radius >= ground;
    }
}
