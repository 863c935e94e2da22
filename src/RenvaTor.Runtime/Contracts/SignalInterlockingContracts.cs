/*
 * Holds a signal's observed attachment to a block or switch, plus static checks for imported or
 * RenvaTor signal logic. ValidLogic accepts null or either logic constant; ValidCells bounds a
 * cell id list; LiteralColour maps an aspect name to a listed colour only under imported logic;
 * ValidAttachment checks an observation's role, source, end, required ids and leg text. The
 * methods share no state and need no call order.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

public sealed record SignalAttachmentObservation(
    string Role,
    Guid? BlockNodeId,
    string? BlockEnd,
    Guid? SwitchNodeId,
    string? SwitchLeg,
    string Source)
{
    public Guid? BlockMarkerCellId { get; init; }
    public Guid? SwitchCellId { get; init; }
}

public static class SignalLogicProtocol
{
    public const string RenvaTor = nameof(RenvaTor);
    public const string Imported = nameof(Imported);

    /// <summary>Closed allow-listed colours for imported logic.</summary>
    public static readonly ImmutableArray<string> ImportedColours =
        ImmutableArray.Create("Red", "White", "Yellow", "Green");

    public static bool ValidLogic(string? value) =>
        value is null or Imported or RenvaTor;

    /// <summary>
    /// Rejects a default array, more than 64 cells, any empty Guid or any duplicate; an empty array
    /// passes.
    /// </summary>
    public static bool ValidCells(ImmutableArray<Guid> cells) =>
        !cells.IsDefault && cells.Length <= 64 && cells.All(c => c != Guid.Empty) &&
        cells.Distinct().Count() == cells.Length;

    /// <summary>Allow-list membership for a concrete aspect name under
    /// logic; anything else is unresolved (null).</summary>
    public static string? LiteralColour(string logic, string? aspectName)
    {
        if (logic != Imported || aspectName is null) return null;
        // The match ignores case and returns the list's spelling, so "yellow" gives "Yellow"; an
        // unlisted name gives null.
        return ImportedColours.FirstOrDefault(colour =>
            colour.Equals(aspectName, StringComparison.OrdinalIgnoreCase));
    }

    public static bool ValidAttachment(SignalAttachmentObservation? value)
    {
        // A signal whose cell abuts no node carries no attachment, as a missing logic kind is valid.
        if (value is null) return true;
        if (value.Role is not ("Exit" or "Entry" or "Approach") ||
            value.Source is not ("Derived" or "Owner") ||
            value.BlockEnd is not (null or "End1" or "End2"))
            return false;
        // Exit and Entry need a block node or marker cell, while Approach needs a switch node or
        // cell.
        if (value.Role != "Approach" &&
            value.BlockNodeId is null &&
            value.BlockMarkerCellId is null)
            return false;
        if (value.Role == "Approach" &&
            value.SwitchNodeId is null &&
            value.SwitchCellId is null)
            return false;
        // A lifted comparison with null is false, so only an id that is present and empty fails
        // here.
        if (value.BlockNodeId == Guid.Empty || value.SwitchNodeId == Guid.Empty ||
            value.BlockMarkerCellId == Guid.Empty || value.SwitchCellId == Guid.Empty)
            return false;
        // A leg, when given, must be 1 to 64 characters with no leading or trailing whitespace and
        // no control characters.
        return value.SwitchLeg is null ||
            value.SwitchLeg is { Length: > 0 and <= 64 } &&
            value.SwitchLeg == value.SwitchLeg.Trim() &&
            !value.SwitchLeg.Any(char.IsControl);
    }
}
