/*
 * Declares immutable request records: one carrying a session id with an optional prompt template,
 * version, free text and parameters, and three small records for creating, joining and acting on
 * sessions.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudMelrarenTurnRequest(
    Guid SessionId,
    string? PromptTemplateId = null,
    int? PromptVersion = null,
    string? OpenPromptText = null,
    System.Collections.Immutable.ImmutableArray<CloudMelrarenPromptParameter> PromptParameters = default)
{
    /// <summary>
    /// Redeclaring the positional parameter turns a default ImmutableArray into Empty at
    /// construction, so readers can enumerate it or read Length without the exception an
    /// uninitialized ImmutableArray throws.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<CloudMelrarenPromptParameter> PromptParameters { get; init; } =
        PromptParameters.IsDefault ? System.Collections.Immutable.ImmutableArray<CloudMelrarenPromptParameter>.Empty : PromptParameters;
}

public sealed record CloudOpsSessionCreateRequest(Guid LayoutId, string SessionName, int Richness, string? Era = null);
public sealed record CloudOpsSessionJoinRequest(Guid SessionId);
public sealed record CloudOpsSessionLifecycleRequest(Guid SessionId, string Action);
