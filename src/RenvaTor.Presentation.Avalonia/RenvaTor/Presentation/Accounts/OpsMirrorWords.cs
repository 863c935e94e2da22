namespace RenvaTor.Presentation.Accounts;

/// <summary>Exact lab-service native error classifications (no longer a single
/// enum; literal-compare stays confined to the client).</summary>
internal static class OpsMirrorWords
{
    /// <summary>
    /// Compared literally and only inside the client, so the values must match the lab service
    /// exactly.
    /// </summary>
    internal const string CloudUnreachable = "cloud_unreachable";
    internal const string HubError = "hub_error";
    internal const string InvalidRequest = "invalid_request";
    internal const string InvocationResult = "invocation_result";
}
