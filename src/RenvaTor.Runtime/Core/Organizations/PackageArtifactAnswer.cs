namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// What <see cref="IPackageContentClient"/> heard answering ONE request for an artifact, with
/// the two refusals that aim at the REQUEST rather than the fetch already recovered from.
/// Which one matters: a refused request for the CURRENT <c>download_url</c> must be escaped
/// with <c>invalidate_location</c> or that same refusal returns forever; a refused request for
/// an EXPLICIT URL names a location never printed, and invalidating would amount to doing the
/// server's classification out loud on a guess. The read side has no API for recording on the
/// RECEIVING device (that device writes its own drive-authority ANSWER), so the honest
/// double-fault answer is naming it, not pressing it.
/// </summary>
internal sealed record PackageArtifactAnswer(
    bool Succeeded,
    long Bytes = 0,
    string? Refusal = null,
    bool LocationRefused = false,
    bool Expired = false,
    bool TooLarge = false);
