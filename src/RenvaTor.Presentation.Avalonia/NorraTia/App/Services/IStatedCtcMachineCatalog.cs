using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// The layout's Stated-CTC machines, keyed by layout object id.
/// </summary>
public interface IStatedCtcMachineCatalog
{
    /// <summary>
    /// Synchronous, unlike the other seams, so implementations must answer from data already in
    /// hand; keyed by layout object id, one machine per object.
    /// </summary>
    IReadOnlyDictionary<Guid, CloudEditorCtcMachine> StatedCtcMachines(Guid layoutId);
}
