/*
 * Exposes the current CRT settings, an Apply method and a Changed event.
 */
namespace NorraTia.App.Services;

public interface ICrtSettingsProvider
{
    CrtSettings Current { get; }

    event EventHandler? Changed;

    void Apply(CrtSettings settings);
}
