/*
 * Decides whether a turnout speed observation is consistent enough to show operators. Null is
 * allowed. Otherwise, point-specific fields, ceilings, reasons and source metadata must agree with
 * whether a limiting point is named, and all text is bounded and trimmed.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Guards turnout ceilings before they enter operator workspace models.</summary>
public static class TurnoutSpeedValidation
{
    public static bool Valid(TurnoutSpeedObservation? value)
    {
        if (value is null)
            return true;
        // Most later rules branch on whether a limiting point is identified.
        var point = value.LimitingPointId is not null;
        // The frog number must be between 0.1 and 999.9 with at most one decimal: 7.5 passes
        // because 75 truncates to 75, while 7.25 gives 72.5 and fails. A ceiling needs a point and
        // a match that is not false. An undecided match needs a reason, and a digest must be 64
        // hex characters.
        if (value.MaximumSpeedMph is < 0 || value.FrogNumber is { } frog
            && (!value.FrogNumberKnown || frog is < 0.1m or > 999.9m || decimal.Truncate(frog * 10) != frog * 10)
            || value.OperatingClass is not null && (!value.OperatingClassKnown || !Text(value.OperatingClass, 128))
            || !point && (value.FrogNumberKnown || value.FrogNumber is not null || value.DivergingRoute is not null
                          || value.FacingPoint is not null || value.OperatingClassKnown || value.OperatingClass is not null)
            || value.Matched is false && value.MaximumSpeedMph is not null
            || value.MaximumSpeedMph is not null && !point || value.Matched is null && value.Reason is null
            || value.Reason is not null && !PhysicalStartupValidation.ValidReason(value.Reason)
            || !Text(value.SourceKind, 128) || value.SourceDigest is { } sourceDigest
            && (sourceDigest.Length != 64 || !sourceDigest.All(Uri.IsHexDigit)))
            return false;
        // With a point, the incoming and outgoing edges must be distinct and non-empty and the
        // phase must be "approach" or "retained". Without a point, no name, edges or phase may
        // appear.
        return (point
                   ? Point(value.LimitingPointId) && value.IncomingEdgeId is { } entry && entry != Guid.Empty
                     && value.OutgoingEdgeId is { } exit && exit != Guid.Empty && exit != entry
                     && value.Phase is "approach" or "retained"
                   : value.LimitingPointName is null && value.IncomingEdgeId is null && value.OutgoingEdgeId is null
                     && value.Phase is null)
               && (value.LimitingPointName is null || Text(value.LimitingPointName, 512))
               && !value.SourceCitations.IsDefault && value.SourceCitations.Length <= 256
               && value.SourceCitations.All(citation => Text(citation, 4096));
    }
    private static bool Point(string value)
    {
        // 38 is the 36-character hyphenated GUID plus the "/2" suffix.
        if (value.Length > 38 || value != value.Trim())
            return false;
        // Strips the second-points suffix so only the GUID is parsed.
        var guid = value.EndsWith("/2", StringComparison.Ordinal) ? value[..^2] : value;
        // Accepts compact or hyphenated GUID text but not the empty GUID.
        return (Guid.TryParseExact(guid, "N", out var parsed) || Guid.TryParseExact(guid, "D", out parsed))
               && parsed != Guid.Empty;
    }
    /// <summary>
    /// Text must be non-empty, within the limit, free of leading or trailing whitespace and free of
    /// control characters.
    /// </summary>
    private static bool Text(string value, int maximum)
        => value is { Length: > 0 } && value.Length <= maximum && value == value.Trim() && !value.Any(char.IsControl);
}
