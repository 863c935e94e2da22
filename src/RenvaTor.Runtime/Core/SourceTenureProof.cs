namespace RenvaTor.Runtime.Core;

/// <summary>
/// A token that stays valid while the tenure that issued it lasts. Retiring it is final: a holder that
/// kept the proof sees IsValid turn false and must capture a new one from the current owner.
/// </summary>
internal sealed class SourceTenureProof
{
    private int retired;

    internal bool IsValid => Volatile.Read(ref retired) == 0;

    internal void Retire() => Interlocked.Exchange(ref retired, 1);
}
