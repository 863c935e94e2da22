namespace NorraTia.App.Services;

/// <summary>
/// A detected physical cab, on the virtual address its throttle was set to.
/// </summary>
public sealed record ThrottleCabCandidateView(Guid CabDeviceId, string CabDisplayName, int VirtualAddress);
