using System.Globalization;
using CytaVex.Apps.MVVM.Services.Localization;

namespace Platform.Common.Services;

/// <summary>Applies the UI language: the thread cultures and the localizer's strings.</summary>
public sealed class LanguageManager
{
    public static LanguageManager Current { get; } = new();

    public void SetCultureInfo(string name)
    {
        var culture = CultureInfo.GetCultureInfo(name);
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        LanguageLocalizer.Instance.Language = name;
    }

    public void Preload(string name) => LanguageLocalizer.Instance.Load(name);
}
