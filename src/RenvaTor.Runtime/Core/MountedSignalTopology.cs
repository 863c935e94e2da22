namespace RenvaTor.Runtime.Core;

/// <summary>
/// A mounted layout's derived signal topology with the signals bound on it.
/// (Stood at the top of MountedWorldOwner.cs; it lives here so the layout definition can derive it
/// while the mount owner waits for the package inspection.)
/// </summary>
internal sealed record MountedSignalTopology(
    SignalTopologyDerivation Derivation,
    IReadOnlyList<SignalTopologyBinding> Signals);
