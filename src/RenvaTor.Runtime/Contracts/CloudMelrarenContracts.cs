/*
 * Declares immutable result records that each pair a success flag and an optional account snapshot
 * with one optional payload and optional error text. Four of the six also carry an operator
 * message. Nothing in the records ties Success to which fields are set, so any field may be null
 * either way.
 */
using RenvaTor.Runtime;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudMelrarenRulebookResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudMelrarenRulebook? Rulebook,
    string? ErrorMessage = null,
    string? OperatorMessage = null);

public sealed record CloudMelrarenConfirmResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudMelrarenConfirmation? Confirmation,
    string? ErrorMessage = null,
    string? OperatorMessage = null);

/// <summary>
/// Has no OperatorMessage, and its payload property is named Lobby.
/// </summary>
public sealed record CloudOpsSessionsResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudOpsSessionSnapshot? Lobby,
    string? ErrorMessage = null);

public sealed record CloudOpsSessionReceiptResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudOpsSessionReceipt? Receipt,
    string? ErrorMessage = null,
    string? OperatorMessage = null);

public sealed record CloudOpsSessionActionResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudOpsSessionAction? Action,
    string? ErrorMessage = null,
    string? OperatorMessage = null);

/// <summary>
/// Like CloudOpsSessionsResult, this has no OperatorMessage.
/// </summary>
public sealed record CloudOpsLayoutStateResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudOpsLayoutState? State,
    string? ErrorMessage = null);
