using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>A page or an item pinned to the sidebar: Key is a page type name or an item id.</summary>
public sealed record PinnedItemSetting(string Name, string EntityType, string Key, long? EntityId = null);

public sealed class AppSettings
{
    public bool RememberMe { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public long? DefaultCompanyId { get; set; }
    public double? SidebarWidth { get; set; }
    public Dictionary<string, int>? DashboardWidgetOrder { get; set; }
    public List<string>? DashboardHiddenWidgets { get; set; }
    public List<PinnedItemSetting>? PinnedItems { get; set; }
}

/// <summary>The user's settings, kept as JSON in the app-data folder.</summary>
public sealed class AppSettingsManager
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "CytaVex", "appsettings.json");

    public static AppSettingsManager Instance { get; private set; } = new(DefaultPath);

    /// <summary>Reads the settings from another file from now on (tests redirect it).</summary>
    public static void UsePath(string path) => Instance = new AppSettingsManager(path);

    private AppSettingsManager(string path)
    {
        FilePath = path;
        try
        {
            Settings = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (JsonException)
        {
            Settings = new AppSettings();
        }
    }

    public string FilePath { get; }

    public AppSettings Settings { get; }

    public async Task SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(Settings));
    }
}
