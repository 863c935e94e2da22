namespace RenvaTor.Runtime.Core;

/// <summary>
/// A consist registered in the address registry: the registration's fresh id and the definition
/// with its assigned virtual address.
/// </summary>
internal sealed record ConsistAddressBinding(Guid RegistrationId, SoftwareConsistDefinition Definition)
{
    internal Guid TrainId => Definition.TrainId;
}
