
namespace NorraTia.App.Services;

/// <summary>
/// Remembers the operator's current device choices for just this session.
/// </summary>
public sealed class InMemoryDeviceUiStateStore : IDeviceUiStateStore
{
    /// <summary>
    /// Every session starts from the default because nothing is persisted here.
    /// </summary>
    private DeviceUiState _state = DeviceUiState.Default;

    public DeviceUiState Load() => _state;

    public bool Save(DeviceUiState state)
    {
        _state = state;
        // Save cannot fail in memory, so it always reports success.
        return true;
    }
}
