namespace NorraTia.App.Services;

/// <summary>
/// Presentation-layer projection of a child layout controllable view model's publicly observable write refusal detail,
/// so a dependent view model (such as a movable device view model grouping member controllables) can explain a member refusal
/// back to the operator without depending on the child view model's concrete type.
/// </summary>
public interface IWriteRefusalDetail
{
    /// <summary>The concrete engine refusal reason, or <see cref="ShellLabels.LayoutWriteNoRefusalDetail"/> when none was captured.</summary>
    string Reason { get; }

    /// <summary>The engine-reported blocking cell id from a guard refusal projection, or null when none was reported.</summary>
    Guid? BlockingCellId { get; }
}
