using Microsoft.AspNetCore.Components;

namespace Rennedex.PowerTools.Components.Controls;

/// <summary>
/// Production shows a friendly message only; Development also shows the exception details.
/// </summary>
public enum RennedexErrorDisplayMode
{
    Production,
    Development
}

/// <summary>
/// An error that reached an error boundary, with where and when it happened.
/// </summary>
public sealed class RennedexErrorContext
{
    public RennedexErrorContext(Exception exception, string url)
    {
        Exception = exception;
        Url = url;
    }

    public Exception Exception { get; }
    public string Url { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.Now;
}

/// <summary>
/// Passed to OnError handlers. Setting <see cref="Handled"/> tells the boundary not to show its
/// error template.
/// </summary>
public sealed class RennedexErrorEventArgs : EventArgs
{
    public RennedexErrorEventArgs(RennedexErrorContext context)
    {
        Context = context;
    }

    public RennedexErrorContext Context { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// Holds the current error of a component tree. The root creates one when error handling is on
/// and hands it to its <see cref="RennedexErrorBoundary"/>.
/// </summary>
public sealed class RennedexErrorState
{
    private readonly NavigationManager _navigationManager;

    public RennedexErrorState(NavigationManager navigationManager)
    {
        _navigationManager = navigationManager;
    }

    /// <summary>The error being shown, or null when there is none.</summary>
    public RennedexErrorContext? CurrentError { get; private set; }

    /// <summary>Raised after an error is shown or cleared.</summary>
    public event Action? OnErrorStateChanged;

    /// <summary>
    /// The boundary's handler, asked first about each error; it answers whether the error was handled.
    /// </summary>
    public Func<RennedexErrorContext, Task<bool>>? OnErrorOccurred { get; set; }

    /// <summary>Makes <paramref name="exception"/> the current error and notifies listeners.</summary>
    public async Task ShowException(Exception exception)
    {
        var context = new RennedexErrorContext(exception, _navigationManager.Uri);
        CurrentError = context;
        if (OnErrorOccurred != null)
            await OnErrorOccurred(context);
        OnErrorStateChanged?.Invoke();
    }

    /// <summary>Clears the current error and notifies listeners.</summary>
    public void Recover()
    {
        if (CurrentError == null)
            return;
        CurrentError = null;
        OnErrorStateChanged?.Invoke();
    }
}
