namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// The mDNS advertisement of the microcontroller enrollment endpoint - the node never scans itself
/// into existence, it announces "I am here if you choose me" (reasons: CONFIG-CC-MN-EVIDENCE).
/// </summary>
internal interface IMicroNodeAdvertiser
{
    /// <summary>Starts the advertisement; disposing stops it. Never downgrades to Core-only on a
    /// failure here - the caller owns that decision (reasons: CONFIG-CC-MN-TXN-BOUNDARY).</summary>
    IAsyncDisposable Advertise(string serviceType, string instanceName, int port, IReadOnlyList<string> txt);
}
