namespace NorraTia.App.Services;

/// <summary>Resolves one injected role panel catalog per Module 30 role panel; absence (keys absent or resolve miss) stays an in-panel honest degradation, never a dropped panel and never a thrown failure.</summary>
public interface IRolePanelCatalogResolver
{
    /// <summary>The resolvable role keys; callers gate membership here before resolving.</summary>
    IReadOnlyList<string> RoleKeys { get; }

    /// <summary>Resolves one role's panel catalog, or null when the role is unavailable against the active catalogs.</summary>
    IRolePanelCatalog? Resolve(string roleKey);
}
