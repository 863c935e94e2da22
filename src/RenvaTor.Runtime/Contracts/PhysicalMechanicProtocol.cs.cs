/*
 * Carries mechanic read and command payloads, with a validator that checks each request against
 * the path it arrived on. Read requests must carry no command, and command requests need a command
 * for the same train and session as the startup data.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalMechanicRequest(
    PhysicalStartupRequest Startup,
    Guid TrainId,
    SimulationMechanicCommand? Command = null);

public sealed record PhysicalMechanicSnapshot(
    PhysicalControlSnapshot Control,
    SimulationMechanicSnapshot Mechanic);

public sealed record PhysicalMechanicResult(
    bool Success,
    PhysicalMechanicSnapshot? Mechanic,
    string? ErrorMessage);

public static class PhysicalMechanicProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-mechanic/read";
    public const string CommandPath = "/api/v1/organization-files/physical-mechanic/command";
    public const int MaximumRequestBytes = 65_536;
    /// <summary>
    /// This is 4,194,304 plus 262,144, or 4,456,448 bytes.
    /// </summary>
    public const int MaximumResponseBytes = 4 * 1_048_576 + 262_144;

    public static bool ValidRequest(PhysicalMechanicRequest? request, string path)
    {
        // Startup is always checked against the startup read path, whichever path this request
        // came in on.
        if (request?.Startup is not { ExpectedSessionId: { } expectedSessionId } startup ||
            !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") ||
            request.TrainId == Guid.Empty)
        {
            return false;
        }

        if (path == ReadPath)
        {
            return request.Command is null;
        }

        // A null command fails the train check, so the later dereferences run only when a command
        // exists.
        if (path != CommandPath ||
            request.Command?.TrainId != request.TrainId ||
            request.Command.SessionId != expectedSessionId ||
            request.Command.Action == "read")
        {
            return false;
        }

        return SimulationMechanicProtocol.ValidCommand(request.Command);
    }
}
