using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The driver usage survey as it stands on this computer: what was recorded,
/// what has been sent, and how much of this month so far.
/// </summary>
public sealed record DriverUsageStatus(
    bool Success,
    string Recording,
    string RecordingReason,
    Guid? OrganizationId,
    int PendingConfigurationEvents,
    int PendingUsageEvents,
    int UploadedEvents,
    DateTimeOffset? LastUploadAtUtc,
    string UploadReason,
    bool ExportAvailable,
    string ExportReason,
    ImmutableArray<DriverUsageDriverLine> Drivers,
    string ErrorMessage)
{
    /// <summary>
    /// The description of the survey that a settings page may show.
    /// </summary>
    public string Disclosure { get; init; } =
        "Some command station drivers, such as Digitrax LocoNet, are " +
        "licensed from the companies that make them. To honor those licenses, " +
        "RenvaTor records which hardware drivers this computer has set up " +
        "and which ones it actually uses each month. It also records the " +
        "hardware model and how it is connected when RenvaTor knows them, " +
        "how many messages of each kind were exchanged, and how many minutes " +
        "the hardware was connected. It does not record what you run, your " +
        "layouts, locomotive addresses, or the content of any command. This " +
        "computer signs its records when it makes them, so they cannot be " +
        "changed afterward without it showing. They are sent to NorraTia " +
        "when you are signed in. A computer that is never online can export " +
        "them to a file that an administrator uploads.";
}

/// <summary>
/// One supported command station seen this month.
/// </summary>
public sealed record DriverUsageDriverLine(
    string DriverId,
    bool Configured,
    string HardwareModel,
    string HardwareInterface,
    int ConnectedMinutesThisMonth,
    long MessagesThisMonth);

/// <summary>
/// Asks for an administrator's export package for an organization.
/// </summary>
public sealed record DriverUsageExportRequest(
    Guid OrganizationId,
    bool IncludeAlreadyExported = false);

/// <summary>
/// The signed package an administrator uploads, with a suggested file name.
/// </summary>
public sealed record DriverUsageExportResult(
    bool Success,
    string FileName,
    string PackageBase64,
    int ConfigurationEvents,
    int UsageEvents,
    string ErrorMessage);
