namespace NorraTia.App.Services;

/// <summary>Why an engine operation could not run.</summary>
public enum EngineOperationUnavailableReason
{
    EngineUnreachable,
    EngineUpdateRequired,
    EngineShuttingDown,
    AuthRequired,
    CloudUnreachable,
    CloudDisabledByPolicy,
    Timeout,
}
