namespace RenvaTor.Runtime.Core;

/// <summary>A caller-owned view of an exact journal file that remains identity-tested until disposed.</summary>
internal sealed class LoadedPackageStage(PackageStageJournalStore owner, CapturedJournalFile file) : IDisposable
{
    internal PackageStageRecord Record => file.Record;

    /// <summary>
    /// Only the owning store may delete. Any other caller gets false and the file is untouched.
    /// </summary>
    internal bool Delete(PackageStageJournalStore caller, Action beforeMutation) =>
        ReferenceEquals(owner, caller) && file.Delete(beforeMutation);

    public void Dispose() => file.Dispose();
    public override string ToString() => "Loaded package-stage capability";
}
