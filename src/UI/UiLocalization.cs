/*
 * Registers Ironbound's English and Turkish UI strings from embedded JSON with Jotunn and serves
 * them through static Text and Format calls that fall back to caller text when no instance is live
 * or a key is unknown. The constructor reaches Jotunn's registry and Valheim's live translation
 * table by reflection, snapshotting prefixed keys that already existed so Dispose can put them
 * back. A GUID may be registered once, and a failed construction disposes itself before
 * rethrowing. Dispose drops the registration, restores or strips prefixed entries in the original
 * and any replacement native table, and clears the static instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Ironbound.UI
{
    /// <summary>First-class Ironbound translations for Valheim's instant runtime language switching.</summary>
    internal sealed class UiLocalization : IDisposable
    {
        /// <summary>
        /// Every token carries this prefix, which is how the snapshot and Restore recognise keys
        /// owned here.
        /// </summary>
        private const string Prefix = "ironbound_ui_";
        /// <summary>
        /// Set only after registration succeeds and cleared in Dispose.
        /// </summary>
        private static UiLocalization current;

        private readonly CustomLocalization translations;
        private readonly Dictionary<string, CustomLocalization> registry;
        /// <summary>
        /// Kept so Dispose can clean it even if the game later swaps in a new dictionary.
        /// </summary>
        private readonly Dictionary<string, string> originalTable;
        /// <summary>
        /// Prefixed entries present before registration, so Dispose restores them rather than
        /// deleting them.
        /// </summary>
        private readonly Dictionary<string, string> originalValues;
        private readonly string guid;
        private bool disposed;

        /// <summary>
        /// Defaults to English when no language is stored.
        /// </summary>
        internal static string Language => PlayerPrefs.GetString("language", "English");
        /// <summary>
        /// Example: Token("Menu.Title") gives ironbound_ui_menu_title.
        /// </summary>
        internal static string Token(string id) => Prefix + id.Replace('.', '_').ToLowerInvariant();

        internal UiLocalization(BepInPlugin metadata)
        {
            guid = metadata.GUID;
            registry = AccessTools.Field(typeof(LocalizationManager), "Localizations")?
                    .GetValue(LocalizationManager.Instance) as
                Dictionary<string, CustomLocalization> ?? throw new NotSupportedException("Jotunn localization cleanup registry changed.");
            // Refused before anything is changed, so the existing registration stays intact.
            if (registry.ContainsKey(guid)) throw new InvalidOperationException("Ironbound localization is already registered.");
            originalTable = NativeTable() ?? throw new NotSupportedException("Valheim localization cleanup table changed.");
            // Copied into a new dictionary so later writes to the table do not alter the snapshot.
            originalValues = originalTable?
                .Where(pair => pair.Key.StartsWith(Prefix, StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key, pair => pair.Value) ?? new();
            translations = new CustomLocalization(metadata);
            try
            {
                foreach (var language in new[] { "English", "Turkish" })
                {
                    // A missing resource throws, which the catch below turns into a full rollback.
                    using var stream = typeof(UiLocalization).Assembly.GetManifestResourceStream(
                        "Ironbound.Translations." + language + ".json") ?? throw new FileNotFoundException(
                        "Embedded translations missing: " + language);
                    using var reader = new StreamReader(stream);
                    translations.AddJsonFile(language, reader.ReadToEnd());
                }
                // English must yield at least one key, since Text and Restore both use English as
                // the master key list.
                if (translations.GetTranslations("English").Count == 0 ||
                    !LocalizationManager.Instance.AddLocalization(translations))
                    throw new InvalidOperationException("Ironbound translations could not be registered.");
                // Published only now, so Text never sees a half-built instance.
                current = this;
            }
            catch
            {
                // Undoes whatever was registered before the failure, then rethrows the original
                // exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the fallback unless an instance is live and the token exists in English; a
        /// present token is translated through its "$"-prefixed form.
        /// </summary>
        internal static string Text(string id, string fallback)
        {
            if (current == null) return fallback;
            string token = Token(id);
            return current.translations.Contains("English", token)
                ? current.translations.TryTranslate("$" + token) : fallback;
        }

        /// <summary>
        /// If the translated pattern cannot be filled by the values, the fallback pattern is tried;
        /// a malformed fallback still throws.
        /// </summary>
        internal static string Format(string id, string fallback, params object[] values)
        {
            try { return string.Format(CultureInfo.CurrentCulture, Text(id, fallback), values); }
            catch (FormatException) { return string.Format(CultureInfo.CurrentCulture, fallback, values); }
        }

        /// <summary>
        /// Null when Valheim's localization is not initialised or the private field cannot be read
        /// as a string dictionary.
        /// </summary>
        private static Dictionary<string, string> NativeTable() =>
            Localization.instance == null ? null : AccessTools.Field(typeof(Localization), "m_translations")?
                .GetValue(Localization.instance) as Dictionary<string, string>;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Removes the registry entry only while it still points to this object, leaving any
            // other registration under the GUID alone.
            if (registry.TryGetValue(guid, out var stored) && stored == translations) registry.Remove(guid);
            Restore(originalTable);
            var latest = NativeTable();
            // If the game replaced its table since construction, the new one is cleaned too.
            if (latest != originalTable) Restore(latest);
            translations.ClearAll();
            if (current == this) current = null;
        }

        /// <summary>
        /// Touches only keys whose current value still equals one of our translations in some
        /// language, so values others changed since are kept. In the original table a snapshotted
        /// value is put back; otherwise the key is removed.
        /// </summary>
        private void Restore(Dictionary<string, string> table)
        {
            if (table == null) return;
            foreach (string key in translations.GetTranslations("English").Keys)
            {
                if (table.TryGetValue(key, out string ours) &&
                    translations.GetLanguages().Any(language =>
                        translations.GetTranslations(language).TryGetValue(key, out string value) && ours == value))
                {
                    if (table == originalTable && originalValues.TryGetValue(key, out string original)) table[key] = original;
                    else table.Remove(key);
                }
            }
        }
    }
}
