/*
 * Page listing the current company's equipment, loaded on demand by InitializeAsync rather than in
 * the constructor. Selecting an item adds it to the host's recent sidebar items. An optional
 * SidebarEntityItem given at construction selects the matching equipment once loading is done,
 * which records it as recent through the same subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.MVVM.ViewModels.Interfaces;
using CytaVex.Apps.ViewModels.Home;
using CytaVex.Company.Services;
using CytaVex.Equipments;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;

/// <summary>The current company's equipment; opening one adds it to the sidebar's recent items.</summary>
public class EquipmentsViewModel : ViewModelBase, IRoutableViewModel, ILazyLoaderViewModel
{
    private readonly IEquipmentAppService _equipment;
    private readonly ICompanyContextService _company;
    private readonly SidebarEntityItem? _openItem;

    public EquipmentsViewModel(IScreen screen, IEquipmentAppService equipment, ICompanyContextService company,
        SidebarEntityItem? openItem = null)
    {
        HostScreen = screen;
        _equipment = equipment;
        _company = company;
        _openItem = openItem;
        // Null selections are filtered out, so clearing the selection adds nothing. A recent item
        // is only added when the host screen is a MasterPageViewModel; otherwise the selection is
        // not recorded.
        this.WhenAnyValue(x => x.SelectedEquipment).WhereNotNull()
            .Subscribe(e => (HostScreen as MasterPageViewModel)?.AddRecent(EquipmentsModule.ToSidebarItem(e)));
    }

    public ObservableCollection<EquipmentDto> Items { get; } = [];
    [Reactive] public EquipmentDto? SelectedEquipment { get; set; }

    public IScreen HostScreen { get; }
    public string? UrlPathSegment => "equipments";
    public bool IsLoaded { get; set; }
    public event EventHandler<bool>? LoadedEvent;

    public async Task InitializeAsync()
    {
        // Clearing first means a repeated call replaces the list instead of appending a second
        // copy.
        Items.Clear();
        foreach (var item in await _equipment.GetAllAsync(_company.CurrentCompanyId ?? 0))
            Items.Add(item);
        // IsLoaded and LoadedEvent are set only after every item has been added.
        IsLoaded = true;
        LoadedEvent?.Invoke(this, true);
        // Selection waits until the items are loaded. If no item has the entity's Id, or EntityId
        // is null, FirstOrDefault gives null and nothing is added as recent.
        if (_openItem != null)
            SelectedEquipment = Items.FirstOrDefault(e => e.Id == _openItem.EntityId);
    }
}
