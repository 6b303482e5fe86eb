/*
 * Lists the names of the current company's equipment whose Kind is exactly "Device". It loads
 * once, from the constructor, and only when the signed-in permissions include Pages.Devices;
 * otherwise Devices stays empty. IsAvailable, the IConditionalWidget member, reports that same
 * check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Company.Services;
using CytaVex.Equipments;
using CytaVex.Modularity;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments.Devices;

/// <summary>Dashboard widget listing the company's devices; only for roles with the Devices permission.</summary>
public class DevicesWidgetViewModel : ViewModelBase, IConditionalWidget
{
    public const string Permission = "Pages.Devices";

    public DevicesWidgetViewModel(IEquipmentAppService equipment, ICompanyContextService company)
    {
        // The permission is checked before loading, so without it no equipment call is made.
        if (!IsAvailable) return;
        // The task is discarded, so the constructor returns at once and Devices is replaced when
        // the call completes. With no current company, 0 is passed as the company id.
        _ = LoadAsync(equipment, company.CurrentCompanyId ?? 0);
    }

    private async Task LoadAsync(IEquipmentAppService equipment, long companyId) =>
        Devices = [.. (await equipment.GetAllAsync(companyId)).Where(e => e.Kind == "Device").Select(e => e.Name)];

    /// <summary>
    /// If Permissions is null, this counts as not permitted.
    /// </summary>
    public bool IsAvailable => ApplicationLocalDataProvider.Permissions?.Contains(Permission) == true;

    [Reactive] public List<string> Devices { get; set; } = [];
}
