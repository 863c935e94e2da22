/*
 * Keeps one locomotive's speed-profile variants and braking observations as an immutable record
 * that is serialized to JSON. Append, AppendObservation, MergePackage and Select check their
 * inputs and return a copy made with `with`. When content changes, LibraryRevision goes up by one;
 * Select and MergePackage return the same instance when nothing differs. Validate checks the whole
 * payload, and the two static helpers hold the shared rules. A selection must name an existing
 * variant, each observation must point to a variant whose binding matches the binding it recorded,
 * and each list holds at most 64 entries.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Deserialization fails on any JSON property that is not declared here, instead of dropping it
/// silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedLibrary
{
    /// <summary>
    /// BrakingObservations defaults to a default (uninitialized) ImmutableArray, not Empty, so
    /// later code checks IsDefault before reading it.
    /// </summary>
    public NativeLocomotiveSpeedLibrary(
        int SchemaVersion,
        Guid OrganizationId,
        Guid LocomotiveId,
        long LibraryRevision,
        Guid? SelectedVariantId,
        ImmutableArray<NativeLocomotiveSpeedVariant> Variants,
        ImmutableArray<NativeLocomotiveBrakingObservation> BrakingObservations = default,
        NativeLocomotiveSpeedSettings? Settings = default)
    {
        this.SchemaVersion = SchemaVersion;
        this.OrganizationId = OrganizationId;
        this.LocomotiveId = LocomotiveId;
        this.LibraryRevision = LibraryRevision;
        this.SelectedVariantId = SelectedVariantId;
        this.Variants = Variants;
        this.BrakingObservations = BrakingObservations;
        this.Settings = Settings;
    }

    [JsonRequired]
    public int SchemaVersion { get; init; }
    [JsonRequired]
    public Guid OrganizationId { get; init; }
    [JsonRequired]
    public Guid LocomotiveId { get; init; }
    [JsonRequired]
    public long LibraryRevision { get; init; }
    public Guid? SelectedVariantId { get; init; }
    [JsonRequired]
    public ImmutableArray<NativeLocomotiveSpeedVariant> Variants { get; init; }
    /// <summary>
    /// A default array is left out of the written JSON, so other code must treat IsDefault as "no
    /// observations".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<NativeLocomotiveBrakingObservation> BrakingObservations { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeLocomotiveSpeedSettings? Settings { get; init; }

    public void Deconstruct(
        out int SchemaVersion,
        out Guid OrganizationId,
        out Guid LocomotiveId,
        out long LibraryRevision,
        out Guid? SelectedVariantId,
        out ImmutableArray<NativeLocomotiveSpeedVariant> Variants,
        out ImmutableArray<NativeLocomotiveBrakingObservation> BrakingObservations,
        out NativeLocomotiveSpeedSettings? Settings)
    {
        SchemaVersion = this.SchemaVersion;
        OrganizationId = this.OrganizationId;
        LocomotiveId = this.LocomotiveId;
        LibraryRevision = this.LibraryRevision;
        SelectedVariantId = this.SelectedVariantId;
        Variants = this.Variants;
        BrakingObservations = this.BrakingObservations;
        Settings = this.Settings;
    }

    /// <summary>
    /// Starts at revision 0 with no selection. Validate rejects a revision of 0 or less, so the
    /// first Append, which raises it to 1, is needed before the library can pass Validate.
    /// </summary>
    internal static NativeLocomotiveSpeedLibrary Empty(Guid organizationId, Guid locomotiveId)
        => new(1, organizationId, locomotiveId, 0, null,
            ImmutableArray<NativeLocomotiveSpeedVariant>.Empty);

    internal NativeLocomotiveSpeedLibrary Append(NativeLocomotiveSpeedVariant variant)
    {
        ArgumentNullException.ThrowIfNull(variant);
        variant.Validate();
        if (variant.Binding.LocomotiveId != LocomotiveId)
            throw new InvalidDataException("native_speed_profile_locomotive_invalid");
        // Capping below long.MaxValue keeps the +1 below from overflowing, and a negative stored
        // revision counts as a conflict.
        if (LibraryRevision is < 0 or >= long.MaxValue)
            throw new InvalidDataException("native_speed_profile_library_revision_conflict");
        // A default Variants array counts as a capacity error here rather than as empty, so only
        // libraries made through a constructor with a real array can grow.
        if (Variants.IsDefault || Variants.Length >= 64)
            throw new InvalidDataException("native_speed_profile_capacity");
        if (Variants.Any(row => row.VariantId == variant.VariantId))
            throw new InvalidDataException("native_speed_profile_variant_invalid");
        // Selection and observations are checked against the current variants before adding, so a
        // library that is already inconsistent cannot be extended.
        ValidateSelection(SelectedVariantId, Variants);
        ValidateObservations(BrakingObservations, Variants, OrganizationId,
            LocomotiveId);
        return this with { LibraryRevision = LibraryRevision + 1, Variants = Variants.Add(variant) };
    }

    internal NativeLocomotiveSpeedLibrary AppendObservation(
        NativeLocomotiveBrakingObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        observation.Validate(OrganizationId, LocomotiveId);
        if (LibraryRevision is < 0 or >= long.MaxValue)
            throw new InvalidDataException("native_speed_profile_library_revision_conflict");
        // Unlike Variants in Append, a default observation list is treated as empty here.
        var observations = BrakingObservations.IsDefault
            ? ImmutableArray<NativeLocomotiveBrakingObservation>.Empty
            : BrakingObservations;
        if (observations.Length >= 64)
            throw new InvalidDataException("native_speed_profile_capacity");
        if (observations.Any(row => row.ObservationId == observation.ObservationId))
            throw new InvalidDataException("native_braking_duplicate");
        var source = Variants.IsDefault
            ? null
            : Variants.FirstOrDefault(row => row.VariantId == observation.SourceVariantId);
        if (source is null) throw new InvalidDataException("native_braking_source_invalid");
        // The binding recorded in the observation must still match the source variant's current
        // binding.
        if (!observation.OriginalBinding.Matches(source.Binding))
            throw new InvalidDataException("native_speed_profile_binding_mismatch");
        ValidateSelection(SelectedVariantId, Variants);
        var updated = this with
        {
            LibraryRevision = LibraryRevision + 1,
            BrakingObservations = observations.Add(observation)
        };
        // The result is always revision 1 or higher, so the full Validate can pass even when
        // starting from Empty.
        updated.Validate(OrganizationId, LocomotiveId);
        return updated;
    }

    /// <summary>
    /// Merges an imported package for the same organization and locomotive. Example: mine has A
    /// (Source null), B (Source set) and C, and the package has C' and D. A is kept, B is dropped
    /// unless an observation references it, C becomes C', and D is appended, which gives A, C', D.
    /// </summary>
    internal NativeLocomotiveSpeedPackageMerge MergePackage(
        NativeLocomotiveSpeedLibrary package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (package.OrganizationId != OrganizationId
            || package.LocomotiveId != LocomotiveId)
            throw new InvalidDataException("native_speed_profile_locomotive_invalid");
        if (LibraryRevision is < 0 or >= long.MaxValue)
            throw new InvalidDataException(
                "native_speed_profile_library_revision_conflict");
        // Default arrays on either side are normalized to empty so that the loops and the
        // comparison below never touch a default array.
        var mineVariants = Variants.IsDefault
            ? ImmutableArray<NativeLocomotiveSpeedVariant>.Empty : Variants;
        var theirsVariants = package.Variants.IsDefault
            ? ImmutableArray<NativeLocomotiveSpeedVariant>.Empty : package.Variants;
        var observations = BrakingObservations.IsDefault
            ? ImmutableArray<NativeLocomotiveBrakingObservation>.Empty
            : BrakingObservations;
        var changed = false;
        var builder = ImmutableArray.CreateBuilder<NativeLocomotiveSpeedVariant>();
        foreach (var mine in mineVariants)
        {
            var theirs = theirsVariants.FirstOrDefault(row => row.VariantId == mine.VariantId);
            // This test comes first, so a local-only variant with no Source is kept without
            // setting changed, even when observations reference it.
            if (theirs is null && mine.Source is null) builder.Add(mine);
            else if (LinkedToReplacedBinding(mine, theirs))
            {
                builder.Add(mine);
                changed = true;
            }
            else if (theirs is not null) builder.Add(theirs);
        }
        // Variants that exist only in the package are appended after the local order.
        foreach (var theirs in theirsVariants)
            if (mineVariants.All(row => row.VariantId != theirs.VariantId)) builder.Add(theirs);
        if (builder.Count > 64) throw new InvalidDataException("native_speed_profile_capacity");
        // The current selection is kept if it survived. Otherwise the package's selection is used
        // if present, and if neither exists there is no selection.
        Guid? selected = SelectedVariantId is { } current
            && builder.Any(row => row.VariantId == current)
                ? current
                : package.SelectedVariantId is { } imported
                    && builder.Any(row => row.VariantId == imported)
                    ? imported
                    : null;
        // Settings always come from the package, even when it has none.
        var merged = this with { Variants = builder.ToImmutable(), SelectedVariantId = selected, Settings = package.Settings };
        // Both sides still carry the old revision, and this side's variants are normalized, so
        // only real content differences count as a change.
        if (NativeLocomotiveSpeedJson.Serialize(merged)
            == NativeLocomotiveSpeedJson.Serialize(this with { Variants = mineVariants }))
            return new NativeLocomotiveSpeedPackageMerge(this, false, changed);
        // The revision is raised only when the serialized content differs, and the result must
        // pass the full Validate.
        var result = merged with { LibraryRevision = LibraryRevision + 1 };
        result.Validate(OrganizationId, LocomotiveId);
        return new NativeLocomotiveSpeedPackageMerge(result, true, changed);

        // Reads this library's observations, not the package's: a variant is linked when one of
        // its observations has no counterpart in the package, or records a binding that the
        // package variant does not match.
        bool LinkedToReplacedBinding(
            NativeLocomotiveSpeedVariant mine,
            NativeLocomotiveSpeedVariant? theirs) => observations.Any(row =>
                    row.SourceVariantId == mine.VariantId
                    && (theirs is null || !row.OriginalBinding.Matches(theirs.Binding)));
    }

    internal NativeLocomotiveSpeedLibrary Select(Guid variantId)
    {
        // Guid.Empty is rejected here, because a null SelectedVariantId is the only way to express
        // "no selection".
        if (variantId == Guid.Empty)
            throw new InvalidDataException("native_speed_profile_selection_invalid");
        if (LibraryRevision is < 0 or >= long.MaxValue)
            throw new InvalidDataException("native_speed_profile_library_revision_conflict");
        ValidateSelection(variantId, Variants);
        // Selecting the variant that is already selected returns this instance without raising the
        // revision.
        return SelectedVariantId == variantId
            ? this
            : this with
            {
                LibraryRevision = LibraryRevision + 1,
                SelectedVariantId = variantId
            };
    }

    internal void Validate(Guid organizationId, Guid locomotiveId)
    {
        // The schema must be 1, the ids must match the caller's non-empty ids, the revision must
        // be positive, and the variants must be a real array of at most 64.
        if (SchemaVersion != 1
            || OrganizationId != organizationId
            || LocomotiveId != locomotiveId
            || organizationId == Guid.Empty
            || locomotiveId == Guid.Empty
            || LibraryRevision <= 0
            || Variants.IsDefault
            || Variants.Length > 64)
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        var ids = new HashSet<Guid>();
        foreach (var variant in Variants)
        {
            // Each variant must be non-null, have a unique id and be bound to this locomotive
            // before its own Validate runs.
            if (variant is null || !ids.Add(variant.VariantId)
                || variant.Binding.LocomotiveId != locomotiveId)
                throw new InvalidDataException("native_speed_profile_payload_invalid");
            variant.Validate();
        }
        ValidateSelection(SelectedVariantId, Variants);
        ValidateObservations(BrakingObservations, Variants, organizationId,
            locomotiveId);
        // A missing Settings object is allowed, and only a present one is checked.
        Settings?.Validate();
    }

    private static void ValidateSelection(Guid? selected, ImmutableArray<NativeLocomotiveSpeedVariant> variants)
    {
        // Null means no selection and always passes. An empty or missing id otherwise fails.
        if (selected is null) return;
        if (selected == Guid.Empty
            || variants.IsDefaultOrEmpty
            || variants.All(row => row.VariantId != selected))
            throw new InvalidDataException("native_speed_profile_selection_invalid");
    }

    private static void ValidateObservations(
        ImmutableArray<NativeLocomotiveBrakingObservation> observations,
        ImmutableArray<NativeLocomotiveSpeedVariant> variants,
        Guid organizationId, Guid locomotiveId)
    {
        // A default or empty observation list is valid, but any observation requires at least one
        // variant to point to.
        if (observations.IsDefaultOrEmpty) return;
        if (observations.Length > 64 || variants.IsDefaultOrEmpty)
            throw new InvalidDataException("native_speed_profile_payload_invalid");
        var ids = new HashSet<Guid>();
        foreach (var observation in observations)
        {
            // Observation ids must be unique, and each source variant must exist with a binding
            // equal to the recorded one.
            if (observation is null || !ids.Add(observation.ObservationId))
                throw new InvalidDataException("native_speed_profile_payload_invalid");
            observation.Validate(organizationId, locomotiveId);
            var source = variants.FirstOrDefault(row =>
                row.VariantId == observation.SourceVariantId);
            if (source is null || !observation.OriginalBinding.Matches(source.Binding))
                throw new InvalidDataException("native_speed_profile_payload_invalid");
        }
    }
}

/// <summary>
/// Pairs a catalog revision with a set of libraries.
/// </summary>
internal sealed record NativeLocomotiveSpeedLibrarySnapshot(
    long CatalogRevision,
    ImmutableArray<NativeLocomotiveSpeedLibrary> Libraries);
