namespace RenvaTor.Runtime.Core;

/// <summary>
/// Several admitted hardware writes held together; disposing the group ends them in reverse order.
/// </summary>
internal sealed class HardwareWriteUseGroup : IDisposable
{
    private readonly HardwareWriteUse[] uses;

    internal HardwareWriteUseGroup(IEnumerable<HardwareWriteUse> uses) => this.uses = uses.ToArray();

    public void Dispose()
    {
        for (var index = uses.Length - 1; index >= 0; index--) uses[index].Dispose();
    }
}
