using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Reads a role's panel through the role-panel contract and records the decisions made on it.
/// The desktop never holds a role's template id or credential: it names a role, and the
/// signed-in account decides what comes back.
///
/// The four reads bind the four areas of a role panel, `{roleKey}.kpiSnapshot`,
/// `.briefing`, `.initiatives` and `.calendar`. A binding for another area or role answers
/// empty, and a read that fails answers empty with its reason kept in <see cref="LastFailure"/>.
/// </summary>
public sealed class NativeRolePanelCatalog : IRolePanelCatalog
{
    private readonly INativeRolePanelClient backend;

    public NativeRolePanelCatalog(IUserAccountClient account, string roleKey)
    {
        // Failing here, rather than on the first read, keeps a backend without role panels from
        // yielding a panel that stays empty with no reason.
        if (account is not INativeRolePanelClient client)
        {
            throw new InvalidOperationException("This backend does not carry role panels.");
        }

        // The key is checked once because every read and decision sends it and every binding is
        // built from it.
        if (!CloudDesktopOpsProtocol.IsRoleKey(roleKey))
        {
            throw new ArgumentOutOfRangeException(nameof(roleKey));
        }

        backend = client;
        RoleKey = roleKey;
    }

    public string RoleKey { get; }

    /// <summary>Why the last read or decision failed; null once one has succeeded.</summary>
    public string? LastFailure { get; private set; }

    public async Task<string?> GetPanelDefinitionJsonAsync(System.Threading.CancellationToken ct = default)
    {
        CloudRolePanelSnapshot? panel = await ReadAsync(
            _ => backend.GetRolePanelDefinitionAsync(RoleKey, _), ct).ConfigureAwait(false);
        // A failed read or a panel without a definition yields null rather than an empty document.
        return panel?.Definition?.DefinitionJson;
    }

    public async Task<PanelKpis> GetKpisAsync(string binding, System.Threading.CancellationToken ct = default)
    {
        if (!IsBinding(binding, "kpiSnapshot"))
        {
            return EmptyKpis();
        }

        CloudPanelKpis? kpis = (await ReadAsync(_ => backend.GetRolePanelKpisAsync(RoleKey, _), ct)
            .ConfigureAwait(false))?.Kpis;
        if (kpis is null)
        {
            return EmptyKpis();
        }

        // Tiles are copied into desktop types so the view never holds the contract's objects.
        return new PanelKpis(
            kpis.FiscalQuarter,
            kpis.HasData,
            kpis.Era,
            [.. kpis.Tiles.Select(tile => new PanelTile(
                tile.Label, tile.Value, Tone(tile.Tone), tile.Trend, tile.IsApprox))]);
    }

    public async Task<IReadOnlyList<PanelBriefItem>> GetBriefingAsync(
        string binding, System.Threading.CancellationToken ct = default)
    {
        if (!IsBinding(binding, "briefing"))
        {
            return [];
        }

        CloudRolePanelSnapshot? panel = await ReadAsync(
            _ => backend.GetRolePanelBriefingAsync(RoleKey, _), ct).ConfigureAwait(false);
        return panel is null
            ? []
            : [.. panel.Briefing.Select(item => new PanelBriefItem(
                item.Id, item.Tag, item.Title, item.Body, item.TimeLabel, item.Severity, item.IsApprox))];
    }

    public async Task<IReadOnlyList<PanelInitiative>> GetInitiativesAsync(
        string binding, System.Threading.CancellationToken ct = default)
    {
        if (!IsBinding(binding, "initiatives"))
        {
            return [];
        }

        CloudRolePanelSnapshot? panel = await ReadAsync(
            _ => backend.GetRolePanelInitiativesAsync(RoleKey, _), ct).ConfigureAwait(false);
        return panel is null
            ? []
            : [.. panel.Initiatives.Select(item => new PanelInitiative(
                item.Name, item.Category, item.PercentComplete, item.Note, item.IsApprox))];
    }

    public async Task<IReadOnlyList<PanelCalendarEvent>> GetCalendarAsync(
        string binding, System.Threading.CancellationToken ct = default)
    {
        if (!IsBinding(binding, "calendar"))
        {
            return [];
        }

        CloudRolePanelSnapshot? panel = await ReadAsync(
            _ => backend.GetRolePanelCalendarAsync(RoleKey, _), ct).ConfigureAwait(false);
        return panel is null
            ? []
            : [.. panel.Calendar.Select(item => new PanelCalendarEvent(
                item.When, item.What, item.Tag, item.IsApprox))];
    }

    // The next three bindings have no contract yet, so each answers empty rather than
    // rendering a figure that never came.
    public Task<PanelDigest> GetDigestAsync(string binding, System.Threading.CancellationToken ct = default) =>
        Task.FromResult(new PanelDigest(string.Empty, string.Empty, false));

