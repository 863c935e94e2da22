/*
 * Defines the records for desktop navigation requests and results, a catalog that validates
 * surface registrations and indexes them by request, and a scope source that turns the current
 * workspace observation into a DesktopScope. The scope source caches one mapping per observation
 * object, so capturing the same observation again reuses the earlier result. A failed, non-ready
 * or invalid snapshot maps to no scope, which Current turns into DesktopScopeUnavailableException.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>Immutable requested-to-present destination. Never test-and-set current navigation state.</summary>
public sealed record DesktopDepartureRequest(DesktopDepartureKind Kind, Guid SourceLeaseId, MainMenuActionRequest Target, DesktopScope Scope)
{
    public DesktopSurfaceActivation? SourceActivation { get; init; }
    /// <summary>
    /// Defaults to the primary constructor's Scope, but an initializer can replace it, including
    /// with null.
    /// </summary>
    public DesktopScope? CurrentScope { get; init; } = Scope;
}
public sealed class DesktopSurfaceActivation
{
    internal DesktopSurfaceActivation(MainMenuActionRequest request, DesktopScope scope) { Request = request; Scope = scope; }
    public MainMenuActionRequest Request { get; }
    public DesktopScope Scope { get; }
}
public sealed record DesktopSurfaceView(string Title, bool CanEndSession);
public sealed record DesktopNavigationResult(bool Success, string? Refusal)
{
    public static DesktopNavigationResult Accepted { get; } = new(true, null);
    public static DesktopNavigationResult Refused(string reason) => new(false, reason);
}
public sealed record DesktopSurfaceRegistration(MainMenuActionRequest Request, string LifetimeKey, Func<CancellationToken, Task<IDesktopSurfaceLease>> CreateAsync);
public sealed class DesktopSurfaceCatalog
{
    private readonly System.Collections.Frozen.FrozenDictionary<MainMenuActionRequest, DesktopSurfaceRegistration> _registrations;
    public DesktopSurfaceCatalog(IEnumerable<DesktopSurfaceRegistration> registrations)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        var entries = registrations.ToArray();
        // Rejects null entries, invalid requests, blank or untrimmed lifetime keys and missing
        // factories before anything is stored; " main" fails because Trim changes it.
        if (entries.Any(entry => entry is null || !MainMenuActionCatalog.IsValid(entry.Request) || string.IsNullOrWhiteSpace(entry.LifetimeKey) || entry.LifetimeKey != entry.LifetimeKey.Trim() || entry.CreateAsync is null))
            throw new ArgumentException("Every surface requires an exact request, lifetime key and actual factory.", nameof(registrations));
        // ToFrozenDictionary throws ArgumentException when two entries share a Request, so
        // duplicate registrations are refused as well.
        _registrations = entries.ToFrozenDictionary(entry => entry.Request);
        Actions = new(entries.Select(entry => entry.Request));
    }
    public MainMenuActionCatalog Actions { get; }
    /// <summary>
    /// On a miss, registration is null despite the null-forgiving operator, so callers must check
    /// the return value first.
    /// </summary>
    internal bool TryGet(MainMenuActionRequest request, out DesktopSurfaceRegistration registration) => _registrations.TryGetValue(request, out registration!);
}
public sealed class DesktopWorkspaceScopeSource : IDesktopScopeSource
{
    private readonly global::RenvaTor.Presentation.Hosting.IWorkspaceObservationSource _source;
    /// <summary>
    /// Keys on observation identity and does not keep observations alive, so cached mappings go
    /// away with their observations.
    /// </summary>
    private readonly ConditionalWeakTable<global::RenvaTor.Presentation.Hosting.WorkspaceObservation, Mapping> _mappings = new();
    public DesktopWorkspaceScopeSource(global::RenvaTor.Presentation.Hosting.IWorkspaceObservationSource source) => _source = source ?? throw new ArgumentNullException(nameof(source));
    public DesktopScope Current => TryCapture(out var scope) ? scope : throw new DesktopScopeUnavailableException();
    public bool TryCapture([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DesktopScope? scope)
    {
        // Map runs once per observation instance, and a new observation object from the source
        // gets a fresh mapping.
        scope = _mappings.GetValue(_source.Current, static observation => Map(observation)).Scope;
        return scope is not null;
    }
    private static Mapping Map(global::RenvaTor.Presentation.Hosting.WorkspaceObservation observation)
    {
        // Only a snapshot in the Ready phase with no failure reason can produce a scope.
        if (observation.FailureReason is not null || observation.Snapshot is not { Phase: global::RenvaTor.Runtime.Contracts.WorkspacePhase.Ready } snapshot) return new(null);
        try { global::RenvaTor.Runtime.Contracts.WorkspaceProtocol.Validate(snapshot); }
        catch (System.Text.Json.JsonException) { return new(null); }
        return new(new(snapshot.Revision, snapshot.InstanceId, snapshot.State.LayoutId, snapshot.AuthenticationRevision));
    }
    /// <summary>
    /// Wrapping the nullable scope lets the table cache the no-scope outcome too, so a rejected
    /// observation is not mapped again.
    /// </summary>
    private sealed record Mapping(DesktopScope? Scope);
}
