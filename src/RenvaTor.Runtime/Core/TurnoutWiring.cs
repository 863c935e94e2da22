using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core
{
    /// <summary>
    /// Which block polarity a turnout's two positions close.
    /// </summary>
    /// <param name="Normal">
    /// The output that drives this turnout to normal, or null when the
    /// declared closure matches no drivable output.
    /// </param>
    internal sealed record TurnoutWiring(
        TurnoutPosition? Normal,
        TurnoutPosition? Reverse)
    {
        internal const string UndefinedRefusal = "turnout_state_output_undefined";

        internal static TurnoutWiring Standard { get; } = new(
            TurnoutPosition.Normal,
            TurnoutPosition.Reverse);

        /// <summary>
        /// Record equality also compares Refusal, so a refused declaration is never standard, even
        /// with the standard outputs.
        /// </summary>
        internal bool IsStandard => this.Equals(Standard);

        /// <summary>Why the declaration cannot drive a turnout, or null.</summary>
        internal string? Refusal { get; init; }

        /// <summary>Why this turnout cannot be driven to the position, or null.</summary>
        internal string? Admission(TurnoutPosition position) =>
            this.Refusal
            ?? (this.Wire(position).HasValue
                ? null
                : TurnoutWiring.UndefinedRefusal);

        /// <summary>The output that drives the turnout to the position.</summary>
        internal TurnoutPosition? Wire(TurnoutPosition position) =>
            this.Refusal is not null && position is TurnoutPosition.Normal
                or TurnoutPosition.Reverse
                    ? null
                    : position switch
                    {
                        TurnoutPosition.Normal => this.Normal,
                        TurnoutPosition.Reverse => this.Reverse,
                        _ => position,
                    };

        /// <summary>The position of an output, or unknown when none leads to it.</summary>
        internal TurnoutPosition Logical(TurnoutPosition output)
        {
            // Positions that drive nothing, such as Unknown, pass through unchanged.
            if (output is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
            {
                return output;
            }

            // A refused declaration leads to no position, so any driving output reads as unknown.
            if (this.Refusal is not null)
            {
                return TurnoutPosition.Unknown;
            }

            // An output that neither position drives, including when both are null, reads as
            // unknown. Example: normal "thrown" and reverse "closed" give Normal = Reverse, so the
            // Reverse output reads as Normal.
            return this.Normal == output
                ? TurnoutPosition.Normal
                : this.Reverse == output
                    ? TurnoutPosition.Reverse
                    : TurnoutPosition.Unknown;
        }

        /// <summary>
        /// The declaration's own vocabulary — "thrown", "closed" and null —
        /// for the output of each position. A declaration that drives one
        /// output for both positions is refused.
        /// </summary>
        internal static TurnoutWiring Read(JsonElement carrier)
        {
            if (carrier.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "turnout_state_outputs_invalid: "
                    + "stateOutputs must be an object.");
            }

            // A repeated property overwrites the earlier one, so the last one wins.
            var values = new Dictionary<string, TurnoutPosition?>(
                StringComparer.OrdinalIgnoreCase);
            var declared = new TurnoutStateOutputs();
            foreach (var property in carrier.EnumerateObject())
            {
                // The value is checked before the name, so a bad value is reported even when the
                // name is also bad. Value matching is exact: "Closed" is refused.
                var value = property.Value.ValueKind
                    switch
                    {
                        // An explicit null means no output for that position, the same as leaving
                        // the key out.
                        JsonValueKind.Null => (TurnoutPosition?)null,
                        JsonValueKind.String => property.Value.GetString()
                            switch
                            {
                                "closed" => TurnoutPosition.Normal,
                                "thrown" => TurnoutPosition.Reverse,
                                _ => throw new InvalidDataException(
                                    "turnout_state_outputs_invalid: "
                                    + "an output is thrown, closed or null."),
                            },
                        _ => throw new InvalidDataException(
                            "turnout_state_outputs_invalid: "
                            + "an output is thrown, closed or null."),
                    };
                // Names are matched exactly and in lower case only.
                if (property.Name
                    is not ("normal" or "reverse"))
                {
                    throw new InvalidDataException(
                        "turnout_state_outputs_invalid: "
                        + "the positions are normal and reverse.");
                }

                values[property.Name] = value;
                if (property.Name == "normal")
                {
                    // GetString returns null for a JSON null, so the declaration keeps the raw
                    // text or null.
                    declared.Normal = property.Value.GetString();
                }
                else
                {
                    declared.Reverse = property.Value.GetString();
                }
            }

            // A missing position gets a null output, and Admission then refuses it with
            // UndefinedRefusal.
            return new(
                values.GetValueOrDefault("normal"),
                values.GetValueOrDefault("reverse"))
            {
                Refusal = declared.DrivesOneOutputForBoth
                    ? "turnout_state_outputs_same_output"
                    : null,
            };
        }
    }
}
