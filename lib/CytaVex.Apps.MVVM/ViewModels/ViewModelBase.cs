using ReactiveUI;

namespace CytaVex.Apps.MVVM.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
