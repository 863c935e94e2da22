namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

/// <summary>
/// The signed-in operator's canonical identity.
/// </summary>
internal sealed record CloudOperatorIdentity(Guid UserId, Guid OrganizationId, string Email);

/// <summary>
/// A validated organizations response.
/// </summary>
internal sealed record CloudOrganizationDirectory(
    ImmutableArray<UserOrganizationSummary> Organizations);

/// <summary>
/// A validated selected-organization layouts response.
/// </summary>
internal sealed record CloudLayoutDirectory(ImmutableArray<CloudLayoutRow> Layouts);

/// <summary>
/// A selected-organization layout row.
/// </summary>
internal sealed record CloudLayoutRow(Guid LayoutId, string Name);
