using System.Reactive;
using System.Reactive.Linq;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Assistant;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.Home;

/// <summary>The AI assistant in the top sliding panel: a question and the model's answer.</summary>
public class AiAssistantViewModel : ViewModelBase
{
    public AiAssistantViewModel(IAssistantModel model)
    {
        AskCommand = ReactiveCommand.CreateFromTask(async () => { Answer = await model.AskAsync(Question); },
            this.WhenAnyValue(x => x.Question, q => !string.IsNullOrWhiteSpace(q)));
    }

    [Reactive] public string Question { get; set; } = string.Empty;
    [Reactive] public string Answer { get; set; } = string.Empty;
    public ReactiveCommand<Unit, Unit> AskCommand { get; }
}
