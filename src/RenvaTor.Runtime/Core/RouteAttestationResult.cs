namespace RenvaTor.Runtime.Core;

/// <summary>
/// A routed point attestation: the manual turnout report and the route sweep it caused.
/// </summary>
internal sealed record RouteAttestationResult(
    ManualTurnoutResult Report,
    RouteRuntimeResult Routes);
