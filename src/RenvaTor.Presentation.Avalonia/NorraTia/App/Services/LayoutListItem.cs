using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// A lightweight recipe / layout preset offered by the recipe combo box.
/// </summary>
public sealed record LayoutListItem(
    Guid Id,
    string Name,
    string? Scale = null,
    IReadOnlyList<string>? SupportedRoles = null)
{
    /// <summary>
    /// A null constructor argument becomes an empty list, so callers can enumerate without null
    /// checks.
    /// </summary>
    public IReadOnlyList<string> SupportedRoles { get; init; } = SupportedRoles ?? Array.Empty<string>();
}
