using System;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.ViewModels.Interfaces;

/// <summary>A page whose data loads after it is shown; LazyLoadingPanel starts InitializeAsync.</summary>
public interface ILazyLoaderViewModel
{
    bool IsLoaded { get; set; }

    Task InitializeAsync();

    event EventHandler<bool> LoadedEvent;
}
