/*
 * Defines saved, string-based forms of runtime state and a write-only buffer that collects
 * serialized JSON. Signal aspect inputs are captured from a snapshot and turned into records that
 * store GUIDs in "D" format and a "rule" or "operator" source. `ToInput` turns a record back into
 * an input and returns null when a row cannot be parsed. The buffer rejects any write that would
 * take its total past 16777216 bytes, and returns what it holds as a UTF-8 string.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Core;

internal sealed record SavedSignalAspectState(
    string SignalId,
    string Source,
    string AspectCode)
{
    // RuleId/RuleName/OperatorId default to "" (not null) so the three-arg positional constructor
    // stays usable for operator signals, which have none of those.
    internal string RuleId { get; init; } = "";
    internal string RuleName { get; init; } = "";
    internal string OperatorId { get; init; } = "";

    internal static SavedSignalAspectState From(SignalAspectInput input) => new(
        input.SignalNodeId.ToString("D"),
        input.Source == SignalAspectAuthority.Rule ? "rule" : "operator",
        input.AspectCode)
    {
        RuleId = input.RuleId?.ToString("D") ?? "",
        RuleName = input.RuleName ?? "",
        OperatorId = input.OperatorId?.ToString("D") ?? ""
    };

    internal SignalAspectInput? ToInput()
    {
        // An unparsable or empty signal id rejects the row, whatever its source.
        if (!Guid.TryParse(SignalId, out var signalNodeId) || signalNodeId == Guid.Empty) return null;
        if (Source == "rule")
        {
            if (!Guid.TryParse(RuleId, out var ruleId) || ruleId == Guid.Empty) return null;
            // A rule row also needs a non-empty rule id, and the saved aspect code is passed as
            // both aspect arguments.
            return new(signalNodeId, SignalAspectAuthority.Rule, AspectCode, AspectCode, ruleId, RuleName);
        }
        // Any source other than "rule" or "operator" gives null.
        if (Source != "operator") return null;
        // A missing, unparsable or empty operator id becomes null and does not reject the row.
        Guid? operatorId = Guid.TryParse(OperatorId, out var parsed) && parsed != Guid.Empty ? parsed : null;
        return new(signalNodeId, SignalAspectAuthority.Manual, AspectCode, AspectCode, OperatorId: operatorId);
    }

    /// <summary>
    /// Overrides and manual entries are merged and sorted by source, then by signal id, so the
    /// saved order stays the same between captures. A signal present in both maps yields two rows.
    /// </summary>
    internal static ImmutableArray<SavedSignalAspectState> Capture(SignalAspectInputSnapshot inputs) =>
        inputs.Overrides.Values.Concat(inputs.Manual.Values).OrderBy(row => row.Source).ThenBy(row => row.SignalNodeId)
            .Select(From).ToArray().ToImmutableArray();
}
/// <summary>State HolderTrainId, PartnerTrainId — immutable.</summary>
internal sealed record SavedSharedBlockState(string BlockId, string HolderTrainId, string PartnerTrainId);
internal sealed record SavedScheduleRunState(
    string TrainId,
    Guid ScheduleId,
    int NextLegIndex,
    int DwellRemainingMs,
    int StartDelayRemainingMs,
    string TrainName,
    string Classification,
    RuntimeOperatingMode OperatingMode,
    bool Reversed,
    int RepeatRemaining);
internal sealed class SavedStateJsonBuffer : Stream
{
    private readonly MemoryStream _buffer = new();
    /// <summary>
    /// Only the written length is decoded, because `GetBuffer` can return spare capacity beyond it.
    /// </summary>
    internal string Json() => System.Text.Encoding.UTF8.GetString(_buffer.GetBuffer().AsSpan(0, checked((int)_buffer.Length)));

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _buffer.Length;
    public override long Position
    {
        get => _buffer.Position;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // The limit is checked by subtraction so the sum cannot overflow. With 16777000 bytes
        // held, a 300-byte write throws and writes nothing.
        if (buffer.Length > 16777216L - _buffer.Length)
            throw new InvalidDataException("state_size_invalid");
        _buffer.Write(buffer);
    }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _buffer.Dispose();
        base.Dispose(disposing);
    }
}
