// Working replacement of Jotunn's LocalizationManager: copies each mod's translations into the game's table for the current language, again after a language change.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        private readonly Dictionary<string, CustomLocalization> Localizations = new Dictionary<string, CustomLocalization>();
        private Localization appliedTo;
        private string appliedLanguage;

        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        /// <summary>The game's selected language, or the saved preference before the game has one.</summary>
        internal static string CurrentLanguage =>
            Localization.instance != null ? Localization.instance.GetSelectedLanguage() : PlayerPrefs.GetString("language", "English");

        /// <summary>Registers one localization per mod and applies it at once; false when the mod has one.</summary>
        public bool AddLocalization(CustomLocalization customLocalization)
        {
            if (!Localizations.TryAdd(customLocalization.SourceMod.GUID, customLocalization))
            {
                return false;
            }
            if (Localization.instance != null)
            {
                Apply(customLocalization, Localization.instance.GetSelectedLanguage());
            }
            return true;
        }

        /// <summary>A new game table, another language, or a table that lost the words, gets them again.</summary>
        internal void Update()
        {
            var game = Localization.instance;
            var language = game?.GetSelectedLanguage();
            if (game == appliedTo && language == appliedLanguage && !Localizations.Values.Any(localization => Lost(localization, game)))
            {
                return;
            }
            appliedTo = game;
            appliedLanguage = language;
            if (game != null)
            {
                foreach (var localization in Localizations.Values)
                {
                    Apply(localization, language);
                }
            }
        }

        internal void Reset()
        {
            Localizations.Clear();
            appliedTo = null;
            appliedLanguage = null;
        }

        /// <summary>True when the game's table no longer holds the first English word, as after SetLanguage.</summary>
        private static bool Lost(CustomLocalization localization, Localization game)
        {
            var first = localization.GetTranslations("English").Keys.FirstOrDefault();
            return game != null && first != null && !game.TryTranslate(first, out _);
        }

        /// <summary>English first, so a token the language lacks still reads in English.</summary>
        private static void Apply(CustomLocalization localization, string language)
        {
            foreach (var pair in localization.GetTranslations("English"))
            {
                Localization.instance.AddWord(pair.Key, pair.Value);
            }
            if (language != "English")
            {
                foreach (var pair in localization.GetTranslations(language))
                {
                    Localization.instance.AddWord(pair.Key, pair.Value);
                }
            }
        }
    }
}
