/*
 * Builds the exception raised when an engine operation cannot run. The constructor passes the
 * reason, operation name and optional detail to BuildMessage for the diagnostic Message. It
 * separately picks a fixed user-facing sentence from the reason alone. The operation name and
 * detail reach only Message, never UserMessage.
 */
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Thrown when an operation could not be performed against the engine.
/// <see cref="RequiresEngineUpdate"/> means the operation needs a newer engine.
/// </summary>
public sealed class EngineOperationUnavailableException : Exception
{
    /// <summary>
    /// BuildMessage is static because the base constructor needs the message text before this
    /// constructor's body assigns any property.
    /// </summary>
    public EngineOperationUnavailableException(
        EngineOperationUnavailableReason reason,
        string operation,
        string? detail = null)
        : base(BuildMessage(reason, operation, detail))
    {
        Reason = reason;
        Operation = operation;
        // Depends only on reason, so two failures with different operations or details show the
        // same user text.
        UserMessage = BuildUserMessage(reason);
    }

    public EngineOperationUnavailableReason Reason { get; }
    public string Operation { get; }

    /// <summary>
    /// User-facing explanation. Reusable across any screen that surfaces an
    /// engine operation error.
    /// </summary>
    public string UserMessage { get; }

    /// <summary>True when the reason is <see cref="EngineOperationUnavailableReason.EngineUpdateRequired"/>.</summary>
    public bool RequiresEngineUpdate => Reason == EngineOperationUnavailableReason.EngineUpdateRequired;

    /// <summary>
    /// Any reason not listed here falls to the generic refusal sentence, including an enum value
    /// cast from an undefined integer.
    /// </summary>
    private static string BuildUserMessage(EngineOperationUnavailableReason reason) => reason switch
    {
        EngineOperationUnavailableReason.EngineUpdateRequired =>
            "Engine update required — this feature is unavailable until the layout engine is updated.",
        EngineOperationUnavailableReason.EngineUnreachable =>
            "The layout engine isn't running or hasn't paired yet. Start the engine and try again.",
        EngineOperationUnavailableReason.AuthRequired =>
            "The layout engine isn't signed in. Sign in from the login screen and try again.",
        EngineOperationUnavailableReason.EngineShuttingDown =>
            "The layout engine is shutting down. Wait for it to restart, then try again.",
        EngineOperationUnavailableReason.CloudUnreachable =>
            "The layout engine couldn't reach NorraTia. Check the connection and try again.",
        EngineOperationUnavailableReason.CloudDisabledByPolicy =>
            "Cloud features are off for this air-gapped session. This is a policy setting, not a connection problem.",
        EngineOperationUnavailableReason.Timeout =>
            "The layout engine is still working on this — it is taking longer than expected. Try again in a moment.",
        _ => "The layout engine refused this request. Try again in a moment.",
    };

    /// <summary>
    /// Example: reason Timeout, operation "Sync" and a null detail give "Engine operation 'Sync'
    /// unavailable (Timeout).". An empty detail is not null, so it takes the second form and ends
    /// in a colon and a space.
    /// </summary>
    private static string BuildMessage(
        EngineOperationUnavailableReason reason,
        string operation,
        string? detail)
        => detail is null
            ? $"Engine operation '{operation}' unavailable ({reason})."
            : $"Engine operation '{operation}' unavailable ({reason}): {detail}";
}
