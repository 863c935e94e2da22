/*
 * Result record pairing success, account snapshot and organization summaries, with an optional
 * error message.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

public sealed record UserOrganizationsResult(
    bool Success,
    UserAccountSnapshot Account,
    ImmutableArray<UserOrganizationSummary> Organizations,
    string? ErrorMessage = null);
