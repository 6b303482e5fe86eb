using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CytaVex.Apps.MVVM.Services.Localization;

namespace CytaVex.Apps.MVVM.Extensions;

/// <summary>A localized text that follows the language: from a fixed key, or from a bound key.</summary>
public class LanguageLocalizeExtension : MarkupExtension
{
    private readonly string? _key;
    private readonly BindingBase? _keyBinding;

    public LanguageLocalizeExtension(string key) => _key = key;

    public LanguageLocalizeExtension(BindingBase keyBinding) => _keyBinding = keyBinding;

    public override object ProvideValue(IServiceProvider? serviceProvider)
    {
        var language = new Binding(nameof(LanguageLocalizer.Language)) { Source = LanguageLocalizer.Instance };
        if (_keyBinding is null)
        {
            language.Converter = new FuncValueConverter<string, string>(_ => LanguageLocalizer.Instance[_key!]);
            return language;
        }

        return new MultiBinding
        {
            Bindings = { _keyBinding, language },
            Converter = new FuncMultiValueConverter<object?, string>(values =>
            {
                using var e = values.GetEnumerator();
                return e.MoveNext() && e.Current is string key ? LanguageLocalizer.Instance[key] : string.Empty;
            })
        };
    }
}
