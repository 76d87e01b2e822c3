// Working replacement of BepInEx's KeyboardShortcut: a main key with modifiers, its text form "LeftControl + F", and key-state checks on the engine's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>())
                .Where(key => key != KeyCode.None && key != mainKey)
                .Distinct()
                .ToArray();
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        /// <summary>Keys that must be held with the main key, in the order given.</summary>
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>Reads "F" or "LeftControl + F": modifiers first, the main key last.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name, true))
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[^1], keys[..^1]);
        }

        public string Serialize() => string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);

        public override string ToString() => Serialize();

        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);
    }
}
