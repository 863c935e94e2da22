namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// One resolved DNS-SD service instance.
/// </summary>
/// <param name="Instance">Service instance name.</param>
/// <param name="Address">Address the service resolved to.</param>
/// <param name="Port">Service port.</param>
/// <param name="Text">TXT strings.</param>
public sealed record DnsSdService(string Instance, string Address, int Port, IReadOnlyList<string> Text);
