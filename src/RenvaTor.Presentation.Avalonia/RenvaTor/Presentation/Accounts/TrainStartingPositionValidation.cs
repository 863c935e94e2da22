/*
 * Validates an optional starting-position report attached to a placement board. The report's
 * header must match the board's source and be well bounded. Every row must have a unique id, pass
 * the row rules and, when a block is given, belong to that block.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Guards starting-position metadata as authored board evidence.</summary>
public static partial class TrainStartingPositionValidation
{
    public static bool Valid(TrainStartingPositionReport? report, string source, Guid? blockNodeId = null)
    {
        // A missing report is accepted; only metadata that is present gets checked.
        if (report is null)
            return true;
        // An import time is accepted only with a zero UTC offset. Skipped reasons must all be
        // protocol tokens.
        if (report.Source != source || report.Rows.IsDefault || report.Skipped.IsDefault
            || report.Rows.Length > 1000 || report.Skipped.Length > 64 || report.Skipped.Any(reason
                => !TrainStartingPositionProtocol.IsToken(reason)) || report.SourceFileName is { Length: > 260 }
            || report.SourceFileName?.Any(char.IsControl) == true
            || report.ImportedAt is { Offset: var offset } && offset != TimeSpan.Zero)
            return false;
        var seen = new HashSet<Guid>();
        // The HashSet.Add inside All rejects the second row that reuses an id, and stops
        // evaluating at that row.
        return report.Rows.All(row => row is not null && row.Id != Guid.Empty && seen.Add(row.Id) && Row(row)
                                      && (blockNodeId is null || row.BlockNodeId == blockNodeId.Value));
    }
    /// <summary>
    /// One row: named block and train, a known status, a reason that is empty or a token, an end of
    /// 0 or 1 when given, and recorded distances within bounds.
    /// </summary>
    private static bool Row(TrainStartingPositionRow row)
        => Name(row.BlockName) && Name(row.TrainName)
            && TrainStartingPositionProtocol.IsStatus(row.Status)
            && (string.IsNullOrEmpty(row.Reason) || TrainStartingPositionProtocol.IsToken(row.Reason))
            && row.FacingEnd is null or 0 or 1
            && (row.FacingEdgeId is null || row.FacingEdgeId != Guid.Empty)
            && Distance(row.HeadFromFacedEndMm) && Distance(row.OverhangMm);
    /// <summary>
    /// Allows an empty string, but not null, over 240 characters or control characters.
    /// </summary>
    private static bool Name(string? value)
        => value is { Length: <= 240 } && !value.Any(char.IsControl);
    /// <summary>
    /// Null passes. NaN and infinities fail before the 0 to 1,000,000 mm range is tested.
    /// </summary>
    private static bool Distance(double? value)
        => value is null || double.IsFinite(value.Value) && value.Value is >= 0 and <= 1000000;
}
