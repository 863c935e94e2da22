using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One hardware object in the unplaced tray: what it is, the address it answers to, and the band
/// of the plan its cell belongs in.
/// </summary>
public sealed class UnplacedHardwareRow
{
    public UnplacedHardwareRow(UnplacedHardwareObject source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public UnplacedHardwareObject Source { get; }

    public Guid TargetId => Source.TargetId;

    public string Name => Source.Name;

    /// <summary>The object's kind with a capital first letter, e.g. "Sensor".</summary>
    public string KindLabel => UnplacedHardwareTrayViewModel.KindLabelOf(Source);

    /// <summary>The plan band whose elements can stand for this object.</summary>
    public SwitchboardBand Band => UnplacedHardwareTrayViewModel.BandOf(Source);

    /// <summary>The object's own name, or its kind and address when it has none.</summary>
    public string Label => string.IsNullOrWhiteSpace(Source.Name) ? $"{KindLabel} {Source.Address}" : Source.Name;

    public string HardwareCode => Source.ProtocolId;

    public string AddressText => $"{KindLabel} address {Source.Address}";

    public string FullAddressDescription =>
        string.IsNullOrWhiteSpace(Source.ConnectionName)
            ? $"{Source.CanonicalAddress}, found by {Source.Origin}"
            : $"{Source.CanonicalAddress} on {Source.ConnectionName}, found by {Source.Origin}";
}
