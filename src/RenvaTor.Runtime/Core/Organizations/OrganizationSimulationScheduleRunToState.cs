/*
 * Immutable record holding a run-to schedule's JSON-serializable state: start, destination and end
 * block identifiers, plus optional template, reversal and stop-point values.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Text.Json.Serialization;

using RenvaTor.Runtime.Contracts;

internal sealed record OrganizationSimulationScheduleRunToState(
    Guid StartBlockId,
    Guid DestinationBlockId,
    Guid EndBlockId)
{
    /// <summary>
    /// Null values are omitted when writing JSON, as with StopPoint below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TemplateScheduleId { get; init; }

    public bool ReversesAtEnd { get; init; }

    public int Reversals { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RunToStopPoint? StopPoint { get; init; }
}
