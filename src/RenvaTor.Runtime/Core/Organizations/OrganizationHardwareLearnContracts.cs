/*
 * Defines the input and result records for a hardware learn step on one organization layout. The
 * context gathers connection settings, roster, current materializations, two store sessions and a
 * timestamp. It also holds LayoutTargets, which the constructor starts empty and which can only be
 * replaced through an initializer or with-expression. The outcome pairs a store result with an
 * optional session, a materialization array and a change flag. Its two factories build the refused
 * case and the nothing-to-do case.
 */
using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationHardwareLearnContext : IEquatable<OrganizationHardwareLearnContext>
{
    public OrganizationHardwareLearnContext(
        Guid OrganizationId,
        Guid LayoutId,
        ImmutableArray<HardwareConnectionSettings> Connections,
        ImmutableArray<HardwareLearnRosterItem> Roster,
        ImmutableArray<HardwareLearnMaterialization> Materializations,
        HardwareLearnStoreSession Exact,
        HardwareLearnStoreSession Active,
        DateTimeOffset NowUtc)
    {
        this.OrganizationId = OrganizationId;
        this.LayoutId = LayoutId;
        this.Connections = Connections;
        this.Roster = Roster;
        this.Materializations = Materializations;
        this.Exact = Exact;
        this.Active = Active;
        this.NowUtc = NowUtc;
        // LayoutTargets has no constructor parameter, so it is set to Empty here; otherwise it
        // would be a default ImmutableArray whose IsDefault is true and whose enumeration throws.
        LayoutTargets = ImmutableArray<OrganizationHardwareLearnTarget>.Empty;
    }

    public Guid OrganizationId { get; init; }

    public Guid LayoutId { get; init; }

    public ImmutableArray<HardwareConnectionSettings> Connections { get; init; }

    public ImmutableArray<HardwareLearnRosterItem> Roster { get; init; }

    public ImmutableArray<HardwareLearnMaterialization> Materializations { get; init; }

    public HardwareLearnStoreSession Exact { get; init; }

    public HardwareLearnStoreSession Active { get; init; }

    public DateTimeOffset NowUtc { get; init; }

    internal ImmutableArray<OrganizationHardwareLearnTarget> LayoutTargets { get; init; }
}

internal sealed record OrganizationHardwareLearnOutcome : IEquatable<OrganizationHardwareLearnOutcome>
{
    public OrganizationHardwareLearnOutcome(
        HardwareLearnStoreResult Result,
        HardwareLearnStoreSession? Session,
        ImmutableArray<HardwareLearnMaterialization> Materializations,
        bool MaterializationsChanged)
    {
        this.Result = Result;
        this.Session = Session;
        this.Materializations = Materializations;
        this.MaterializationsChanged = MaterializationsChanged;
    }

    public HardwareLearnStoreResult Result { get; init; }

    /// <summary>
    /// Both factories below leave this null, so a non-null value comes only from direct
    /// construction.
    /// </summary>
    public HardwareLearnStoreSession? Session { get; init; }

    public ImmutableArray<HardwareLearnMaterialization> Materializations { get; init; }

    public bool MaterializationsChanged { get; init; }

    /// <summary>
    /// Builds a refusal with both result flags false, no session, and the reason carried inside the
    /// result; Materializations is Empty rather than default, so callers can enumerate it without
    /// an IsDefault check.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome Refuse(string reason)
        => new(
            new HardwareLearnStoreResult(
                false,
                false,
                null,
                reason),
            null,
            ImmutableArray<HardwareLearnMaterialization>.Empty,
            false);

    /// <summary>
    /// This counts as applied with nothing to do. The session is reported only through
    /// Result.Session, while the outer Session stays null.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome Unchanged(HardwareLearnStoreSession session)
        => new(
            new HardwareLearnStoreResult(
                true,
                true,
                session,
                null),
            null,
            ImmutableArray<HardwareLearnMaterialization>.Empty,
            false);
}
