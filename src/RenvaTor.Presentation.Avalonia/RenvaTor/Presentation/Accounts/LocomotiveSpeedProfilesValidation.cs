/*
 * Checks speed-profile page requests before they are sent, and checks deserialized snapshots and
 * mutation results for internal consistency. Save and select requests are reduced to a first-page
 * read request by ReadRequest, and their extra fields are checked on top of that. ValidSnapshot
 * works in stages: account and file agreement, then paging counts, then locomotive choices, then
 * the selected locomotive's variants, and last its braking observations. Matches calls
 * ValidSnapshot first and then compares the result with the request that produced it. Every member
 * is a pure predicate with no shared state, and any failed check returns false.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;
/// <summary>Exact transport validation for the authority-backed speed-profile page.</summary>
public static class LocomotiveSpeedProfilesValidation
{
    /// <summary>
    /// Inclusive lower bound used by ValidScale, so a ratio of 1.0 passes and 0.5 fails.
    /// </summary>
    const double MinimumScaleRatio = 1.0;
    /// <summary>
    /// Inclusive upper bound used by ValidScale.
    /// </summary>
    const double MaximumScaleRatio = 1000000.0;
    /// <summary>Maximum number of timings per direction accepted from an imported snapshot. Save
    /// requests intentionally retain the stricter exactly-paired limit.</summary>
    const int MaximumImportedTimings = 127;
    /// <summary>
    /// An empty observation list always passes, even with no selected locomotive. Otherwise the
    /// snapshot needs a selected locomotive, at least one variant and at most 64 observations, each
    /// observation must be valid, and every observation id must be unique.
    /// </summary>
    static bool ValidBrakingObservations(LocomotiveSpeedProfilesSnapshot snapshot)
    {
        if (snapshot.BrakingObservations.IsDefaultOrEmpty) return true;
        var source = snapshot.SelectedLocomotive;
        if (source is null || snapshot.Variants.IsDefaultOrEmpty ||
            snapshot.BrakingObservations.Length > 64) return false;
        var ids = new System.Collections.Generic.HashSet<System.Guid>();
        // Built once so each observation's SourceVariantId is looked up in this set instead of
        // scanning the variants again.
        var variants = snapshot.Variants.Select(row => row.VariantId).ToHashSet();
        // Because of the &&, ids.Add runs only after an observation passes, and a repeated
        // ObservationId makes Add return false, which fails the whole snapshot.
        return snapshot.BrakingObservations.All(row =>
            ValidBrakingObservation(row, snapshot, source, variants) && ids.Add(row.ObservationId));
    }
    static bool ValidBrakingObservation(
        LocomotiveBrakingObservationSummary row,
        LocomotiveSpeedProfilesSnapshot snapshot,
        LocomotiveSpeedProfileChoice source,
        System.Collections.Generic.HashSet<System.Guid> variants)
    {
        // The source variant must be one of the snapshot's own variants.
        if (row is null || row.ObservationId == System.Guid.Empty ||
            row.SourceVariantId == System.Guid.Empty ||
            !variants.Contains(row.SourceVariantId)) return false;
        var scope = row.Scope;
        // ValidBrakingCommands rejects empty arrays earlier in this chain, so the later
        // correspondence check and ValidBrakingClock can safely index [0] and call Min/Max.
        // Short-circuiting keeps them from running on empty input. The scope must also belong to
        // the snapshot's organization and the selected locomotive, and at least one running
        // command must target that locomotive.
        if (scope.MountId == System.Guid.Empty || scope.OrganizationId == System.Guid.Empty ||
            scope.LayoutId == System.Guid.Empty || scope.RuntimeId == System.Guid.Empty ||
            scope.SessionId == System.Guid.Empty || scope.TrainId == System.Guid.Empty ||
            scope.LocomotiveId == System.Guid.Empty || scope.OperatorId == System.Guid.Empty ||
            scope.OrganizationId != snapshot.OrganizationId ||
            scope.LocomotiveId != source.LocomotiveId || scope.CatalogRevision < 0 ||
            scope.DefinitionRevision < 0 || !ValidUtc(row.StartedAtUtc) ||
            !ValidUtc(row.CompletedAtUtc) ||
            row.CompletedAtUtc < row.StartedAtUtc ||
            !ValidBrakingCommands(row.RunningCommands, running: true) ||
            !ValidBrakingCommands(row.ServiceStopCommands, running: false) ||
            row.RunningCommands.Length != row.ServiceStopCommands.Length ||
            !ValidBrakingCommandCorrespondence(row.RunningCommands, row.ServiceStopCommands) ||
            row.RunningCommands.All(item => item.LocomotiveId != scope.LocomotiveId) ||
            !ValidBrakingReference(row.Reference, scope.LayoutId) ||
            !ValidBrakingRest(row.Rest) || !ValidBrakingLoad(row.Load) ||
            !ValidBrakingClock(row)) return false;
        return true;
    }
    /// <summary>
    /// Applies to one command array. Acknowledgement ids must be unique, each locomotive may appear
    /// once, and every row must share a single ControlGeneration. Running commands need a speed
    /// step from 2 to 128, while stop commands need step 0 and must not be already satisfied.
    /// </summary>
    static bool ValidBrakingCommands(
        System.Collections.Immutable.ImmutableArray<BrakingCommandOutcome> rows,
        bool running)
    {
        if (rows.IsDefaultOrEmpty) return false;
        var ids = new System.Collections.Generic.HashSet<System.Guid>();
        var locomotives = new System.Collections.Generic.HashSet<System.Guid>();
        // Stays null until the first row sets it, and each later row is then compared with that
        // first value.
        long? generation = null;
        foreach (var item in rows)
        {
            if (item is null || item.AcknowledgementId == System.Guid.Empty ||
                !ids.Add(item.AcknowledgementId) || item.ControlGeneration < 0 ||
                item.LocomotiveId == System.Guid.Empty ||
                !locomotives.Add(item.LocomotiveId) || item.ConnectionId == System.Guid.Empty ||
                item.Address < 0 || !ValidUtc(item.AcknowledgedAtUtc)) return false;
            // Generations 5, 5 pass, but 5, 6 fail here.
            if (generation is { } value && item.ControlGeneration != value) return false;
            generation = item.ControlGeneration;
            if ((running && item.SpeedStep is < 2 or > 128) ||
                (!running && (item.SpeedStep != 0 || item.AlreadySatisfied))) return false;
        }
        return true;
    }
    /// <summary>
    /// Both arrays are non-empty, equal in length and unique per locomotive. So if every running
    /// locomotive finds a service entry, the two sets of locomotives are exactly the same. Each
    /// pair must also agree on connection, address and direction.
    /// </summary>
    static bool ValidBrakingCommandCorrespondence(
        System.Collections.Immutable.ImmutableArray<BrakingCommandOutcome> running,
        System.Collections.Immutable.ImmutableArray<BrakingCommandOutcome> service)
    {
        // Each array already has one shared generation, so its first element stands for the whole
        // array, and the stop generation must be strictly later. The acknowledgement ids must also
        // be unique across both arrays: two running plus two stop commands with four distinct ids
        // give a count of 4, but one shared id gives 3 and fails.
        if (running[0].ControlGeneration >= service[0].ControlGeneration ||
            running.Concat(service).Select(item => item.AcknowledgementId).ToHashSet().Count !=
                running.Length + service.Length) return false;
        foreach (var unit in running)
        {
            var match = service.FirstOrDefault(row => row.LocomotiveId == unit.LocomotiveId);
            if (match is null || match.ConnectionId != unit.ConnectionId ||
                match.Address != unit.Address || match.Forward != unit.Forward) return false;
        }
        return true;
    }
    /// <summary>
    /// The reference must come from the observation's layout and carry the fixed operator origin.
    /// It also needs a valid label, a non-empty grade and zone key with no control characters, a
    /// UTC trigger time, and bounded path ids. Edge ids may be empty, but at least one node id is
    /// required.
    /// </summary>
    static bool ValidBrakingReference(
        BrakingDirectedReference reference,
        System.Guid layoutId) =>
        reference.SourceLayoutId != System.Guid.Empty &&
        reference.SourceLayoutId == layoutId &&
        reference.Origin == "operator-marked-service-request" &&
        ValidName(reference.Label) && !string.IsNullOrEmpty(reference.Grade) &&
        !reference.Grade.Any(char.IsControl) && !string.IsNullOrEmpty(reference.ZoneKey) &&
        !reference.ZoneKey.Any(char.IsControl) && ValidUtc(reference.TriggeredAtUtc) &&
        ValidPathIds(reference.EdgeIds) && ValidPathIds(reference.NodeIds) &&
        reference.NodeIds.Length > 0;
    /// <summary>
    /// The rest distance must be finite and strictly positive, and the origin must be the
    /// operator-observed marker.
    /// </summary>
    static bool ValidBrakingRest(BrakingRestEvidence rest) =>
        double.IsFinite(rest.DistanceFromReferenceMm) && rest.DistanceFromReferenceMm > 0 &&
        ValidUtc(rest.ObservedAtUtc) && rest.Origin == "operator-observed";
    /// <summary>
    /// Unknown load must carry no mass, and operator-entered load needs a positive mass, so a null
    /// mass fails the pattern. Any other origin is rejected.
    /// </summary>
    static bool ValidBrakingLoad(BrakingLoadEvidence load) =>
        load.Origin switch
        {
            "unknown" => load.TotalMassGrams is null,
            "operator-entered" => load.TotalMassGrams is > 0,
            _ => false
        };
    /// <summary>
    /// Worked example in seconds: running acknowledged at 1, trigger at 2, stop acknowledged at 3,
    /// rest at 5 and completion at 5 all pass. Moving rest to 6 fails the last comparison.
    /// </summary>
    static bool ValidBrakingClock(LocomotiveBrakingObservationSummary row)
    {
        var lastRunning = row.RunningCommands.Max(item => item.AcknowledgedAtUtc);
        var firstService = row.ServiceStopCommands.Min(item => item.AcknowledgedAtUtc);
        var lastService = row.ServiceStopCommands.Max(item => item.AcknowledgedAtUtc);
        // The required order is: start and every running acknowledgement before the trigger (the
        // running command may be acknowledged before the start), then every stop acknowledgement,
        // then both the rest observation and completion. Rest may coincide with completion but
        // must not follow it.
        return row.StartedAtUtc <= row.Reference.TriggeredAtUtc &&
            lastRunning < row.Reference.TriggeredAtUtc &&
            row.Reference.TriggeredAtUtc < firstService &&
            lastService < row.Rest.ObservedAtUtc &&
            lastService < row.CompletedAtUtc &&
            row.Rest.ObservedAtUtc <= row.CompletedAtUtc;
    }
    /// <summary>
    /// A default array is rejected, but an empty one passes. Up to 128 ids are allowed, and none
    /// may be Guid.Empty.
    /// </summary>
    static bool ValidPathIds(System.Collections.Immutable.ImmutableArray<System.Guid> ids) =>
        !ids.IsDefault && ids.Length <= 128 && ids.All(id => id != System.Guid.Empty);
    /// <summary>
    /// The value must have a zero offset, so the same instant written with a +02:00 offset is
    /// rejected. Requiring positive UtcTicks rejects the default (minimum) DateTimeOffset.
    /// </summary>
    static bool ValidUtc(System.DateTimeOffset value) =>
        value.Offset == System.TimeSpan.Zero && value.UtcTicks > 0;
    /// <summary>Client filters at least as strict as the organization protocol.</summary>
    public static bool ValidRequest(ReadLocomotiveSpeedProfilesRequest? request) =>
        request is not null && request.MountId != System.Guid.Empty &&
        request.ExpectedCatalogRevision >= 0 &&
        (request.LocomotiveId is not { } locomotiveId ||
        locomotiveId != System.Guid.Empty) &&
        request.Offset is >= 0 and <= 65536 &&
        (request.Filter is null || request.Filter.Length <= 200 && !request.Filter.Any(char.IsControl));
    /// <summary>Client mutation validation before transport dispatch.</summary>
    public static bool ValidRequest(SaveLocomotiveSpeedProfileRequest? request) =>
        request is not null && ValidRequest(ReadRequest(request)) &&
        request.ExpectedLibraryRevision >= 0 && ValidName(request.Name) &&
        ValidDirections(request.Forward, request.Reverse);
    /// <summary>Client selection validation before transport dispatch.</summary>
    public static bool ValidRequest(SelectLocomotiveSpeedProfileRequest? request) =>
        request is not null && ValidRequest(ReadRequest(request)) &&
        request.VariantId != System.Guid.Empty && request.ExpectedLibraryRevision >= 0;
    /// <summary>
    /// Uses offset 0 and a null filter, which is the page shape Matches expects back after a save
    /// or select.
    /// </summary>
    public static ReadLocomotiveSpeedProfilesRequest ReadRequest(
        SaveLocomotiveSpeedProfileRequest request) =>
        new(request.MountId, request.ExpectedCatalogRevision, request.LocomotiveId, 0, null);
    public static ReadLocomotiveSpeedProfilesRequest ReadRequest(
        SelectLocomotiveSpeedProfileRequest request) =>
        new(request.MountId, request.ExpectedCatalogRevision, request.LocomotiveId, 0, null);
    /// <summary>
    /// A result only matches if it passes ValidSnapshot and echoes the requested mount and
    /// locomotive. The expected revision rule then depends on whether the call was a save, a select
    /// or a plain read.
    /// </summary>
    public static bool Matches(
        LocomotiveSpeedProfilesResult? result,
        ReadLocomotiveSpeedProfilesRequest request,
        SaveLocomotiveSpeedProfileRequest? save = null,
        SelectLocomotiveSpeedProfileRequest? select = null)
    {
        if (result is null || ValidSnapshot(result) is not true || result.Profiles is not { } profiles) return false;
        // A requested locomotive must come back as the selection, and a request with no locomotive
        // must come back with nothing selected.
        if (profiles.MountId != request.MountId ||
            (request.LocomotiveId is { } requested &&
             profiles.SelectedLocomotive?.LocomotiveId != requested) ||
            (request.LocomotiveId is null && profiles.SelectedLocomotive is not null))
            return false;
        // A save must advance both revisions by exactly one. For example, expected catalog 4 and
        // library 7 require 5 and 8 in the result. The MaxValue guards stop the +1 from
        // overflowing. The result must also contain a variant with the saved name, owned by the
        // account's user, with identical timings in both directions.
        if (save is not null)
        {
            return profiles.Offset == 0 && profiles.Filter is null &&
                request.ExpectedCatalogRevision != long.MaxValue &&
                save.ExpectedLibraryRevision != long.MaxValue &&
                profiles.CatalogRevision == request.ExpectedCatalogRevision + 1 &&
                profiles.LibraryRevision == save.ExpectedLibraryRevision + 1 &&
                profiles.Variants.Any(row => row.Name == save.Name &&
                    row.OperatorId == result!.Account!.UserId &&
                    row.Forward.SequenceEqual(save.Forward) &&
                    row.Reverse.SequenceEqual(save.Reverse));
        }
        // The chosen variant must be echoed as selected and must be applicable. The revisions may
        // be either unchanged or both incremented: with 4/7 expected, 4/7 and 5/8 pass but 5/7
        // fails.
        if (select is not null)
        {
            if (!(profiles.Offset == 0 && profiles.Filter is null &&
                profiles.SelectedVariantId == select.VariantId &&
                profiles.Variants.FirstOrDefault(
                    row => row.VariantId == select.VariantId) is { Applicable: true }))
                return false;
            var retained = profiles.CatalogRevision == select.ExpectedCatalogRevision &&
                profiles.LibraryRevision == select.ExpectedLibraryRevision;
            var applied = select.ExpectedCatalogRevision != long.MaxValue &&
                select.ExpectedLibraryRevision != long.MaxValue &&
                profiles.CatalogRevision == select.ExpectedCatalogRevision + 1 &&
                profiles.LibraryRevision == select.ExpectedLibraryRevision + 1;
            return retained || applied;
        }
        // A plain read must return the same page and filter, and the catalog revision must be
        // unchanged.
        return profiles.Offset == request.Offset && profiles.Filter == request.Filter &&
            profiles.CatalogRevision == request.ExpectedCatalogRevision;
    }
    /// <summary>
    /// A name must be 1 to 100 characters with no leading or trailing whitespace and no control
    /// characters, so " A" fails because Trim changes it.
    /// </summary>
    static bool ValidName(string? name) =>
        name is { Length: > 0 and <= 100 } && name.Trim() == name && !name.Any(char.IsControl);
    /// <summary>
    /// With a maximum of 3, ValidTimings lets each direction have 0 or exactly 3 timings. Then at
    /// least one direction must have 3, so (3,0), (0,3) and (3,3) pass but (0,0) fails.
    /// </summary>
    internal static bool ValidDirections(
        System.Collections.Immutable.ImmutableArray<LocomotiveSpeedTiming> forward,
        System.Collections.Immutable.ImmutableArray<LocomotiveSpeedTiming> reverse) =>
        ValidTimings(forward, 3) &&
        ValidTimings(reverse, 3) &&
        (forward.Length == 3 ||
         reverse.Length == 3);
    /// <summary>Snapshot and mutation-result validation. An imported authority body may contain a
    /// trusted foreign profile that cannot be represented as a RenvaTor mutation. Bound every
    /// axis and at least one populated direction without forging a save/apply request.</summary>
    internal static bool ValidSnapshotDirections(
        System.Collections.Immutable.ImmutableArray<LocomotiveSpeedTiming> forward,
        System.Collections.Immutable.ImmutableArray<LocomotiveSpeedTiming> reverse) =>
        ValidTimings(forward, MaximumImportedTimings) &&
        ValidTimings(reverse, MaximumImportedTimings) && (forward.Length > 0 || reverse.Length > 0);
    /// <summary>
    /// A default array is rejected and an empty one passes. A non-empty array must hold 3 to
    /// maximum rows. Steps must run from 2 to 128 in strictly increasing order, and every distance
    /// and elapsed time must be finite and positive. For example, steps 2, 10, 40 pass but 2, 10,
    /// 10 fail.
    /// </summary>
    static bool ValidTimings(System.Collections.Immutable.ImmutableArray<LocomotiveSpeedTiming> timings, int maximum)
    {
        if (timings.IsDefault || (timings.Length != 0 && (timings.Length < 3 || timings.Length > maximum))) return false;
        // Starts at 1 so the first step only has to be above 1.
        var previousStep = 1;
        var steps = new System.Collections.Generic.HashSet<int>();
        foreach (var row in timings)
        {
            if (row is null || row.Step is < 2 or > 128 ||
                !steps.Add(row.Step) || row.Step <= previousStep ||
                !double.IsFinite(row.DistanceMm) || row.DistanceMm <= 0 ||
                !double.IsFinite(row.ElapsedSeconds) || row.ElapsedSeconds <= 0) return false;
            previousStep = row.Step;
        }
        return true;
    }
    /// <summary>
    /// Rejects NaN and infinity before the range test.
    /// </summary>
    static bool ValidScale(double ratio) =>
        double.IsFinite(ratio) && ratio is >= MinimumScaleRatio and <= MaximumScaleRatio;
    /// <summary>Exact physical snapshot invariants after transport deserialization.</summary>
    public static bool ValidSnapshot(LocomotiveSpeedProfilesResult result)
    {
        // A result without profiles is acceptable only when it reports failure.
        if (result.Profiles is not { } value) return !result.Success;
        var files = result.Files;
        // Only a successful, error-free result from a locally operating account counts. Its ids
        // must match the account's authorized organization and the file state, and the files must
        // not be changing or stopping. The catalog revision must equal the files' revision.
        var truthPresent = result.Success && UserAccountOperating.OperatesLocally(result.Account) &&
            result.ErrorMessage is null && value.MountId != System.Guid.Empty &&
            value.OrganizationId != System.Guid.Empty &&
            value.OrganizationId == result.Account!.AuthorizedOrganizationId &&
            value.MountId == files.MountId && value.OrganizationId == files.OrganizationId &&
            !files.IsChanging && !files.IsStopping && value.CatalogRevision >= 0 &&
            value.CatalogRevision == files.CatalogRevision;
        // The page length must equal min(64, max(0, matching - offset)). For 100 matches, offset
        // 80 needs 20 rows, offset 0 needs 64, and offset 120 needs 0. Editing availability must
        // be paired with either no reason or the session-active reason.
        var countsValid = truthPresent && value.TotalLocomotives is >= 0 and <= 65536 &&
            value.MatchingLocomotives is >= 0 and <= 65536 &&
            value.MatchingLocomotives <= value.TotalLocomotives &&
            value.Offset is >= 0 and <= 65536 &&
            value.Filter is null or { Length: <= 200 } && value.Filter?.Any(char.IsControl) is not true &&
            !value.Locomotives.IsDefault &&
            value.Locomotives.Length == System.Math.Min(
                64,
                System.Math.Max(0, value.MatchingLocomotives - value.Offset)) &&
            !value.Variants.IsDefault &&
            ((value.EditingAvailable && value.EditingReason is null) ||
             (!value.EditingAvailable && value.EditingReason == "organization_session_active"));
        if (!countsValid) return false;
        // Every page row must be a valid choice, and locomotive ids must not repeat.
        var locomotiveIds = new System.Collections.Generic.HashSet<System.Guid>();
        if (!value.Locomotives.All(row => ValidChoice(row, value.EditingAvailable) &&
            locomotiveIds.Add(row.LocomotiveId))) return false;
        // With no selected locomotive, there must be no library revision, no selected variant, no
        // variants and no observations.
        if (value.SelectedLocomotive is null)
            return value.LibraryRevision == 0 && value.SelectedVariantId is null &&
                value.Variants.IsDefaultOrEmpty && value.BrakingObservations.IsDefaultOrEmpty;
        // The selected locomotive's VariantCount must equal the number of variants, which may not
        // exceed 64. The library revision must be zero exactly when there are no variants, and the
        // selected variant ids must agree.
        if (!ValidChoice(value.SelectedLocomotive, value.EditingAvailable) ||
            value.SelectedLocomotive.VariantCount != value.Variants.Length || value.Variants.Length > 64 ||
            (value.LibraryRevision == 0L) != value.Variants.IsDefaultOrEmpty ||
            value.LibraryRevision < 0 || value.Variants.Length > 0 && value.LibraryRevision <= 0 ||
            value.SelectedLocomotive.SelectedVariantId != value.SelectedVariantId) return false;
        // The page row for the selected locomotive never contradicts the selected summary.
        if (value.Locomotives.FirstOrDefault(
                row => row.LocomotiveId == value.SelectedLocomotive.LocomotiveId) is { } matchingChoice &&
            matchingChoice != value.SelectedLocomotive) return false;
        // Each variant must be valid against the selected locomotive and have a unique id.
        var variantIds = new System.Collections.Generic.HashSet<System.Guid>();
        if (!value.Variants.All(row => ValidVariant(row, value.SelectedLocomotive) &&
            variantIds.Add(row.VariantId))) return false;
        // A selected variant must be one of the listed variants.
        if (value.SelectedVariantId is { } selected && value.Variants.All(row => row.VariantId != selected)) return false;
        // Braking observations are checked last because they rely on the selected locomotive and
        // the variant set already checked above.
        return ValidBrakingObservations(value);
    }
    /// <summary>
    /// An empty selected variant id is rejected, and any scale ratio present must be in range.
    /// Recording is available only while editing is available, with no reason and a valid scale.
    /// Otherwise the reason must be one of the source reasons, or the session-active reason when
    /// editing is unavailable.
    /// </summary>
    static bool ValidChoice(LocomotiveSpeedProfileChoice row, bool editingAvailable)
    {
        if (row is null || row.LocomotiveId == System.Guid.Empty ||
            !ValidSourceName(row.Name) || row.VariantCount is < 0 or > 64 ||
            row.SelectedVariantId == System.Guid.Empty ||
            row.ScaleRatio is { } choiceScaleRatio && !ValidScale(choiceScaleRatio)) return false;
        if (row.RecordingAvailable)
            return editingAvailable && row.RecordingReason is null && row.ScaleRatio is { } scaleRatio &&
                ValidScale(scaleRatio);
        return row.RecordingReason is
                "native_speed_profile_source_missing" or "native_speed_profile_source_unavailable" or
                "native_speed_profile_source_ambiguous" ||
                (!editingAvailable && row.RecordingReason == "organization_session_active");
    }
    /// <summary>
    /// The digest must be exactly 64 lowercase hex characters, and the two CV values must fit in a
    /// byte. Timings use the looser imported rule from ValidSnapshotDirections. An applicable
    /// variant needs no reason and a scale equal to the source's, so a source with no scale can
    /// never make a variant applicable.
    /// </summary>
    static bool ValidVariant(LocomotiveSpeedProfileVariant row, LocomotiveSpeedProfileChoice source)
    {
        // Every timing axis must remain positive, finite and strictly monotonic.
        if (row is null || row.VariantId == System.Guid.Empty || !ValidName(row.Name) ||
            row.OperatorId == System.Guid.Empty || row.RecordedAtUtc.Offset !=
            System.TimeSpan.Zero ||
            row.RecordedAtUtc.UtcTicks <= 0 ||
            !ValidScale(row.ScaleRatio) ||
            // Bounded display classifications.
            row.DecoderKind is not "catalog-absent" and not "row-absent" and not "present" and not "retained" ||
            row.MetadataDigest is not { Length: 64 } ||
            row.MetadataDigest.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) ||
            row.Cv3 is < 0 or > 255 || row.Cv4 is < 0 or > 255 ||
            !ValidSnapshotDirections(row.Forward, row.Reverse)) return false;
        if (row.Applicable)
            return row.ApplicabilityReason is null &&
                source.ScaleRatio == row.ScaleRatio;
        return row.ApplicabilityReason is
                "native_speed_profile_source_missing" or
                "native_speed_profile_source_unavailable" or
                "native_speed_profile_source_ambiguous" or
                "native_speed_profile_binding_mismatch";
    }
    /// <summary>
    /// Unlike ValidName, this only requires some non-whitespace text, with no length limit or trim
    /// equality.
    /// </summary>
    static bool ValidSourceName(string? name) => name is not null && name.Trim().Length > 0;
}
