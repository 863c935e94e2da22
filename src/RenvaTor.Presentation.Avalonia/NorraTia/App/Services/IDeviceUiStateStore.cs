/*
 * Loads and saves UI state for the device, and Save reports success as a bool.
 */
namespace NorraTia.App.Services;

public interface IDeviceUiStateStore
{
    DeviceUiState Load();

    bool Save(DeviceUiState state);
}