    public Task<PanelBenchmark> GetComparisonAsync(string binding, System.Threading.CancellationToken ct = default) =>
        Task.FromResult(new PanelBenchmark(string.Empty, Array.Empty<PanelBenchmarkRow>()));

    public Task<PanelGrid> GetGridAsync(string binding, System.Threading.CancellationToken ct = default) =>
        Task.FromResult(new PanelGrid(Array.Empty<string>(), Array.Empty<PanelGridRow>()));

    public async Task<PanelDecisionDetail?> GetDecisionDetailAsync(
        Guid itemId, string tag, System.Threading.CancellationToken ct = default)
    {
        // An empty id or bad tag answers null without a call, so LastFailure keeps whatever the
        // previous read left.
        if (itemId == Guid.Empty || !CloudDesktopOpsValidation.TagValid(tag))
        {
            return null;
        }

        CloudPanelDecisionDetail? decision = (await ReadAsync(
            _ => backend.GetRolePanelDecisionAsync(RoleKey, tag, itemId, _), ct)
            .ConfigureAwait(false))?.Decision;
        if (decision is null)
        {
            return null;
        }

        // Actions whose kind this desktop does not know are dropped, so the panel offers only
        // decisions ExecuteDecisionAsync can send.
        return new PanelDecisionDetail(
            decision.Id,
            decision.Tag,
            decision.Title,
            decision.Body,
            decision.SeverityLabel,
            [.. decision.Facts.Select(fact => new PanelFact(fact.Label, fact.Value))],
            [
                .. decision.Actions
                    .Select(ToAction)
                    .Where(action => action is not null)
                    .Select(action => action!)
            ],
            decision.IsApprox,
            decision.ActionsUnavailableReason,
            decision.AuthorityNote);
    }

