namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>Timing imported from a train controller's turntable; kept as its own JSON object.</summary>
public sealed class TurntableImportedTiming
{
}
