/*
 * Defines the shared contract for an account API: request records for logging in and choosing an
 * organization, route strings that all start from one base path, one JSON options instance, and
 * fixed string lists for reason codes. Each area's reason list begins with the common codes and
 * then adds its own, so a list never needs to repeat them.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

public sealed record AccountLoginRequest(
    string Email,
    string Password,
    string DeviceName)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property, so logging or
    /// printing a login request shows fixed text instead of the email, password and device name.
    /// </summary>
    public override string ToString() => "AccountLoginRequest [redacted]";
}

public sealed record AccountOrganizationRequest(Guid OrganizationId);

public static class AccountProtocol
{
    public const string SnapshotPath = "/api/v1/account";
    /// <summary>
    /// Every route is built by joining a suffix onto SnapshotPath, so LoginPath becomes
    /// "/api/v1/account/login". Because these are const, they can be used where compile-time
    /// constants are required, such as attribute arguments.
    /// </summary>
    public const string RestorePath = SnapshotPath + "/restore";
    public const string LoginPath = SnapshotPath + "/login";
    public const string SignOutPath = SnapshotPath + "/sign-out";
    public const string AcknowledgePriorSessionPath = SnapshotPath + "/acknowledge-prior-session";
    public const string OrganizationsPath = SnapshotPath + "/organizations";
    public const string OrganizationAuthorizationPath =
        SnapshotPath + "/organization-authorization";

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading. One
    /// cached instance is shared by every caller, so changing its settings changes both sides of
    /// the exchange.
    /// </summary>
    public static JsonSerializerOptions Json { get; } =
        new(JsonSerializerDefaults.Web);
}

public static class AccountReasonCodes
{
    /// <summary>
    /// Static initializers run in the order they are written, so Common must stay above the lists
    /// that spread it. If it moved below them, they would spread an uninitialized default array,
    /// which throws when enumerated.
    /// </summary>
    public static ImmutableArray<string> Common { get; } =
    [
        "auth_required",
        "auth_account_changed",
        "auth_access_rejected",
        "auth_account_busy",
        "auth_rate_limited",
        "account_busy",
        "account_unpaired",
        "account_disconnected",
        "account_cloud_not_configured",
        "account_stopping",
        "account_storage_unavailable",
        "account_payload_invalid",
        "account_cleanup_failed",
        "account_outcome_uncertain",
        "account_request_interrupted",
        "account_action_unavailable",
        "account_view_closed",
    ];

    /// <summary>
    /// Spreading Common copies its 17 codes first and then appends 4 organization-specific codes,
    /// giving 21 entries.
    /// </summary>
    public static ImmutableArray<string> Organizations { get; } =
    [
        .. Common,
        "auth_organizations_unsupported",
        "auth_organizations_invalid_response",
        "auth_organizations_unavailable",
        "account_unavailable",
    ];

    /// <summary>
    /// Adds 25 file-area codes after the 17 common ones, for 42 entries.
    /// </summary>
    public static ImmutableArray<string> Files { get; } =
    [
        .. Common,
        "organization_files_not_found",
        "organization_store_incomplete",
        "organization_layout_not_found",
        "organization_mount_changed",
        "organization_files_changing",
        "organization_files_busy",
        "organization_predecessor_write_failed",
        "organization_previous_release_failed",
        "organization_files_stopping",
        "organization_files_invalid",
        "organization_stop_geometry_condition_marker_unknown",
        "rule_expression_virtual_contact_target_not_literal",
        "organization_files_unavailable",
        "organization_files_request_invalid",
        "organization_files_response_invalid",
        "organization_session_active",
        "organization_operation_failed",
        "organization_catalog_revision_conflict",
        "organization_file_cancelled",
        "organization_file_picker_unavailable",
        "organization_import_source_path_invalid",
        "auth_organization_not_permitted",
        "auth_organization_request_invalid",
        "auth_organization_switch_unsupported",
        "auth_organization_switch_unavailable",
    ];

    /// <summary>
    /// Adds 30 acquisition codes to the common 17, for 47 entries. Some of these also appear in
    /// Files.
    /// </summary>
    public static ImmutableArray<string> Acquisition { get; } =
    [
        .. Common,
        "cloud_unreachable",
        "no_progress_from_server",
        "no_usable_job",
        "package_corrupt_on_arrival",
        "superseded_during_transfer",
        "delivery_protocol_not_supported",
        "artifact_url_not_allowed",
        "package_too_large",
        "delivery_did_not_settle",
        "cancelled",
        "organization_acquisition_busy",
        "organization_acquisition_failed",
        "organization_acquisition_unavailable",
        "install_registration_refused",
        "install_registration_unsupported",
        "install_identity_unavailable",
        "cloud_layouts_unsupported",
        "cloud_invalid_response",
        "cloud_unavailable",
        "organization_session_active",
        "organization_files_request_invalid",
        "subscription_required",
        "authority_required",
        "layout_not_found",
        "request_invalid",
        "export_failed",
        "server_restarted",
        "artifact_superseded",
        "job_queue_full",
        "package_photo_budget_exceeded",
    ];
}
