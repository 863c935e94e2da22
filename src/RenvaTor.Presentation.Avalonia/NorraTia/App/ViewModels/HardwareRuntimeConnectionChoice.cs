using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One connection of the hardware runtime as the account and drive screens offer it: the runtime's
/// row, with the few readings those screens choose by.
/// </summary>
public sealed record HardwareRuntimeConnectionChoice(HardwareRuntimeConnection Source)
{
    public Guid ConnectionId => Source.ConnectionId;

    /// <summary>The row's name, used wherever track power of this station is shown.</summary>
    public string TrackPowerLabel => Source.DisplayName;

    /// <summary>An open transport: a connected bus, or a listener accepting phones.</summary>
    public bool IsLive => !Source.TransportReleased && Source.Phase is "Connected" or "Listening";

    public bool IsWiThrottleListener =>
        string.Equals(Source.DriverType, WiThrottleListenerText.DriverType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bus that drives the layout (track power, locomotives, accessories): every row but a phone
    /// listener and a feedback-only HSI-88 interface.
    /// </summary>
    public bool IsCommandStationBus => !IsWiThrottleListener && Source.Hsi88 is null;

    /// <summary>The operator's words for the row's state, else its phase.</summary>
    public string Status => string.IsNullOrWhiteSpace(Source.OperatorState) ? Source.Phase : Source.OperatorState!;

    public string ConnectAPhone => WiThrottleListenerText.ConnectAPhone(Source);

    public override string ToString() => Source.DisplayName;
}
