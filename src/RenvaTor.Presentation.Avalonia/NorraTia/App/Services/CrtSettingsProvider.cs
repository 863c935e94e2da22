namespace NorraTia.App.Services;

/// <summary>
/// App-wide holder for the current <see cref="CrtSettings"/>.
/// </summary>
public sealed class CrtSettingsProvider : ICrtSettingsProvider
{
    private readonly Action<Action> _post;

    public CrtSettingsProvider()
        : this(UiDispatch.Post) { }

    /// <summary>The injectable overload used by tests.</summary>
    public CrtSettingsProvider(Action<Action> post)
    {
        // Null is rejected at construction so Apply cannot fail later when posting.
        _post = post ?? throw new ArgumentNullException(nameof(post));
        Current = CrtSettings.Default;
    }

    /// <summary>The active settings. Initialized to defaults.</summary>
    public CrtSettings Current { get; private set; }

    /// <summary>Raised after <see cref="Apply"/> stores a new value.</summary>
    public event EventHandler? Changed;

    /// <summary>Stores the provided settings (clamped) and posts
    /// <see cref="Changed"/> to the UI dispatcher, whether or not the value
    /// actually differs from the last stored one.</summary>
    public void Apply(CrtSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Clamping happens when the value is stored, so Current always holds in-range values.
        Current = settings.Clamped();
        // Current is set before posting, so queued handlers read the latest value, possibly one
        // from a later Apply.
        _post(() => Changed?.Invoke(this, EventArgs.Empty));
    }
}
