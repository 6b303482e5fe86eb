using System.Linq;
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
        equipment.GetAllAsync(company.CurrentCompanyId ?? 0).ContinueWith(t =>
        {
            Count = t.Result.Count;
            Summary = string.Join(", ", t.Result.GroupBy(e => e.Kind).Select(g => $"{g.Count()} {g.Key}"));
        });
    }

    [Reactive] public int Count { get; set; }
    [Reactive] public string Summary { get; set; } = string.Empty;
}
