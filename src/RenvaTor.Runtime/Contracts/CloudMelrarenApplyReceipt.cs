using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Authoritative world acknowledgement of a <see cref="ControlTurn"/> application.
/// The World server returns this before the client may apply the visible response
/// (signals, visited mark, agency scalar, etc.).
/// </summary>
/// <param name="Results">
/// Full proposal command results from the World server.
/// </param>
public sealed record CloudMelrarenApplyReceipt(
    Guid TurnId,
    Guid LayoutId,
    Guid BlockCellId,
    int OwnedSensorIndex,
    Guid FlagmanId,
    Guid RuleId,
    string ProposalHash,
    string ConfigurationHash,
    DateTime AppliedAtUtc,
    int SchemaVersion = 1,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    ImmutableArray<CloudMelrarenAppliedCommand> Results = default);
