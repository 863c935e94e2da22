// Wire contract for a simulation-only Foreman/Dispatcher track-work flow.
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Shared constants and static checks for the track-work endpoint, deciding whether a command's
/// fields fit its action.
/// </summary>
public static class SimulationTrackWorkProtocol
{
    public const string Path = "/api/v1/simulation-session/track-work";
    public const string ReadAction = "read";
    public const string RequestAction = "request";
    public const string ClaimAction = "claim";
    public const string ReleaseAssignmentAction = "release-assignment";
    public const string ProtectAction = "protect";
    public const string StartAction = "start";
    public const string ReportClearAction = "report-clear";
    public const string ReleaseProtectionAction = "release-protection";
    public const string CancelAction = "cancel";
    public const string RequestedStatus = "requested";
    public const string ProtectedStatus = "protected";
    public const string WorkingStatus = "working";
    public const string ClearReportedStatus = "clear-reported";
    public const string ReleasedStatus = "released";
    public const string CancelledStatus = "cancelled";
    public const string ForemanRole = "Foreman";
    public const string DispatcherRole = "Dispatcher";
    public const int MaximumWorks = 64;
    public const int MaximumEvents = 1024;
    public const int MaximumTextLength = 1024;
    public const int MaximumBlockIds = 64;
    /// <summary>
    /// Request bodies are capped at 32 KiB (32768 bytes) and responses at 2 MiB (2097152 bytes).
    /// </summary>
    public const int MaximumRequestBytes = 32 * 1024;
    public const int MaximumResponseBytes = 2 * 1024 * 1024;

    public static bool ValidCommand(SimulationTrackWorkCommand? command)
    {
        // Checks for every action: a session id, no empty work or block id, no negative
        // generation, text passing ValidText when present, and at most 64 block ids.
        if (command is null
            || command.SessionId == Guid.Empty
            || command.WorkId == Guid.Empty
            || command.AssignmentGeneration < 0
            || command.Text is not null && !ValidText(command.Text)
            || !command.BlockIds.IsDefault
                && (command.BlockIds.Length > MaximumBlockIds
                    || command.BlockIds.Any(id => id == Guid.Empty)))
        {
            return false;
        }
        // A read carries only the session id: revision 0 and no work id, generation, blocks, text
        // or confirmation.
        if (command.Action == ReadAction)
        {
            return command.ExpectedRevision == 0 && command.WorkId is null
                && command.AssignmentGeneration is null && command.BlockIds.IsDefaultOrEmpty
                && command.Text is null && !command.Confirmed;
        }
        // Every other action needs a work id and an expected revision from 1 up to long.MaxValue
        // minus one.
        if (command.WorkId is null || command.ExpectedRevision < 1
            || command.ExpectedRevision == long.MaxValue)
        {
            return false;
        }
        // A request needs text and a non-empty set of distinct blocks, with no generation or
        // confirmation.
        if (command.Action == RequestAction)
        {
            return command.AssignmentGeneration is null && !command.Confirmed
                && command.Text is not null && DistinctBlocks(command.BlockIds);
        }
        // The remaining actions need an assignment generation and take no block ids.
        if (command.AssignmentGeneration is null
            || !command.BlockIds.IsDefaultOrEmpty)
        {
            return false;
        }
        // Claim and release-assignment take neither text nor confirmation; protect, start and
        // release-protection need confirmation without text; report-clear and cancel need both;
        // any other action yields false.
        return command.Action is ClaimAction or ReleaseAssignmentAction
                ? command.Text is null && !command.Confirmed
            : command.Action is ProtectAction or StartAction or ReleaseProtectionAction
                ? command.Text is null && command.Confirmed
            : command.Action is ReportClearAction or CancelAction && command.Text is not null
                && command.Confirmed;
    }

    /// <summary>
    /// Text must be non-blank, at most 1024 characters, without leading or trailing whitespace, and
    /// free of control characters other than newline, carriage return and tab; " note" fails the
    /// trim check.
    /// </summary>
    public static bool ValidText(string text) =>
        !string.IsNullOrWhiteSpace(text) && text.Length <= MaximumTextLength
        && text == text.Trim() && !text.Any(character => char.IsControl(character)
            && character is not '\n' and not '\r' and not '\t');

    /// <summary>
    /// Protect and release-protection map to Dispatcher; every other string, unknown actions
    /// included, maps to Foreman.
    /// </summary>
    public static string Role(string action) =>
        action is ProtectAction or ReleaseProtectionAction
            ? DispatcherRole
            : ForemanRole;

    /// <summary>
    /// Protected, working and clear-reported restrict; requested, released and cancelled do not.
    /// </summary>
    public static bool Restricts(string status)
    {
        return status == ProtectedStatus || status == WorkingStatus
            || status == ClearReportedStatus;
    }

    public static bool Finished(string status)
    {
        return status == ReleasedStatus || status == CancelledStatus;
    }

    /// <summary>
    /// The list must be non-empty, within 64 entries, with no empty ids or duplicates; [A, A] has a
    /// distinct count of 1 against a length of 2 and fails.
    /// </summary>
    private static bool DistinctBlocks(ImmutableArray<Guid> blockIds)
    {
        return !blockIds.IsDefaultOrEmpty && blockIds.Length <= MaximumBlockIds
            && blockIds.All(id => id != Guid.Empty)
            && blockIds.Distinct().Count() == blockIds.Length;
    }
}

public sealed record SimulationTrackWorkSnapshot(
    Guid SessionId,
    long Revision,
    long SavedRevision,
    ImmutableArray<SimulationTrackWorkBlock> Blocks,
    ImmutableArray<SimulationTrackWork> Work,
    ImmutableArray<Guid> ProtectedBlockIds,
    bool CanRequest,
    string? RequestReason = null);
