/*
 * Shows how many pieces of equipment the current company has, with a breakdown by kind. It loads
 * once from the constructor and does not wait for the result.
 */
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Company.Services;
using CytaVex.Equipments;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;

/// <summary>Dashboard widget: how much equipment the company has, by kind.</summary>
public class EquipmentCountWidgetViewModel : ViewModelBase
{
    public EquipmentCountWidgetViewModel(IEquipmentAppService equipment, ICompanyContextService company)
    {
        _ = LoadAsync(equipment, company.CurrentCompanyId ?? 0);
    }

    private async Task LoadAsync(IEquipmentAppService equipment, long companyId)
    {
        var all = await equipment.GetAllAsync(companyId);
        Count = all.Count;
        // Kinds appear in the order they are first seen. For example, two Router and one Printer
        // give "2 Router, 1 Printer"; an empty list gives an empty string.
        Summary = string.Join(", ", all.GroupBy(e => e.Kind).Select(g => $"{g.Count()} {g.Key}"));
    }

    [Reactive] public int Count { get; set; }
    [Reactive] public string Summary { get; set; } = string.Empty;
}
