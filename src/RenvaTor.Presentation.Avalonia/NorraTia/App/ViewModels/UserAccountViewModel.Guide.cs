using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>The sources of the run guide (UserAccountViewModel.cs at the part root holds the guide itself).</summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The properties the run guide reads: a change of any of them re-announces the guide once,
    /// at background priority.
    /// </summary>
    private static readonly HashSet<string> GuidedSourceProperties = new(StringComparer.Ordinal)
    {
        nameof(CurrentPage), nameof(HasOpenLayout), nameof(OperatesLocally),
        nameof(HardwareRuntimeChoices), nameof(HardwareRuntimeVisibleChoices), nameof(HardwareRuntimeStatus),
        nameof(HasPhysicalStartup), nameof(PhysicalStartupStatus), nameof(PhysicalStartupMessage), nameof(HasPhysicalStartupMessage),
        nameof(PhysicalTrains), nameof(PhysicalTrain), nameof(PhysicalBlocks),
        nameof(HasPhysicalControl), nameof(ControlTrains), nameof(ControlTrain), nameof(OwnsControlTrain),
        nameof(PhysicalControlStatus), nameof(PhysicalControlTrainStatus),
    };

    /// <summary>The account can work here: signed in, or operating a package for an organization.</summary>
    public bool OperatesLocally => !IsStopping && observation.Snapshot.OperatesLocally();

    /// <summary>Where the chosen startup train stands, in words.</summary>
    public string PhysicalTrainDetails =>
        physicalTrain is not { } train ? ""
        : train.CurrentBlockId is not { } block ? "not placed on the layout yet."
        : "placed in " + (PhysicalBlocks.FirstOrDefault(row => row.Id == block)?.Name ?? "a block that is no longer listed")
            + (train.FacingForward ? ", facing forward." : ", facing backward.");
}
