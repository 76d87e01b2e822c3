// Working replacement of Jotunn's CustomLocalization: one mod's translation tables by language, read from flat JSON objects.
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        public CustomLocalization(BepInPlugin sourceMod)
        {
            SourceMod = sourceMod;
        }

        public BepInPlugin SourceMod { get; }

        /// <summary>Adds the tokens of a JSON object such as { "token": "text" } to the language's table.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            using var json = JsonDocument.Parse(fileContent);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("A translation file must hold one JSON object of token: text pairs.");
            }
            if (!tables.TryGetValue(language, out var table))
            {
                tables[language] = table = new Dictionary<string, string>();
            }
            foreach (var pair in json.RootElement.EnumerateObject())
            {
                table[pair.Name] = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString() : pair.Value.GetRawText();
            }
        }

        /// <summary>The language's table; empty when the language has none.</summary>
        public Dictionary<string, string> GetTranslations(string language) =>
            tables.TryGetValue(language, out var table) ? table : new Dictionary<string, string>();

        public IEnumerable<string> GetLanguages() => tables.Keys;

        public bool Contains(string language, string token) =>
            tables.TryGetValue(language, out var table) && table.ContainsKey(token.TrimStart('$'));

        /// <summary>The text for "$token" in the current language, else in English, else the word itself.</summary>
        public string TryTranslate(string word)
        {
            var token = word.TrimStart('$');
            foreach (var language in new[] { LocalizationManager.CurrentLanguage, "English" })
            {
                if (tables.TryGetValue(language, out var table) && table.TryGetValue(token, out var text))
                {
                    return text;
                }
            }
            return word;
        }

        public void ClearAll()
        {
            tables.Clear();
        }
    }
}
