namespace NorraTia.App.Services.Pairing;

/// <summary>
/// A loaded credential, or none with the reason it could not be used.
/// </summary>
public sealed record PairedCredentialLoadResult(PairedCredential? Credential, string? FailureReason)
{
    public static PairedCredentialLoadResult FromCredential(PairedCredential credential) => new(credential, null);

    public static PairedCredentialLoadResult Failed(string? failureReason = null) => new(null, failureReason);
}
