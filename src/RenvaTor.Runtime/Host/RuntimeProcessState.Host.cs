using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// What the process state is built on: its configuration, node identity, signer and
/// authentication, the engine-state and workspace owners, and request admission. All are set
/// once, by the constructor and OpenAsync.
/// </summary>
internal sealed partial class RuntimeProcessState
{
    internal RuntimeStartupConfiguration StartupConfiguration { get; }

    /// <summary>This backend's node id, read from its node identity store on open.</summary>
    internal Guid NodeId { get; private set; }

    internal SidecarJwtSigner Signer { get; }

    internal SidecarAuthentication Authentication { get; }

    internal EngineStateProjectionOwner Projection { get; }

    internal WorkspaceScopeOwner Workspace { get; }

    internal RuntimeRequestAdmissionOwner Requests { get; }

    /// <summary>
    /// Fails when the data root is no longer the private directory this state opened: gone,
    /// opened up to others, or replaced by another directory at the same path.
    /// </summary>
    private void VerifyRoot()
    {
        WorkingStoreFiles.RequireDirectory(root);
        if (directoryIdentity is { } identity)
        {
            var current = UnixFileIdentity.Read(root);
            if (current.Device != identity.Device || current.Inode != identity.Inode)
                throw new IOException("runtime_data_root_changed");
        }
    }

    /// <summary>
    /// Runs a release step away from the caller's context, so a step that throws synchronously
    /// still ends as a faulted task the release awaits.
    /// </summary>
    private static Task RunDetached(Func<Task> step)
    {
        try
        {
            return step() ?? Task.CompletedTask;
        }
        catch (Exception error)
        {
            return Task.FromException(error);
        }
    }
}
