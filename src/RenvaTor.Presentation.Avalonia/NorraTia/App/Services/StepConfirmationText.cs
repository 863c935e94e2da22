using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// The words for a coupling or uncoupling step the operator confirms by hand.
/// </summary>
public static class StepConfirmationText
{
    /// <summary>What the operator is asked to do: which train couples to which,
    /// or after which vehicle the train is uncoupled.</summary>
    public static string Title(StepConfirmationObservation row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var train = Name(row.TrainName, "The train");
        // Any kind other than "couple" is worded as an uncoupling.
        return row.Kind == "couple"
            ? train + ": couple " + Name(row.PartnerTrainName, "the other train")
            : train + ": uncouple after " + Name(row.AheadVehicleName, "the named vehicle");
    }

    /// <summary>The step and how it is confirmed: close in by hand until the
    /// couplers meet, couple them, then confirm; or uncouple between two vehicles,
    /// then confirm.</summary>
    public static string Instruction(StepConfirmationObservation row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var train = Name(row.TrainName, "the train");
        // Proving is checked before the kind, so a proving step reads the same for coupling and
        // uncoupling.
        if (row.Proving)
        {
            return train + " closes in at a creep, pulls gently away and the"
                        + " detectors are read. Nothing is needed from you"
                        + " unless the test cannot tell; then this step waits"
                        + " here for your answer.";
        }

        if (row.Kind == "couple")
        {
            return "Close in by hand until " + Name(row.PartnerTrainName, "the other train")
                   + " meets " + train + ", couple them, then confirm. The trains are"
                   + " joined only when you confirm.";
        }

        var ahead = Name(row.AheadVehicleName, "the vehicle ahead");
        var behind = Name(row.BehindVehicleName, "the vehicle behind");
        // With no count known, only "the front" is named. A count of 3 gives "3 vehicles stay
        // with" the train.
        var kept = row.KeptVehicles is { } keptCount
            ? Count(keptCount) + (keptCount == 1 ? " stays" : " stay") + " with " + train
            : "The front stays with " + train;
        // One leaving vehicle is worded in the singular. Otherwise Count gives "2 vehicles leave".
        var leaving = row.LeavingVehicles is { } leavingCount
            ? leavingCount == 1
                ? "1 vehicle leaves as a train of its own"
                : Count(leavingCount) + " leave as a train of their own"
            : "the rest leave as a train of their own";
        return "Uncouple between " + ahead + " and " + behind + ", then confirm."
               + " " + kept + "; " + leaving + ". The train is parted only when you confirm.";
    }

    /// <summary>The label of the confirming button.</summary>
    public static string ConfirmLabel(StepConfirmationObservation row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.Kind == "couple" ? "Confirm coupled" : "Confirm uncoupled";
    }

    /// <summary>The words for a refused confirmation of this step: the protocol's
    /// own words first, then the coupling refusals below; <c>null</c> for any
    /// other reason.</summary>
    public static string? Sentence(string? reason)
    {
        // The protocol's wording takes precedence, so a code it knows never reaches the table
        // below.
        var contract = StepConfirmationProtocol.Words(reason);
        if (contract is not null) return contract;
        return reason switch
        {
            "native_composition_couple_not_co_located" =>
                "The couplers have not met yet, so the trains were not joined. Close in"
                + " until they touch, then confirm again.",
            "native_composition_couple_orientation_mismatch" =>
                "The two trains do not meet at the couplers this join needs, so they were"
                + " not joined.",
            "native_composition_couple_blocked_by_reservation" =>
                "A block the two trains stand in is reserved for another move, so they"
                + " were not joined.",
            "native_composition_couple_blocked_by_authority" =>
                "Another train's movement authority covers where the two trains stand, so"
                + " they were not joined.",
            // The layout's coupling rules refuse the join.
            "native_composition_couple_blocked" =>
                "The layout's coupling rules do not allow these two trains to be joined,"
                + " so they were not joined.",
            _ => null,
        };
    }

    /// <summary>The sentence this step gives for a refused confirmation: its own if
    /// it has one, the still-moving case in its words, otherwise the caller's
    /// fallback words.</summary>
    public static string Reason(string? reason, Func<string?, string> fallback)
    {
        ArgumentNullException.ThrowIfNull(fallback);
        // The still-moving wording applies only when neither the protocol nor the table knows
        // "train_must_be_stopped". The fallback is called only when all of these give nothing.
        return Sentence(reason)
               ?? (reason == "train_must_be_stopped"
                   ? "The train is still moving. Stop it, then confirm again."
                   : fallback(reason));
    }

    /// <summary>
    /// A whitespace-only name counts as missing, and names are shown trimmed.
    /// </summary>
    private static string Name(string? value, string missing) =>
        string.IsNullOrWhiteSpace(value) ? missing : value.Trim();

    private static string Count(int vehicles) =>
        vehicles == 1 ? "1 vehicle" : vehicles + " vehicles";
}
