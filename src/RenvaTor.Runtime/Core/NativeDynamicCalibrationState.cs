/*
 * Stores learned dynamic calibration data for one layout inside a larger operational JSON object,
 * under a single property. Read parses that object and returns a fresh empty state when the
 * property is absent. Otherwise it checks the schema version before typed deserialization,
 * upgrades a version 1 state in memory, then runs Validate. Validate checks the header, the
 * settings-driven capacities, every profile, every sample and finally the serialized size.
 * NativeDynamicCalibrationUnit is a plain record describing one piece of rolling stock by
 * position, with optional facing, DPU, decoder and connection data.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being dropped, so a stored state with
/// extra fields is rejected by Read.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeDynamicCalibrationState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] long WorldRevision,
    [property: JsonRequired] NativeDynamicCalibrationSettings Settings,
    [property: JsonRequired] ImmutableArray<NativeDynamicCalibrationProfile> Profiles,
    [property: JsonRequired] ImmutableArray<NativeDynamicCalibrationSample> History,
    string? Diagnostic)
{
    /// <summary>
    /// Read looks for the state only under this property of the operational root object.
    /// </summary>
    internal const string Field = "nativeDynamicCalibration";
    /// <summary>
    /// 512 × 1024 = 524,288 UTF-8 bytes of serialized state, checked as the last step of Validate.
    /// </summary>
    internal const int MaximumBytes = 512 * 1024;
    /// <summary>
    /// Read accepts versions 1 and 2 only, upgrades 1 to 2, and Validate accepts only 2.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;
    internal const int LegacySchemaVersion = 1;

    /// <summary>
    /// Revision starts at 1 because Validate rejects anything lower. The arrays are Empty rather
    /// than default, so they pass the IsDefault checks in Validate.
    /// </summary>
    internal static NativeDynamicCalibrationState Empty(Guid layoutId, long worldRevision) =>
        new(
            CurrentSchemaVersion,
            layoutId,
            Revision: 1,
            worldRevision,
            NativeDynamicCalibrationSettings.Approved,
            ImmutableArray<NativeDynamicCalibrationProfile>.Empty,
            ImmutableArray<NativeDynamicCalibrationSample>.Empty,
            Diagnostic: null);

    internal static NativeDynamicCalibrationState Read(string operationalJson, Guid layoutId)
    {
        // Malformed JSON surfaces as the JsonException from Parse, not as InvalidDataException.
        using var document = JsonDocument.Parse(operationalJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        }

        // An absent field gives an empty state with world revision 0 and no Validate call, so
        // layoutId is not checked on this path.
        if (!root.TryGetProperty(Field, out var element))
        {
            return Empty(layoutId, 0);
        }
        // The version is read from the raw element so unsupported versions fail before typed
        // deserialization. For example, 3 or 0 is rejected, and 1.5 fails TryGetInt32.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("schemaVersion", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version))
        {
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        }
        if (version > CurrentSchemaVersion || version < LegacySchemaVersion)
        {
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        }
        // A literal JSON null deserializes to null and is turned into the same invalid-state
        // error.
        var state = JsonSerializer.Deserialize<NativeDynamicCalibrationState>(
            element.GetRawText(), AccountProtocol.Json) ??
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        // The upgrade must run before Validate, which rejects any version other than the current
        // one.
        if (version == LegacySchemaVersion)
        {
            state = UpgradeV1(state);
        }
        Validate(state, layoutId);
        return state;
    }

    /// <summary>
    /// Requires a version 1 state with non-default arrays, since Select over a default
    /// ImmutableArray would throw.
    /// </summary>
    internal static NativeDynamicCalibrationState UpgradeV1(NativeDynamicCalibrationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.SchemaVersion != LegacySchemaVersion ||
            state.Profiles.IsDefault || state.History.IsDefault)
        {
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        }

        // The upgrade clears the baseline identity of every v1 profile and sample.
        return state with
        {
            SchemaVersion = CurrentSchemaVersion,
            Profiles = ImmutableArray.ToImmutableArray(state.Profiles.Select(row =>
                row with { BaselineIdentity = null })),
            History = ImmutableArray.ToImmutableArray(state.History.Select(row =>
                row with { BaselineIdentity = null }))
        };
    }

    /// <summary>
    /// Count or size overflows throw "dynamic_calibration_learning_capacity"; all other violations
    /// throw "dynamic_calibration_state_invalid". Revision must lie in 1..long.MaxValue−1,
    /// WorldRevision in 0..long.MaxValue−1, and the layout id must match and be non-empty.
    /// </summary>
    internal static void Validate(NativeDynamicCalibrationState state, Guid layoutId)
    {
        if (state.SchemaVersion != CurrentSchemaVersion || state.LayoutId != layoutId ||
            layoutId == Guid.Empty || state.Revision < 1 ||
            state.Revision == long.MaxValue || state.WorldRevision < 0 ||
            state.WorldRevision == long.MaxValue ||
            state.Settings is null || state.Profiles.IsDefault || state.History.IsDefault)
        {
            throw new InvalidDataException("dynamic_calibration_state_invalid");
        }
        // Settings are validated before their limits are used for the capacity and grade-path
        // checks.
        state.Settings.Validate();
        if (state.Profiles.Length > state.Settings.MaximumProfiles ||
            state.History.Length > state.Settings.MaximumHistory)
        {
            throw new InvalidDataException("dynamic_calibration_learning_capacity");
        }

        // Detects duplicate profiles through an ordinal composite key. Formation "a", zone "z",
        // command "c", forward, null identity gives "a|z|c|F|"; a second profile with that key
        // throws. Profiles differing only in baseline identity count as distinct.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var profile in state.Profiles)
        {
            // Each profile needs non-blank hashes and zone key, positive finite speeds, distance
            // and elapsed time, and 1 to 16 recent speeds. Lead steps must be 2 to 128 and
            // timestamps must have zero offset. The grade must match the retained zone path, and a
            // non-empty baseline identity must be bound.
            if (profile is null || string.IsNullOrWhiteSpace(profile.FormationHash) ||
                string.IsNullOrWhiteSpace(profile.ZoneKey) ||
                string.IsNullOrWhiteSpace(profile.CommandHash) ||
                !double.IsFinite(profile.EwmaMmPerSec) || profile.EwmaMmPerSec <= 0 ||
                !double.IsFinite(profile.FloorMmPerSec) || profile.FloorMmPerSec <= 0 ||
                profile.Count < 1 ||
                profile.RecentMmPerSec.IsDefault || profile.RecentMmPerSec.Length is < 1 or > 16 ||
                profile.RecentMmPerSec.Any(value => !double.IsFinite(value) || value <= 0) ||
                profile.AttributedLocomotiveIds.IsDefaultOrEmpty ||
                profile.AttributedLocomotiveIds.Any(id => id == Guid.Empty) ||
                profile.Members.IsDefaultOrEmpty || profile.Commands.IsDefaultOrEmpty ||
                profile.RequestedLeadStep is < 2 or > 128 ||
                profile.ActualLeadStep is < 2 or > 128 ||
                !double.IsFinite(profile.BaselineMmPerSec) || profile.BaselineMmPerSec <= 0 ||
                string.IsNullOrWhiteSpace(profile.BaselineSource) ||
                profile.ZoneEdgeIds.IsDefaultOrEmpty ||
                profile.ZoneNodeIds.IsDefaultOrEmpty ||
                !double.IsFinite(profile.ZoneDistanceMm) || profile.ZoneDistanceMm <= 0 ||
                !NativeCalibrationGradePath.MatchesRetained(profile.Grade, profile.ZoneKey,
                    profile.ZoneEdgeIds, profile.ZoneNodeIds, state.Settings.MaximumPathNodes) ||
                profile.LastStartUtc.Offset != TimeSpan.Zero ||
                profile.LastEndUtc.Offset != TimeSpan.Zero ||
                !double.IsFinite(profile.LastElapsedSeconds) || profile.LastElapsedSeconds <= 0 ||
                profile.RuntimeId == Guid.Empty || profile.CommandGeneration < 0 ||
                profile.LastObservedUtc.Offset != TimeSpan.Zero ||
                (profile.BaselineIdentity is { Length: > 0 } &&
                    !NativeCalibrationBaselineIdentity.IsBound(profile.BaselineIdentity)) ||
                !keys.Add(profile.FormationHash + "|" + profile.ZoneKey + "|" +
                    profile.CommandHash + "|" + (profile.Forward ? "F" : "R") + "|" +
                    profile.BaselineIdentity))
            {
                throw new InvalidDataException("dynamic_calibration_state_invalid");
            }
        }
        // Samples are not checked for duplicates. Each needs positive finite distance, time and
        // speed, and distinct non-empty start and end blocks. Its grade path is matched against
        // those blocks as well.
        foreach (var sample in state.History)
        {
            if (sample is null || !double.IsFinite(sample.DistanceMm) ||
                sample.DistanceMm <= 0 || !double.IsFinite(sample.ElapsedSeconds) ||
                sample.ElapsedSeconds <= 0 ||
                !double.IsFinite(sample.SpeedMmPerSec) || sample.SpeedMmPerSec <= 0 ||
                sample.StartBlockId == Guid.Empty || sample.EndBlockId == Guid.Empty ||
                sample.StartBlockId == sample.EndBlockId ||
                sample.StartUtc.Offset != TimeSpan.Zero ||
                sample.EndUtc.Offset != TimeSpan.Zero ||
                sample.AttributedLocomotiveIds.IsDefaultOrEmpty ||
                sample.Members.IsDefaultOrEmpty ||
                sample.Commands.IsDefaultOrEmpty ||
                sample.ZoneEdgeIds.IsDefaultOrEmpty ||
                sample.ZoneNodeIds.IsDefaultOrEmpty ||
                !NativeCalibrationGradePath.MatchesRetained(sample.Grade, sample.ZoneKey,
                    sample.ZoneEdgeIds, sample.ZoneNodeIds, state.Settings.MaximumPathNodes,
                    sample.StartBlockId, sample.EndBlockId) ||
                sample.RuntimeId == Guid.Empty ||
                (sample.BaselineIdentity is { Length: > 0 } &&
                    !NativeCalibrationBaselineIdentity.IsBound(sample.BaselineIdentity)))
            {
                throw new InvalidDataException("dynamic_calibration_state_invalid");
            }
        }
        // Serializes with the same options used for storage, so a state within its count limits
        // still fails if it exceeds MaximumBytes.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(state, AccountProtocol.Json)) > MaximumBytes)
        {
            throw new InvalidDataException("dynamic_calibration_learning_capacity");
        }
    }
}

/// <summary>
/// Optional descriptors default to null, and nothing in this record validates them.
/// </summary>
internal sealed record NativeDynamicCalibrationUnit(
    Guid RollingStockId,
    bool IsLocomotive,
    int Position,
    bool? FacingForward,
    bool? IsDpu = null,
    int? DecoderAddress = null,
    Guid? ConnectionId = null);
