/*
 * Routes role panel queries either to a cloud catalogue or to an offline one, depending on the
 * role of the mounted briefcase. The resolver wraps each catalogue returned by the cloud resolver
 * in a PlaneAwareRolePanelCatalog whose offline side is an UnavailableRolePanelCatalog. As a
 * result, while an offline briefcase is mounted, panel queries return empty data instead of
 * reaching the cloud catalogue. The choice is made again on each call, so a catalogue obtained
 * earlier follows later changes to the mounted briefcase.
 */
using System.Threading.Tasks;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>Selects the cloud or the offline role catalogue from the active package plane.</summary>
public sealed class PlaneAwareRolePanelCatalog : IRolePanelCatalog
{
    private readonly IBriefcaseContext briefcase;
    private readonly IRolePanelCatalog cloud;
    private readonly IRolePanelCatalog offline;

    public PlaneAwareRolePanelCatalog(
        IBriefcaseContext briefcase,
        IRolePanelCatalog cloud,
        IRolePanelCatalog offline)
    {
        this.briefcase = briefcase;
        this.cloud = cloud;
        this.offline = offline;
    }

    /// <summary>
    /// Always taken from the cloud catalogue, whichever plane is active.
    /// </summary>
    public string RoleKey => cloud.RoleKey;

    /// <summary>
    /// Offline only when a briefcase is mounted and its role is Offline; a null context, an
    /// unmounted one, a null Current, or any other role selects the cloud catalogue.
    /// </summary>
    private IRolePanelCatalog Active => briefcase is { IsMounted: true, Current.Role: BriefcaseRole.Offline } ? offline : cloud;

    /// <summary>
    /// Each call evaluates Active again, so two calls in one operation can reach different
    /// catalogues if the briefcase changes between them.
    /// </summary>
    public Task<string> GetPanelDefinitionJsonAsync(CancellationToken ct = default) => Active.GetPanelDefinitionJsonAsync(ct);
    public Task<PanelKpis> GetKpisAsync(string binding, CancellationToken ct = default) => Active.GetKpisAsync(binding, ct);
    public Task<IReadOnlyList<PanelBriefItem>> GetBriefingAsync(string binding, CancellationToken ct = default) => Active.GetBriefingAsync(binding, ct);
    public Task<IReadOnlyList<PanelInitiative>> GetInitiativesAsync(string binding, CancellationToken ct = default) => Active.GetInitiativesAsync(binding, ct);
    public Task<IReadOnlyList<PanelCalendarEvent>> GetCalendarAsync(string binding, CancellationToken ct = default) => Active.GetCalendarAsync(binding, ct);
    public Task<PanelDigest> GetDigestAsync(string binding, CancellationToken ct = default) => Active.GetDigestAsync(binding, ct);
    public Task<PanelBenchmark> GetComparisonAsync(string binding, CancellationToken ct = default) => Active.GetComparisonAsync(binding, ct);
    public Task<PanelGrid> GetGridAsync(string binding, CancellationToken ct = default) => Active.GetGridAsync(binding, ct);
    public Task<PanelDecisionDetail> GetDecisionDetailAsync(Guid itemId, string tag, CancellationToken ct = default) => Active.GetDecisionDetailAsync(itemId, tag, ct);
    public Task<PanelDecisionOutcome> ExecuteDecisionAsync(Guid itemId, string tag, PanelDecisionKind decision, string note = null, CancellationToken ct = default) => Active.ExecuteDecisionAsync(itemId, tag, decision, note, ct);
}

/// <summary>
/// Returns empty results for every panel query.
/// </summary>
public sealed class UnavailableRolePanelCatalog : IRolePanelCatalog
{
    /// <summary>
    /// Keeps the given key so the wrapper and its offline side report the same role.
    /// </summary>
    public UnavailableRolePanelCatalog(string roleKey) => RoleKey = roleKey;

    public string RoleKey { get; }

    /// <summary>
    /// No panel definition is available, so the result is null rather than empty JSON.
    /// </summary>
    public Task<string> GetPanelDefinitionJsonAsync(CancellationToken ct = default)
        => Task.FromResult<string>(null);

    /// <summary>
    /// Empty text, a false flag and no entries.
    /// </summary>
    public Task<PanelKpis> GetKpisAsync(string binding, CancellationToken ct = default)
        => Task.FromResult(new PanelKpis(string.Empty, false, string.Empty, []));

    public Task<IReadOnlyList<PanelBriefItem>> GetBriefingAsync(string binding, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PanelBriefItem>>([]);

    public Task<IReadOnlyList<PanelInitiative>> GetInitiativesAsync(string binding, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PanelInitiative>>([]);

    public Task<IReadOnlyList<PanelCalendarEvent>> GetCalendarAsync(string binding, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PanelCalendarEvent>>([]);

    /// <summary>
    /// Empty texts with a false flag.
    /// </summary>
    public Task<PanelDigest> GetDigestAsync(string binding, CancellationToken ct = default)
        => Task.FromResult(new PanelDigest(string.Empty, string.Empty, false));

    public Task<PanelBenchmark> GetComparisonAsync(string binding, CancellationToken ct = default)
        => Task.FromResult(new PanelBenchmark(string.Empty, []));

    /// <summary>
    /// A grid with no entries in either collection.
    /// </summary>
    public Task<PanelGrid> GetGridAsync(string binding, CancellationToken ct = default)
        => Task.FromResult(new PanelGrid([], []));

    /// <summary>
    /// Null, not an empty detail object.
    /// </summary>
    public Task<PanelDecisionDetail> GetDecisionDetailAsync(Guid itemId, string tag, CancellationToken ct = default)
        => Task.FromResult<PanelDecisionDetail>(null);
}

/// <summary>Wraps each role catalogue once per role key, ignoring case, and reuses the wrapper.</summary>
public sealed class PlaneAwareRolePanelCatalogResolver : IRolePanelCatalogResolver
{
    private readonly IRolePanelCatalogResolver cloud;
    private readonly IBriefcaseContext briefcase;
    /// <summary>
    /// Case-insensitive, so "Dispatcher" and "dispatcher" share one wrapper.
    /// </summary>
    private readonly Dictionary<string, IRolePanelCatalog> wrapped = new(StringComparer.OrdinalIgnoreCase);

    public PlaneAwareRolePanelCatalogResolver(IRolePanelCatalogResolver cloud, IBriefcaseContext briefcase)
    {
        this.cloud = cloud;
        this.briefcase = briefcase;
    }

    public IReadOnlyList<string> RoleKeys => cloud.RoleKeys;

    public IRolePanelCatalog Resolve(string roleKey)
    {
        // Only successful resolutions are cached; a null from the cloud resolver is not stored, so
        // that key is asked for again on the next call.
        if (wrapped.TryGetValue(roleKey, out IRolePanelCatalog existing)) return existing;
        IRolePanelCatalog inner = cloud.Resolve(roleKey);
        if (inner == null) return null;
        // The offline side is a new empty catalogue carrying the inner catalogue's role key.
        var offline = new PlaneAwareRolePanelCatalog(briefcase, inner, new UnavailableRolePanelCatalog(inner.RoleKey));
        // Stored under the requested key, so later lookups in any letter case return this same
        // instance.
        wrapped[roleKey] = offline;
        return offline;
    }
}
