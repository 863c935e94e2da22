namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0221 native client for the selected track's work and condition. The host builds
/// no vocabulary: it projects the selection DTO-only and transports the submitted
/// envelope, so it authors no challenge, identifier, nonce, code, occupant, condition
/// or rights authority. Changed carries no result device; the shell must refresh state.
/// </summary>
public interface IPhysicalTrackWorkClient
{
    /// <summary>
    /// The host projects the selection DTO only and authors no occupant, condition or rights.
    /// </summary>
    Task<PhysicalTrackWorkResult> ReadPhysicalTrackWorkAsync(
        PhysicalTrackWorkRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A Changed result carries no result device, so the shell must re-read state afterwards.
    /// </summary>
    Task<PhysicalTrackWorkResult> ChangePhysicalTrackWorkAsync(
        PhysicalTrackWorkRequest request,
        CancellationToken cancellationToken = default);

    Task DrainPhysicalTrackWorkAsync();
}
