namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The reason codes a package pull ends with; the desktop shows each with its own message.
/// </summary>
internal static class PackageDeliveryReasonCodes
{
    internal const string Cancelled = "cancelled";
    internal const string CloudUnreachable = "cloud_unreachable";
    internal const string ExportFailed = "export_failed";
    internal const string NoProgressFromServer = "no_progress_from_server";
    internal const string NoUsableJob = "no_usable_job";
    internal const string PackageCorruptOnArrival = "package_corrupt_on_arrival";
    internal const string SupersededDuringTransfer = "superseded_during_transfer";
}
