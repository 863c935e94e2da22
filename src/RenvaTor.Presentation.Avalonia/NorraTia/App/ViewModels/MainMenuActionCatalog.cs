/*
 * Keeps a fixed set of main-menu action requests, validated once when built and then frozen. A
 * later membership check accepts a request only if it passes the same validity rule and was
 * registered.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.App.ViewModels;

public sealed class MainMenuActionCatalog
{
    public static MainMenuActionCatalog Empty { get; } = new([]);
    private readonly FrozenSet<MainMenuActionRequest> _requests;

    public MainMenuActionCatalog(IEnumerable<MainMenuActionRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // Materialized once, so the input is enumerated a single time for both validation and the
        // frozen set.
        var validated = requests.ToArray();
        if (validated.Any(request => !IsValid(request)))
            throw new ArgumentException("Menu registrations require an exact, valid action and role key.", nameof(requests));
        _requests = validated.ToFrozenSet();
    }

    internal IEnumerable<MainMenuActionRequest> Requests => _requests;

    public bool Contains(MainMenuActionRequest request) => IsValid(request) && _requests.Contains(request);

    /// <summary>
    /// A RolePanel action needs a key that is non-blank, at most 128 characters and without
    /// surrounding whitespace, so " admin" fails because trimming changes it; every other defined
    /// action must carry a null key.
    /// </summary>
    internal static bool IsValid(MainMenuActionRequest request) => request is not null
        && Enum.IsDefined(request.Action)
        && (request.Action is MainMenuAction.RolePanel
            ? !string.IsNullOrWhiteSpace(request.RolePanelKey) && request.RolePanelKey.Length <= 128 && request.RolePanelKey == request.RolePanelKey.Trim()
            : request.RolePanelKey is null);
}
