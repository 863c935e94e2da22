using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Plugin-owned state-to-output map: independent straight and branch outputs for a train
/// controller group. Values are the plugin's own output identifiers, <c>closed</c> or
/// <c>thrown</c>.
/// </summary>
public sealed class TurnoutStateOutputs
{
    public const string Thrown = "thrown";
    public const string Closed = "closed";
    /// <summary>
    /// Refusal code used when one physical output would serve both demands.
    /// </summary>
    public const string SameOutputRefusal = "turnout_state_outputs_same_output";

    /// <summary>Required plugin output for straight/output-one demand.</summary>
    public string? Normal { get; set; }

    /// <summary>Required plugin output for branch/output-two demand.</summary>
    public string? Reverse { get; set; }

    /// <summary>True when this is the family's standard polarity map.</summary>
    [JsonIgnore]
    public bool IsStandard => Normal == Closed && Reverse == Thrown;

    /// <summary>True only when the map drives one physical output for both demands.</summary>
    [JsonIgnore]
    public bool DrivesOneOutputForBoth =>
        Normal != null && Normal == Reverse;

    /// <summary>
    /// Null passes as well as the two tokens, so a map with one side left undefined is accepted
    /// here.
    /// </summary>
    public static bool IsOutputOrUndefined(string? value) =>
        value is null || value == Closed || value == Thrown;

    /// <summary>Load the retained numeric outputs for address 1 (<c>closed</c> = output 1)
    /// and address 2 (<c>thrown</c> = output 2). Returns null for a non-pair group
    /// or for the standard map.</summary>
    public static TurnoutStateOutputs? FromTrainController(IReadOnlyList<int> outputs)
    {
        // Only a two-entry list forms a pair. Null or any other length yields no map.
        if (outputs is null || outputs.Count != 2) return null;
        // Numbers other than 1 and 2 map to null, which leaves that side undefined.
        string? Output(int number) => number switch
        {
            1 => Closed,
            2 => Thrown,
            _ => null,
        };
        var map = new TurnoutStateOutputs { Normal = Output(outputs[0]), Reverse = Output(outputs[1]) };
        // The standard map returns null, so only non-standard polarity is kept. For example, [2,1]
        // gives Normal thrown and Reverse closed.
        return map.IsStandard ? null : map;
    }
}
