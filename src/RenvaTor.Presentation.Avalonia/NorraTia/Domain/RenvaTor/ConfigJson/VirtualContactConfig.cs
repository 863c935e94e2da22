/*
 * Plain settable data classes for a virtual contact's settings, the indicator references it is
 * measured from, and a block-owned internal signal, each with a public parameterless constructor
 * and non-null defaults for its string and list members.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

public class VirtualContactReference
{
    public VirtualContactReference() { }

    public Guid ReferenceIndicatorId { get; set; }

    public int Direction { get; set; }

    public string Alignment { get; set; } = "Head";

    public double DistanceMm { get; set; }

    public string? DistanceFormula { get; set; }
}

/// <summary>Virtual contact settings and the indicator references they are measured from.</summary>
public class VirtualContactConfig
{
    public VirtualContactConfig() { }

    public string MemoryMode { get; set; } = "Automatic";

    public int MemoryPeriodMs { get; set; }

    public int NormalState { get; set; }

    public bool ScheduledStopOnly { get; set; }

    public bool JoinLineUp { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new config holds no references rather than null.
    /// </summary>
    public List<VirtualContactReference> References { get; set; } = new();
}

/// <summary>Block-owned internal signal.</summary>
public class BlockInternalSignal
{
    public BlockInternalSignal() { }

    public uint SignalUid { get; set; }

    /// <summary>
    /// Slot and Facing default to empty strings, while both DCC addresses, the rotation and the
    /// element id stay null until set.
    /// </summary>
    public string Slot { get; set; } = string.Empty;

    public int? DccAddress { get; set; }

    public int? DccAddress2 { get; set; }

    public string Facing { get; set; } = string.Empty;

    public int? RotationRaw { get; set; }

    public Guid? SignalElementId { get; set; }
}
