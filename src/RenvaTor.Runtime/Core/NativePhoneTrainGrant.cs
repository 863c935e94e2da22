namespace RenvaTor.Runtime.Core;

/// <summary>
/// A phone device's grant to drive one train in one role: who issued it for whom, the registration,
/// session, lease and control tenure it was captured under, the engineer or hostler assignment it
/// follows, and the Unix second its role expires.
/// </summary>
internal sealed record NativePhoneTrainGrant(
    Guid DeviceId,
    Guid IssuerActor,
    Guid DelegatingActor,
    Guid TrainId,
    string Role,
    Guid RegistrationId,
    Guid OwnerSessionId,
    long LeaseGeneration,
    long ControlTenure,
    long RoleExpires,
    Guid? EngineerJobId,
    long? EngineerAssignmentGeneration,
    Guid? HostlerJobId,
    long? HostlerAssignmentGeneration);
