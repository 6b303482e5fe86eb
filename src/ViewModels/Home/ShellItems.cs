using System;
using Avalonia.Media;
using CytaVex.Modularity;
using CytaVex.Realtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.Home;

/// <summary>A pinned or recent sidebar item: a page (Key is its type name) or an entity of a page.</summary>
public sealed record SidebarEntityItem(string Name, string EntityType, string Key, long? EntityId = null)
{
    public Type? PageType => Type.GetType(Key);
}

/// <summary>A row of the menu: a category header, or a page of a menu contribution.</summary>
public class MenuEntry : ReactiveObject
{
    public MenuEntry(string category, MenuContribution? page = null)
    {
        Category = category;
        Page = page;
        Text = page?.Text ?? category;
        Icon = page is null ? null : Geometry.Parse(page.Icon);
    }

    public string Category { get; }
    public MenuContribution? Page { get; }
    public bool IsCategoryHeader => Page is null;
    public string Text { get; }
    public Geometry? Icon { get; }
    public bool HasRedHoverBackground => Page?.HasRedHoverBackground == true;
    public string? ShortcutHint { get; init; }
    [Reactive] public bool IsExpanded { get; set; } = true;
    [Reactive] public bool IsSelected { get; set; }
    [Reactive] public int BadgeCount { get; set; }
}

/// <summary>A notification of the realtime channel as the list shows it.</summary>
public class NotificationItem
{
    public NotificationItem(NotificationDto dto)
    {
        Dto = dto;
    }

    public NotificationDto Dto { get; }
    public string Title => Dto.Title;
    public string Detail => Dto.Detail;
    public string Status => Dto.Status;
    public string WhenText => Dto.CreatedAt?.ToLocalTime().ToString("g") ?? string.Empty;
    public bool HasWhen => Dto.CreatedAt.HasValue;
    public bool IsUnread => !Dto.IsRead;
    public bool IsOpenable => !string.IsNullOrEmpty(Dto.Target);
    public double RowOpacity => IsUnread ? 1 : 0.6;
}
