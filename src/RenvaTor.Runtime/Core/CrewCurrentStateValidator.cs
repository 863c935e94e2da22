/*
 * Checks a crew package's signed chain and replays it into the current crew state. It returns
 * either the bare state or an inspection tied to an install. Every entry point goes through
 * ValidateCore. ValidateCore uses unbound or install-bound chain checks depending on whether a
 * binding was passed, then rebuilds state and the session closed by a terminal mutation.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

public static partial class CrewCurrentStateValidator
{
    /// <summary>
    /// Uses no install binding and drops the completed session id, returning only the replayed
    /// state.
    /// </summary>
    public static JsonElement Validate(
        string databasePath,
        RspkgPayload payload,
        TimeProvider? timeProvider = null) =>
        ValidateCore(databasePath, payload, timeProvider, null).Item1;

    /// <summary>Validate a formal crew package and return its install-bound inspection.</summary>
    public static CrewAuthorityInspection ValidateForInstall(
        string databasePath,
        RspkgPayload payload,
        LocalInstallIdentityStore localInstall,
        TimeProvider? timeProvider = null)
    {
        // A package with no CrewAuthority gives null, which is not true, so it is rejected the
        // same way as non-formal evidence.
        if (payload.CrewAuthority?.IsFormalCrewEvidence != true)
        {
            // The reasonCode entry in Data gives callers a machine-readable cause beside the
            // message.
            throw new InvalidDataException("Formal crew evidence is not present in this package.")
            {
                Data = { ["reasonCode"] = "crew_call_session_richness_not_operating_session" }
            };
        }
        return InspectForInstall(databasePath, payload, localInstall, timeProvider);
    }

    /// <summary>
    /// Skips the formal-evidence check; a binding is always resolved here, so the chain is always
    /// checked against the local install.
    /// </summary>
    internal static CrewAuthorityInspection InspectForInstall(
        string databasePath,
        RspkgPayload payload,
        LocalInstallIdentityStore localInstall,
        TimeProvider? timeProvider = null)
    {
        var binding = CrewInstallBinding.Resolve(payload, localInstall);
        var result = ValidateCore(databasePath, payload, timeProvider, binding);
        // LocallyAnchored copies the claims' RequiresLocalAnchor flag rather than reporting that
        // binding happened.
        return new CrewAuthorityInspection(
            binding.InstallId,
            binding.Claims.RequiresLocalAnchor,
            binding.Claims.SessionRichness,
            result.Item1,
            result.Item2);
    }

    /// <summary>
    /// The current crew state is the signed base replayed through the signed mutation chain; the
    /// second item names the ops session a terminal complete_session mutation closed, if any.
    /// Every failure surfaces as InvalidDataException.
    /// </summary>
    private static (JsonElement State, Guid? CompletedSessionId) ValidateCore(
        string databasePath,
        RspkgPayload payload,
        TimeProvider? timeProvider,
        CrewInstallBinding? binding)
    {
        ArgumentNullException.ThrowIfNull(databasePath);
        ArgumentNullException.ThrowIfNull(payload);
        // Only the bound path falls back to the system clock when no TimeProvider is given; the
        // unbound path passes it on, possibly null.
        CrewSignedChainEvidence history = binding is null
            ? CrewSignedChainValidator.Validate(databasePath, payload, timeProvider)
            : CrewSignedChainValidator.ValidateWithBinding(databasePath, payload, timeProvider ?? TimeProvider.System, binding);
        try
        {
            JsonElement state = CrewStateReplay.Reconstruct(history);
            return (state, history.TerminalOpsSessionId);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Chain validation runs before the try, so its exceptions pass through without this
            // wrapping.
            throw new InvalidDataException("Crew state could not be replayed from its signed history.", exception);
        }
    }

    internal static CrewHistoryInspection InspectHistoryForImport(
        string databasePath,
        RspkgPayload payload,
        LocalInstallIdentityStore localInstall,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(localInstall);
        var claims = payload.CrewAuthority
            ?? throw new InvalidDataException("Signed crew claims are required for history inspection.");
        // Binding happens only when the claims require a local anchor. Otherwise the install id
        // comes from BoundInstallId, and .Value throws InvalidOperationException if that is null.
        var binding = claims.RequiresLocalAnchor
            ? CrewInstallBinding.Resolve(payload, localInstall)
            : null;
        var result = ValidateCore(databasePath, payload, timeProvider, binding);
        // binding is not null marks whether the local-install binding was applied to this history.
        return new CrewHistoryInspection(
            binding?.InstallId ?? claims.BoundInstallId!.Value,
            binding is not null,
            claims.SessionRichness,
            result.Item1,
            result.Item2);
    }
}
