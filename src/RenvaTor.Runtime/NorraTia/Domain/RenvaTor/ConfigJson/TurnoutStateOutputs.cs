using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>Which output drives each turnout position.</summary>
/// <remarks>
/// A decoder turnout is commanded by pulsing one of two solenoids, and the two
/// coil polarities differ per switch machine, so the output is the operator's
/// declaration rather than something inferred from the route.
/// </remarks>
public sealed class TurnoutStateOutputs
{
    /// <summary>Pulses the output that points the turnout at one destination.</summary>
    public const string Closed = "closed";

    /// <summary>Pulses the output that points the turnout at the other destination.</summary>
    public const string Thrown = "thrown";

    /// <summary>Both routes need the same coil.</summary>
    public const string SameOutputRefusal = "turnout_state_outputs_same_output";

    /// <summary>Which output makes the <b>normal</b> (through) route, or null where
    /// this turnout declares none.</summary>
    public string? Normal { get; set; }

    /// <summary>Which output makes the <b>reverse</b> (diverging) route, or null
    /// where this turnout declares none.</summary>
    public string? Reverse { get; set; }

    /// <summary>True where the pair is the standard one: closed for normal,
    /// thrown for reverse.</summary>
    [JsonIgnore]
    public bool IsStandard => Normal == Closed && Reverse == Thrown;

    /// <summary>True where one coil drives BOTH routes.</summary>
    [JsonIgnore]
    public bool DrivesOneOutputForBoth => Normal is not null && Normal == Reverse;

    /// <summary>True where <paramref name="value"/> is a raw output value or absent.</summary>
    public static bool IsOutputOrUndefined(string? value) =>
        value is null or Closed or Thrown;

    /// <summary>Reads the normal and reverse output numbers the Train Controller
    /// holds: 1 is the closed output and 2 the thrown one.</summary>
    /// <remarks>
    /// Null where there is not exactly one number per route, and null for the
    /// standard pair, which needs no declaration.
    /// </remarks>
    public static TurnoutStateOutputs? FromTrainController(
        IReadOnlyList<int>? outputs)
    {
        // Any number other than 1 or 2 maps to null, so that route is left undeclared rather than
        // refused.
        static string? Output(int number) => number switch
        {
            1 => Closed,
            2 => Thrown,
            _ => null,
        };

        // A list of one or three numbers carries no per-route pairing and is ignored.
        if (outputs is null || outputs.Count != 2)
        {
            return null;
        }

        // A pair of [1, 1] is still returned; DrivesOneOutputForBoth reports it, and
        // SameOutputRefusal names that case.
        var declaration = new TurnoutStateOutputs
        {
            Normal = Output(outputs[0]),
            Reverse = Output(outputs[1]),
        };

        // The standard pair is not persisted: omitted reads identically through
        // IsStandard.
        return declaration.IsStandard ? null : declaration;
    }
}
