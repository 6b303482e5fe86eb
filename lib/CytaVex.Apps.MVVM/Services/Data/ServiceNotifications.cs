using ReactiveUI;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>App-wide signals; the shell's busy overlay follows IsBusy.</summary>
public sealed class ServiceNotifications : ReactiveObject
{
    public static ServiceNotifications Instance { get; } = new();

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public void RaiseIsBusyWithTask(bool isBusy) => IsBusy = isBusy;
}
