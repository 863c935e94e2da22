using Avalonia.Threading;

namespace NorraTia.App.Services;

/// <summary>Marshals background progress onto the UI thread for Session logs.</summary>
public sealed class SessionStepSink : IProgress<string>
{
    private readonly Action<string> _publish;

    /// <param name="publish">Invoked on the UI thread (e.g. append to <see cref="SessionViewModel.SessionLog"/>).</param>
    public SessionStepSink(Action<string> publish) =>
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));

    public void Report(string value)
    {
        // Null, empty and whitespace-only messages are dropped here, so they never reach the
        // publish callback.
        if (string.IsNullOrWhiteSpace(value))
            return;
        UiDispatch.Post(() => _publish(value));
    }
}
