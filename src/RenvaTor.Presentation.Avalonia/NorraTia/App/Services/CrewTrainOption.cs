using System;

namespace NorraTia.App.Services;

/// <summary>A train the crew can pick: its id, name, DCC address and the cab device bound to it, if any.</summary>
public sealed record CrewTrainOption(Guid TrainId, string Name, int DccAddress, Guid? CabDeviceId)
{
    /// <summary>
    /// For example, a train named Pacific at address 3 is labelled "Pacific (DCC 3)".
    /// </summary>
    public string DisplayLabel => $"{Name} (DCC {DccAddress})";
}