    /// <summary>
    /// Records the decision the desktop's own role makes.
    /// </summary>
    public async Task<PanelDecisionOutcome> ExecuteDecisionAsync(
        Guid itemId, string tag, PanelDecisionKind decision, string? note = null,
        System.Threading.CancellationToken ct = default)
    {
        // Malformed input is refused before the backend is reached, so nothing is recorded and
        // LastFailure is left untouched.
        if (itemId == Guid.Empty || !CloudDesktopOpsValidation.TagValid(tag))
        {
            return new PanelDecisionOutcome(false, "That decision is not one this panel can record.");
        }

        string? verb = Verb(decision);
        if (verb is null)
        {
            return new PanelDecisionOutcome(false, "That decision is not one this panel can record.");
        }

        CloudPanelDecisionResult result;
        try
        {
            result = await backend.RecordPanelDecisionAsync(
                new CloudPanelDecisionRequest(RoleKey, verb, itemId, tag, note), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // The exception is dropped and the gesture named instead, so the executive is told
            // which decision failed; LastFailure is left as it was.
            return new PanelDecisionOutcome(false, NativeCatalogFailure.Describe(Operation(verb), null));
        }

        CloudPanelDecisionReceipt? receipt = result.Receipt;
        // Success without a receipt counts as a failure, since the confirmation is built from the
        // receipt's status and Board flag.
        if (result.Success && receipt is not null)
        {
            LastFailure = null;
            return new PanelDecisionOutcome(true, Confirmation(decision, receipt), receipt.RouteTo);
        }

        // Like ReadAsync, a refusal with no ErrorMessage still records the generic code, so a refused
        // decision always leaves a failure reason behind.
        LastFailure = result.ErrorMessage ?? "catalog_unavailable";
        // The operator's own words win, then the receipt's error; only when both are blank does
        // the diagnostic for the attempted gesture stand in.
        string reason = !string.IsNullOrWhiteSpace(result.OperatorMessage)
            ? result.OperatorMessage
            : result.Receipt?.Error ?? string.Empty;
        return new PanelDecisionOutcome(
            false,
            string.IsNullOrWhiteSpace(reason) ? NativeCatalogFailure.Describe(Operation(verb), result.ErrorMessage) : reason);
    }

    private async Task<CloudRolePanelSnapshot?> ReadAsync(
        Func<System.Threading.CancellationToken, Task<CloudRolePanelResult>> send,
        System.Threading.CancellationToken ct)
    {
        CloudRolePanelResult result;
        try
        {
            result = await send(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A thrown fault is reported as the generic code rather than its exception text;
            // cancellation is rethrown above so a closed view is not mistaken for an outage.
            LastFailure = "catalog_unavailable";
            return null;
        }

        // A success clears LastFailure and a refusal without its own message still records a
        // failure, so the view never shows a stale reason beside fresh data.
        LastFailure = result.Success ? null : (result.ErrorMessage ?? "catalog_unavailable");
        return result.Success ? result.Panel : null;
    }

    /// <summary>
    /// Ordinal and case-sensitive: a binding for "cfo.briefing" on the "ceo" catalog, or in other
    /// case, answers empty without a call.
    /// </summary>
    private bool IsBinding(string binding, string suffix) =>
        string.Equals(binding, RoleKey + "." + suffix, StringComparison.Ordinal);

    /// <summary>
    /// An unknown tone number from the backend renders as Neutral rather than as an undefined enum
    /// value.
    /// </summary>
    private static PanelTileTone Tone(int tone) =>
        Enum.IsDefined(typeof(PanelTileTone), tone) ? (PanelTileTone)tone : PanelTileTone.Neutral;

    private static PanelDecisionAction? ToAction(CloudPanelDecisionAction action)
    {
        // Enum.TryParse also accepts numeric strings such as "7", which parse to undefined values;
        // IsDefined drops those so only named kinds become buttons.
        if (!Enum.TryParse(action.Decision, ignoreCase: false, out PanelDecisionKind kind) ||
            !Enum.IsDefined(typeof(PanelDecisionKind), kind))
        {
            return null;
        }

        return new PanelDecisionAction(kind, action.Label, action.IsPrimary);
    }

    /// <summary>
    /// These strings are the wire verbs the backend records; a kind without one is refused before
    /// any call is made.
    /// </summary>
    private static string? Verb(PanelDecisionKind decision) => decision switch
    {
        PanelDecisionKind.Authorize => "authorize",
        PanelDecisionKind.ReferUp => "refer-to-board",
        PanelDecisionKind.Defer => "defer",
        PanelDecisionKind.Cancel => "cancel",
        _ => null
    };

    /// <summary>
    /// The named gesture behind a decision, for the diagnostic a failure reports, so a refusal can
    /// be matched to the one that was attempted rather than to the catalog as a whole.
    /// </summary>
    private static string Operation(string verb) => "rolePanel.decision." + verb;

    /// <summary>
    /// Says what now stands, in words, rather than echoing the decision back: the executive
    /// who recorded a decision should not have to infer from the panel whether it took, and
    /// is told the subject's new status and whether the Board must be told.
    /// </summary>
    private static string Confirmation(PanelDecisionKind decision, CloudPanelDecisionReceipt receipt)
    {
        // Cancel and any kind not listed fall through to "Returned undecided.", since only the
        // three named kinds change what stands.
        string stands = decision switch
        {
            PanelDecisionKind.Authorize => "Authorized.",
            PanelDecisionKind.ReferUp => "Laid before the Board.",
            PanelDecisionKind.Defer => "Deferred.",
            _ => "Returned undecided."
        };

        if (!string.IsNullOrWhiteSpace(receipt.SubjectStatus))
        {
            stands += " It now reads " + receipt.SubjectStatus + ".";
        }

        if (receipt.BoardNotificationRequired)
        {
            stands += " The Board must be told.";
        }

        return stands;
    }

    private static PanelKpis EmptyKpis() => new(
        FiscalQuarter: string.Empty,
        HasData: false,
        Era: string.Empty,
        Array.Empty<PanelTile>());
}

/// <summary>Names a role's catalog to the view for that role; there is one panel each.</summary>
public sealed class NativeRolePanelCatalogResolver : IRolePanelCatalogResolver
{
    private readonly IReadOnlyDictionary<string, IRolePanelCatalog> catalogs;

    public NativeRolePanelCatalogResolver(IEnumerable<IRolePanelCatalog> catalogs)
    {
        // Role keys match whatever their case, so "CEO" and "ceo" resolve alike; two catalogs for
        // one key throw here rather than one silently replacing the other.
        this.catalogs = catalogs.ToDictionary(catalog => catalog.RoleKey, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every catalog shares one account, and each constructor throws if that account does not carry
    /// role panels or a key is not a role key.
    /// </summary>
    public static NativeRolePanelCatalogResolver ForAllRoles(IUserAccountClient account) => new(
    [
        new NativeRolePanelCatalog(account, "ceo"),
        new NativeRolePanelCatalog(account, "cfo"),
        new NativeRolePanelCatalog(account, "vp-mechanical"),
        new NativeRolePanelCatalog(account, "vp-engineering")
    ]);

    /// <summary>
    /// Keys are listed in ordinal order so the role list is the same on every run whatever order
    /// the catalogs came in.
    /// </summary>
    public IReadOnlyList<string> RoleKeys => [.. catalogs.Keys.OrderBy(key => key, StringComparer.Ordinal)];

    public IRolePanelCatalog? Resolve(string roleKey) =>
        catalogs.TryGetValue(roleKey, out IRolePanelCatalog? catalog) ? catalog : null;
}
