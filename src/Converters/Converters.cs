using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CytaVex.Apps.MVVM.Services.Localization;

namespace CytaVex.Apps.Converters;

/// <summary>A view model to its view, through the view locator.</summary>
public class ViewLocatorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => ViewLocator.Locate(value);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A sidebar item's entity type to its icon.</summary>
public class EntityTypeToIcon : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Geometry.Parse(value switch
    {
        "Page" => "M4,4H10V10H4V4M14,4H20V10H14V4M4,14H10V20H4V14M14,14H20V20H14V14Z",
        "Equipment" => "M22.7,19L13.6,9.9C14.5,7.6 14,4.9 12.1,3C10.1,1 7.1,0.6 4.7,1.7L9,6L6,9L1.6,4.7C0.4,7.1 0.9,10.1 2.9,12.1C4.8,14 7.5,14.5 9.8,13.6L18.9,22.7C19.3,23.1 19.9,23.1 20.3,22.7L22.6,20.4C23.1,20 23.1,19.3 22.7,19Z",
        _ => "M12,2A10,10 0 1,0 12,22A10,10 0 1,0 12,2Z"
    });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A text key to its localized text in capitals.</summary>
public class LocalizeUpper : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? LanguageLocalizer.Instance[key].ToUpper(culture) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
