/*
 * Immutable result records for cloud operations. Each of the six result types carries a success
 * flag, the caller's account snapshot, one payload and an optional error message that defaults to
 * null. As records, they compare by value.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts
{
    public sealed record CloudCrewEligibilityResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudCrewCallerEligibility Eligibility,
        string? ErrorMessage = null);

    public sealed record CloudOperatingSessionsResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudOperatingSessionSnapshot Sessions,
        string? ErrorMessage = null);

    /// <summary>
    /// Besides the error text, this record carries a second optional message, OperatorMessage,
    /// which is also null unless given.
    /// </summary>
    public sealed record CloudSessionAuthorityResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudSessionAuthority Session,
        string? ErrorMessage = null,
        string? OperatorMessage = null);

    public sealed record CloudOpsReadinessResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudOpsReadinessSnapshot Readiness,
        string? ErrorMessage = null);

    public sealed record CloudElementTypesResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudElementTypeSnapshot Palette,
        string? ErrorMessage = null);

    public sealed record CloudInterfacePreferencesResult(
        bool Success,
        UserAccountSnapshot Account,
        CloudInterfacePreferences Preferences,
        string? ErrorMessage = null);

    /// <summary>
    /// Holds only whether the acknowledgement was made, with no account snapshot or error text.
    /// </summary>
    public sealed record CloudCatalogAcknowledgement(bool Acknowledged);
}
