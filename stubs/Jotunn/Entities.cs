// Stand-in for Jötunn.Entities: a custom piece and a mod's translations (flat JSON per language).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Newtonsoft.Json;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
{
    public GameObject PiecePrefab { get; } = prefab;
    public Piece Piece { get; } = prefab.GetComponent<Piece>();
    internal PieceConfig Config = config;
}

public class CustomLocalization
{
    private readonly Dictionary<string, Dictionary<string, string>> _words = new();

    public CustomLocalization() => Localization.OnLanguageChange += Apply;

    public void AddJsonFile(string language, string fileContent)
    {
        if (!_words.TryGetValue(language, out var words)) _words[language] = words = new();
        foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent)) words[pair.Key] = pair.Value;
        Apply();
    }

    // The game's selected language, then English; the word itself where neither has it.
    public string TryTranslate(string word)
    {
        string key = word.TrimStart('$');
        return Find(Localization.instance?.GetSelectedLanguage() ?? "English", key) ?? Find("English", key) ?? word;
    }

    private string Find(string language, string key) =>
        _words.TryGetValue(language, out var words) && words.TryGetValue(key, out string text) ? text : null;

    // Gives the game's Localization the words in its selected language, so Localize resolves "$key".
    private void Apply()
    {
        foreach (string key in _words.Values.SelectMany(w => w.Keys).Distinct()) Localization.instance?.AddWord(key, TryTranslate(key));
    }
}
