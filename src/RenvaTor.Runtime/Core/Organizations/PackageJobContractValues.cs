namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The states the server reports for a package job: queued, deriving, packaging and signing are
/// in progress; ready, failed and superseded are final.
/// </summary>
internal static class PackageJobContractValues
{
    internal const string StateQueued = "queued";
    internal const string StateDeriving = "deriving";
    internal const string StatePackaging = "packaging";
    internal const string StateSigning = "signing";
    internal const string StateReady = "ready";
    internal const string StateFailed = "failed";
    internal const string StateSuperseded = "superseded";
}
