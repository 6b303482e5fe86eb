/*
 * Keeps the shell's side and top panel contents in one shared instance and raises change
 * notifications, so bound views show or hide a panel as its content is set or cleared. Opening
 * fills one panel; closing clears panels by reference, or both on null.
 */
using System.Threading.Tasks;
using ReactiveUI;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>The shell's two sliding panels: the side panel and the top panel.</summary>
public sealed class SlidingContentService : ReactiveObject
{
    public static SlidingContentService Instance { get; } = new();

    private object? _slidingContent;
    private object? _slidingTopContent;

    public object? SlidingContent
    {
        get => _slidingContent;
        private set => this.RaiseAndSetIfChanged(ref _slidingContent, value);
    }

    public object? SlidingTopContent
    {
        get => _slidingTopContent;
        private set => this.RaiseAndSetIfChanged(ref _slidingTopContent, value);
    }

    public Task OpenSlidingContentAsync<T>(T content, bool onTop = false)
    {
        // The other panel keeps its content, so both can be open at once.
        if (onTop) SlidingTopContent = content;
        else SlidingContent = content;
        return Task.CompletedTask;
    }

    /// <summary>Closes the panel showing <paramref name="content"/>; null closes whatever is open.</summary>
    public void CloseSlidingContent<T>(T? content)
    {
        // Matching is by reference, so an equal but distinct object leaves its panel open. Both
        // checks run, so content shown in both panels clears both.
        if (content is null || ReferenceEquals(SlidingContent, content)) SlidingContent = null;
        if (content is null || ReferenceEquals(SlidingTopContent, content)) SlidingTopContent = null;
    }
}
