/*
 * Builds a SHA-256 fingerprint of the current speed-calibration profiles for a set of locomotives,
 * and checks stored fingerprints against it. FromPlan and FromConsist collect locomotive ids and
 * hand them to Capture, which normalises the ids, writes each profile into a versioned
 * pipe-delimited payload and hashes it. An empty id set or any missing profile yields null instead
 * of a digest. IsBound and Matches accept only a 64-character lowercase hex string, so a null
 * identity never matches.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Complete current-duty identity for dynamic-speed calibration. A sealed route
/// or grade cannot prove that reluctance, CV3/CV4, reference calibration, or
/// configured curve state stayed unchanged. The absence of a current profile is represented by
/// <see cref="NativeCalibrationZoneBaseline.CalibrationProfileAvailable"/>,
/// whose false value is authoritative; this digest never uses a sentinel.
/// </summary>
internal static class NativeCalibrationBaselineIdentity
{
    /// <summary>
    /// 32 SHA-256 bytes, written as two hex characters each.
    /// </summary>
    internal const int DigestLength = 64;

    internal static string? FromPlan(NativeManualSpeedPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // No digest when the plan has no speed controller or no commands.
        return plan.Speeds is null ||
               @plan.Commands.IsDefaultOrEmpty
            ? null
            : Capture(plan.Speeds, plan.Commands.Select(static row => row.LocomotiveId));
    }

    internal static string? FromConsist(
        SpeedController speeds,
        SoftwareConsistDefinition consist)
    {
        ArgumentNullException.ThrowIfNull(speeds);
        ArgumentNullException.ThrowIfNull(consist);
        // Power units flagged WithoutConnection are left out of the identity.
        return consist.PowerUnits.IsDefaultOrEmpty
            ? null
            : Capture(speeds,
                consist.PowerUnits
                    .Where(static row => !row.WithoutConnection)
                    .Select(static row => row.LocoId));
    }

    internal static string? Capture(
        SpeedController speeds,
        IEnumerable<Guid> locomotiveIds)
    {
        ArgumentNullException.ThrowIfNull(speeds);
        ArgumentNullException.ThrowIfNull(locomotiveIds);
        // Empty ids are dropped, and duplicates are removed and sorted, so the order of the input
        // doesn't change the digest: [B, A, B] and [A, B] hash the same.
        var ids = locomotiveIds
            .Where(static id => id != Guid.Empty)
            .Distinct()
            .OrderBy(static id => id)
            .ToArray();
        if (ids.Length == 0)
        {
            return null;
        }

        // The "v1" prefix tags the payload layout.
        var payload = new StringBuilder("v1");
        foreach (var id in ids)
        {
            // One missing profile voids the whole identity rather than producing a partial digest.
            if (!speeds.TryGetProfile(id, out var profile))
            {
                return null;
            }

            payload.Append('|').Append(id.ToString("N"));
            // The invariant culture keeps numeric text the same on every machine locale.
            payload.Append('|').Append(profile.ScaleRatio.ToString(
                "G17", CultureInfo.InvariantCulture));
            payload.Append('|').Append(profile.IsCalibrated ? '1' : '0');
            payload.Append('|').Append(profile.ForwardCurveValid ? '1' : '0');
            payload.Append('|').Append(profile.ReverseCurveValid ? '1' : '0');
            // A null CV still writes its separator, so every profile keeps the same field
            // positions.
            payload.Append('|').Append(
                profile.Cv3?.ToString(CultureInfo.InvariantCulture) ?? "");
            payload.Append('|').Append(
                profile.Cv4?.ToString(CultureInfo.InvariantCulture) ?? "");
            payload.Append('|').Append(profile.NativeConfigurationIdentity ?? "");
            AppendCurve(payload, profile.Forward);
            AppendCurve(payload, profile.Reverse);
            // The "|levels" marker and both level lists are written only when at least one list
            // has points.
            if (profile.ForwardLevels.IsEmpty && profile.ReverseLevels.IsEmpty)
            {
                continue;
            }
            payload.Append("|levels");
            AppendLevels(payload, profile.ForwardLevels);
            AppendLevels(payload, profile.ReverseLevels);
        }

        return Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(payload.ToString())));
    }

    internal static bool IsBound(string? identity)
    {
        // The length pattern also rejects null.
        if (identity is not { Length: DigestLength })
        {
            return false;
        }
        // Canonical profile digests are lowercase fingerprints. This rejects
        // uppercase.
        return identity.All(static ch =>
            ch is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// An ill-formed expected value never matches, even when actual holds the same text.
    /// </summary>
    internal static bool Matches(string? expected, string? actual) =>
        IsBound(expected) &&
        string.Equals(expected, actual, StringComparison.Ordinal);

    /// <summary>
    /// Writes '|' and then each point as level:mph, joined by ';'.
    /// </summary>
    private static void AppendLevels(
        StringBuilder payload,
        System.Collections.Immutable.ImmutableArray<SpeedLevelPoint> points)
    {
        payload.Append('|');
        for (var index = 0; index < points.Length; index++)
        {
            if (index > 0)
            {
                payload.Append(';');
            }
            payload
                .Append(points[index].Level.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(points[index].ScaleMilesPerHour.ToString(
                    "G17", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The leading '|' is written even for an empty curve, so forward and reverse keep separate
    /// slots. A point with step 3, 12.5 mph and 400 mm is written as "3:12.5:400".
    /// </summary>
    private static void AppendCurve(
        StringBuilder payload,
        System.Collections.Immutable.ImmutableArray<SpeedCurvePoint> points)
    {
        payload.Append('|');
        if (points.IsDefaultOrEmpty)
        {
            return;
        }
        for (var index = 0; index < points.Length; index++)
        {
            if (index > 0)
            {
                payload.Append(';');
            }
            var point = points[index];
            payload
                .Append(point.Step.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(point.ScaleMilesPerHour.ToString(
                    "G17", CultureInfo.InvariantCulture))
                .Append(':')
                .Append(point.StoppingDistanceMm.ToString(
                    "G17", CultureInfo.InvariantCulture));
        }
    }
}
