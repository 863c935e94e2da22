/*
 * Immutable record carrying a name, callsign and role list for creation.
 */
using System.Collections.Generic;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Name and Callsign may be null.
/// </summary>
public sealed record CrewMemberCreate(
    string? Name,
    string? Callsign,
    IReadOnlyList<CrewRole> QualifiedRoles);
