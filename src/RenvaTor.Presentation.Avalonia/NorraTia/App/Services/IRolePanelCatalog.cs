namespace NorraTia.App.Services;
/// <summary>
/// One per-role screen. The host renders against the abstraction only — no
/// downcasting to a concrete catalog. Adding a down-stream role = one new
/// implementation class; nothing else changes.
/// </summary>
public interface IRolePanelCatalog
{
    /// <summary>
    /// Routing discriminator — the role key the host looks this catalog up
    /// by. One implementation per role; the host never branches on VM-type.
    /// </summary>
    string RoleKey { get; }

    /// <summary>
    /// The raw panel definition JSON text the catalog resolves for this role.
    /// </summary>
    Task<string> GetPanelDefinitionJsonAsync(CancellationToken ct = default);

    /// <summary>Reads the KPI block from the panel's data binding.</summary>
    Task<PanelKpis> GetKpisAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the "What needs you today" section items.</summary>
    Task<IReadOnlyList<PanelBriefItem>> GetBriefingAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the Initiatives section's list.</summary>
    Task<IReadOnlyList<PanelInitiative>> GetInitiativesAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the Calendar section's next-event list.</summary>
    Task<IReadOnlyList<PanelCalendarEvent>> GetCalendarAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the Daily digest section's rows.</summary>
    Task<PanelDigest> GetDigestAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the Compare benchmark-vs-observed badge.</summary>
    Task<PanelBenchmark> GetComparisonAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the Workload section's row grid.</summary>
    Task<PanelGrid> GetGridAsync(string binding, CancellationToken ct = default);

    /// <summary>Reads the drill-down's detail items for a card tap.</summary>
    Task<PanelDecisionDetail> GetDecisionDetailAsync(System.Guid itemId, string tag, CancellationToken ct = default);

    /// <summary>
    /// Executes a role decision through the catalog's own write path.
    /// Returns an outcome rather than throwing.
    ///
    /// Default implementation: <see cref="PanelDecisionOutcome.Unsupported"/>.
    /// Read-only catalogs need no write surface.
    /// </summary>
    Task<PanelDecisionOutcome> ExecuteDecisionAsync(
        System.Guid itemId,
        string tag,
        PanelDecisionKind decision,
        string? note = null,
        CancellationToken ct = default)
        => Task.FromResult(PanelDecisionOutcome.Unsupported);
}
/// <summary>
/// The outcome of a role decision. Catalogs with no write path use
/// <see cref="Unsupported"/>.
///
/// <para><see cref="RouteTo"/> is the optional route handoff; unset for the
/// common case.</para>
/// </summary>
public sealed record PanelDecisionOutcome(bool Succeeded, string Message, string? RouteTo = null)
{
    /// <summary>
    /// One shared instance that the default ExecuteDecisionAsync returns, so a read-only catalog
    /// reports a failed outcome with this fixed message instead of throwing. It carries no RouteTo.
    /// Records compare by value, so any outcome with the same Succeeded, Message and RouteTo equals
    /// this one. Callers can test for it with == rather than matching the message text.
    /// </summary>
    public static PanelDecisionOutcome Unsupported { get; }
        = new(false, "This panel has no decision write path.");
}
