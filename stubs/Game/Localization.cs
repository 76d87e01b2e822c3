// Stand-in for the game's Localization: the selected language's word table and "$token" replacement.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Words of the selected language by token. Localize replaces each "$token" in a text with its
/// word; a token with no word shows as "[token]".
/// </summary>
public class Localization
{
    public static Localization instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly Dictionary<string, string> m_gameWords = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>Creates the table for the language the player chose (the "language" setting, English by default).</summary>
    public static void Initialize()
    {
        instance = new Localization();
        instance.SetLanguage(PlayerPrefs.GetString("language", "English"));
    }

    public static void Shutdown()
    {
        instance = null;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches language: the setting is stored and a fresh table of the game's own words replaces the old one, so words plug-ins added are gone.</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        PlayerPrefs.SetString("language", language);
        m_translations = new Dictionary<string, string>(m_gameWords);
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>A word of the game's own files: it stays under every language (the stand-in has its words in English only).</summary>
    public void AddGameWord(string key, string text) => m_translations[key] = m_gameWords[key] = text;

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);

    /// <summary>Replaces every "$token" (letters, digits and '_') with its word.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i++]);
                continue;
            }
            int start = ++i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            string token = text.Substring(start, i - start);
            if (token.Length == 0) result.Append('$');
            else result.Append(m_translations.TryGetValue(token, out string word) ? word : "[" + token + "]");
        }
        return result.ToString();
    }
}
