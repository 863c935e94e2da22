using System.Collections.Generic;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// A lamp's own accessory output: its kind, DCC address, connection and per-aspect writes.
/// </summary>
public class LampOutputConfig
{
    /// <summary>
    /// Lamp output kinds; a new output defaults to the accessory kind.
    /// </summary>
    public const string AccessoryKind = "accessory";
    public const string SignalHeadKind = "signalHead";
    /// <summary>
    /// The highest accessory address allowed.
    /// </summary>
    public const int MaximumAddress = 2048;

    public string Kind { get; set; } = AccessoryKind;
    public int? DccAddress { get; set; }
    public System.Guid? ConnectionId { get; set; }
    public List<LampAspectOutput>? Aspects { get; set; }
}

/// <summary>
/// One aspect's accessory writes for a directly driven lamp, in order, with an optional
/// attached lamp.
/// </summary>
public class LampAspectOutput
{
    /// <summary>
    /// Name of the aspect these writes belong to.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public List<LampOutputWrite> Writes { get; set; } = [];
    public string? Lamp { get; set; }
}

/// <summary>
/// One accessory write: the address and whether it is set thrown or closed.
/// </summary>
public class LampOutputWrite
{
    public int Address { get; set; }
    public bool Thrown { get; set; }
}

/// <summary>
/// The element type code of the signal the lamp came from; empty when none is recorded.
/// </summary>
public class FormerSignalConfig
{
    public string ElementTypeCode { get; set; } = string.Empty;
}
