using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.RenvaTor.Rendering;
/// <summary>One column-local number: its turnout and the identities of the
/// routes that carry it.</summary>
public sealed record UsCtcMachineLever(int Number, UsCtcMachineTurnout Turnout, IReadOnlyList<string> Identities);

/// <summary>One panel column: its levers and each direction's routes.</summary>
public sealed record UsCtcMachineColumn(
    string Key,
    Guid? ControlPointId,
    string Name,
    int Col,
    IReadOnlyList<UsCtcMachineLever> Levers,
    IReadOnlyDictionary<UsCtcMachineDirection, IReadOnlyList<UsCtcMachineRoute>> Routes)
{
    /// <summary>True when some direction carries at least one route.</summary>
    public bool HasKnob => Routes.Values.Any(routes => routes.Count > 0);
}

/// <summary>The typed lever-chart plan: the panel columns, the
/// <see cref="CodeButton"/> flag, and Diagnostics as the side channel.</summary>
public sealed record UsCtcMachineLayout(
    IReadOnlyList<UsCtcMachineColumn> Columns,
    bool CodeButton,
    IReadOnlyList<string> Diagnostics);

/// <summary>One candidate route paired with its numbering validation
/// Refusal.</summary>
public sealed record UsCtcMachineMatch(UsCtcMachineRoute Route, string? Refusal);
