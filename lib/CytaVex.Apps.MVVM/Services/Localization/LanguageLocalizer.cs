using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ReactiveUI;

namespace CytaVex.Apps.MVVM.Services.Localization;

/// <summary>
/// The UI strings of the current language, read from Strings/{language}.json beside the program.
/// English is complete; a language's own file (de, then de-LU) overrides it key by key.
/// </summary>
public sealed class LanguageLocalizer : ReactiveObject
{
    public static LanguageLocalizer Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _loaded = new();
    private Dictionary<string, string> _strings;
    private string _language = "en";

    private LanguageLocalizer()
    {
        _strings = Load(_language);
    }

    public string Language
    {
        get => _language;
        set
        {
            _strings = Load(value);
            this.RaiseAndSetIfChanged(ref _language, value);
        }
    }

    /// <summary>The text for <paramref name="key"/>, or the key itself when no file holds it.</summary>
    public string this[string key] => _strings.TryGetValue(key, out var text) ? text : key;

    /// <summary>The merged strings of a language, cached after the first read.</summary>
    public Dictionary<string, string> Load(string language)
    {
        if (_loaded.TryGetValue(language, out var cached))
            return cached;

        var merged = new Dictionary<string, string>(ReadFile("en"));
        var neutral = language.Split('-')[0];
        foreach (var name in new[] { neutral, language })
            if (name != "en")
                foreach (var pair in ReadFile(name))
                    merged[pair.Key] = pair.Value;
        return _loaded[language] = merged;
    }

    private static Dictionary<string, string> ReadFile(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Strings", name + ".json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }
}
