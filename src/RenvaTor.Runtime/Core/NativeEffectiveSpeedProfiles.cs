/*
 * Builds the runtime SpeedController from a layout definition, with one speed profile per roster
 * locomotive. SelectedVariants first validates the native speed libraries and picks each
 * locomotive's selected variant. Create then prefers that variant's curve, or falls back to the
 * static calibration or a default profile, and overlays any per-locomotive settings found by
 * SettingsFor. Measured braking rows from the same libraries are gathered only when a gate
 * delegate is supplied.
 */
using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

internal static class NativeEffectiveSpeedProfiles
{
    internal static SpeedController Create(LayoutRuntimeDefinition definition, Func<NativeMeasuredBrakingCandidate, bool>? measuredBrakingGate = null)
    {
        ArgumentNullException.ThrowIfNull(definition); var roster = definition.Roster; var calibrated = definition.StaticCalibrations.CreateSpeedController(roster); var variants = SelectedVariants(definition.NativeSpeedProfiles, roster);
        var decoderCatalog = roster.DecoderCatalog; var calibrationsUnavailable = definition.StaticCalibrations.IsUnavailable; var decoderUnavailable = decoderCatalog.IsUnavailable;
        var profiles = new List<LocomotiveSpeedProfile>(); foreach (var rolling in roster.Inventory) if (rolling.IsLocomotive)
        {
            // A locomotive without a selected variant must have a static calibration, or the
            // roster is rejected. A variant's curve is used only when calibrations and the decoder
            // catalog are both available and the variant applies to this vehicle under that
            // catalog. Otherwise the calibrated profile is used when calibrations are available
            // and hold one, else a new profile built from the locomotive's id and scale ratio.
            LocomotiveSpeedProfile profile; if (!variants.TryGetValue(rolling.Id, out var variant)) { if (!calibrated.TryGetProfile(rolling.Id, out var fallback)) throw new InvalidDataException("speed_roster_invalid"); profile = fallback; }
            else profile = calibrationsUnavailable || decoderUnavailable || !variant.AppliesTo(rolling, decoderCatalog) ? (!calibrationsUnavailable && calibrated.TryGetProfile(rolling.Id, out var calibratedFallback) ? calibratedFallback : new(rolling.Id, rolling.ScaleRatio, true)) : NativeLocomotiveSpeedCurves.ToSpeedProfile(variant);
            profiles.Add(profile.WithSettings(SettingsFor(definition.NativeSpeedProfiles, rolling.Id)));
        }
        var measuredRows = new List<NativeMeasuredBrakingRow>();
        if (measuredBrakingGate is not null && !definition.NativeSpeedProfiles.IsDefaultOrEmpty)
            foreach (var library in definition.NativeSpeedProfiles) if (library is not null && variants.ContainsKey(library.LocomotiveId))
                foreach (var row in NativeMeasuredBrakingRow.FromLibrary(library)) { if (measuredRows.Count >= 4096) break; measuredRows.Add(row); }
        return new SpeedController(profiles, null, measuredRows.Count == 0 ? null : measuredRows, measuredBrakingGate);
    }
    private static NativeLocomotiveSpeedSettings? SettingsFor(ImmutableArray<NativeLocomotiveSpeedLibrary> libraries, Guid locomotiveId)
        => libraries.IsDefaultOrEmpty ? null : libraries.FirstOrDefault(row => row is not null && row.LocomotiveId == locomotiveId)?.Settings;
    private static Dictionary<Guid, NativeLocomotiveSpeedVariant> SelectedVariants(ImmutableArray<NativeLocomotiveSpeedLibrary> libraries, RuntimeRosterDefinition roster)
    {
        // Duplicate locomotive ids are rejected even when there are no libraries, because this
        // runs before the empty check.
        var locomotives = new Dictionary<Guid, RuntimeRollingStock>(); foreach (var rolling in roster.Inventory) if (rolling.IsLocomotive && !locomotives.TryAdd(rolling.Id, rolling)) throw new InvalidDataException("speed_locomotive_identity_ambiguous");
        var result = new Dictionary<Guid, NativeLocomotiveSpeedVariant>(); if (libraries.IsDefaultOrEmpty) return result; var rows = new HashSet<Guid>();
        // Every library must be non-null and have a non-empty locomotive id that appears only
        // once. Libraries for ids that are not roster locomotives are skipped without validation.
        // Single throws unless exactly one variant carries the selected id.
        foreach (var library in libraries) { ArgumentNullException.ThrowIfNull(library); if (library.LocomotiveId == Guid.Empty || !rows.Add(library.LocomotiveId)) throw new InvalidDataException("native_speed_profile_locomotive_invalid"); if (locomotives.ContainsKey(library.LocomotiveId)) { library.Validate(library.OrganizationId, library.LocomotiveId); if (library.SelectedVariantId is { } variantId) result.Add(library.LocomotiveId, library.Variants.Single(row => row.VariantId == variantId)); } }
        return result;
    }
}
