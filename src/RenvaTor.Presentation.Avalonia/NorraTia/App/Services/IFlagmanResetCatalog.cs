namespace NorraTia.App.Services;

/// <summary>
/// The runtime call behind the Yardmaster's <i>Reset</i> flag.
/// </summary>
public interface IFlagmanResetCatalog
{
    /// <summary>
    /// Both ids are needed because a flagman is addressed within one layout, and a reset is
    /// reported through the result rather than a thrown outcome for ordinary refusals.
    /// </summary>
    Task<FlagmanResetResult> ResetFlagmanAsync(
        Guid layoutId,
        Guid flagmanId,
        CancellationToken cancellationToken = default);
}
