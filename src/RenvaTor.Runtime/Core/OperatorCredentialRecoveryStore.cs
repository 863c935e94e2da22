/*
 * Result records for restoring an operator credential and for crew account operations; the restore
 * result's ToString shows only Completed and Reason, so the workspace and grants stay out of text
 * output.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record OperatorCredentialRestoreResult(
    bool Completed,
    bool RemoteLogoutPending,
    string Reason,
    WorkspaceSnapshot Workspace,
    CloudAccessGrant? Grant = null,
    CloudAccessGrant? RecoveryGrant = null)
{
    public override string ToString() => $"OperatorCredentialRestoreResult {{ Completed = {Completed}, Reason = {Reason} }}";
}

/// <summary>
/// Value is limited to reference types, so a missing value is null.
/// </summary>
internal sealed record OperatorCrewResult<T>(
    bool Success,
    UserAccountSnapshot? Account,
    T? Value,
    string? ErrorMessage) where T : class;
