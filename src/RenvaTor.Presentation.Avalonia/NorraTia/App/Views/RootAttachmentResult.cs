/*
 * Immutable record pairing two boolean outcomes with an optional failure message.
 */
namespace NorraTia.App.Views;

public sealed record RootAttachmentResult(
    bool OwnershipAccepted,
    bool PresentationSucceeded,
    string? Failure)
{
    /// <summary>
    /// True only when both flags are true; Failure is ignored here.
    /// </summary>
    public bool Success => OwnershipAccepted && PresentationSucceeded;
}
