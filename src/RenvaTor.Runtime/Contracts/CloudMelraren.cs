namespace RenvaTor.Runtime.Contracts;

/// <summary>Opened cloud AI builder session. Optionally seeded from an owned layout.</summary>
public sealed record CloudMelrarenSession(Guid SessionId, string? Error = null, Guid? LayoutId = null, string? LayoutName = null);

/// <summary>Applied command emitted by the cloud planner and validation path.</summary>
public sealed record CloudMelrarenAppliedCommand(string Command, string EntityType, Guid EntityId);

/// <summary>Result of one turn. EmittedJson carries only normalized, server-validated commands.</summary>
public sealed record CloudMelrarenTurn(
    Guid TurnId,
    string AssistantMessage,
    string EmittedJson,
    decimal CostUsd,
    string? Error = null,
    string? ProposalHash = null,
    string? Review = null,
    string? ProposalError = null);
