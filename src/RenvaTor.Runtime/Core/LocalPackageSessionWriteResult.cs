namespace RenvaTor.Runtime.Core;

/// <summary>
/// The outcome of one session write: the commit when accepted, otherwise the refusal reason.
/// </summary>
internal sealed record LocalPackageSessionWriteResult(LocalPackageSessionCommit? Commit, string? Reason)
{
    internal bool Accepted => Commit is not null && Reason is null;

    internal static LocalPackageSessionWriteResult Refuse(string reason) => new(null, reason);
}
