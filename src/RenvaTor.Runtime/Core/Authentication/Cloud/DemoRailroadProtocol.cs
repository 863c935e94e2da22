namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>The outcomes the cloud names when it seeds the demo layout.</summary>
internal static class DemoRailroadProtocol
{
    internal const string Created = "created";
    internal const string Reset = "reset";
    internal const string Existing = "existing";

    internal static bool IsOutcome(string? value) => value is Created or Reset or Existing;
}
