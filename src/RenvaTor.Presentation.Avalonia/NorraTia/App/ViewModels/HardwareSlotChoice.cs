/*
 * Describes one numbered hardware slot for account setup: an open slot is labelled as such, and
 * any other slot shows the connection's name and driver details.
 */
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Numbered hardware connection slot for account-setup combo boxes.</summary>
public sealed record HardwareSlotChoice(int Slot, HardwareConnectionSettings Settings)
{
    public string ConnectionId => Settings.ConnectionId;
    public bool IsOpen => UserAccountViewModel.IsOpenHardwareSlot(Settings);
    public string Label
    {
        get
        {
            if (!IsOpen)
            {
                return $"Slot {Slot} · {Settings.DisplayName}";
            }

            return $"Slot {Slot} · Open slot";
        }
    }

    /// <summary>
    /// Open slots have an empty detail; otherwise it is the driver type, with " · " and the
    /// connection string appended when that string is non-empty.
    /// </summary>
    public string Detail => IsOpen ? "" :
        string.IsNullOrEmpty(Settings.ConnectionString)
            ? Settings.DriverType
            : Settings.DriverType + " · " + Settings.ConnectionString;

}
