using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The vocabulary two steps share to ask the operator something only the layout
/// can answer. RenvaTor cannot couple a train by itself, and only the engine
/// can say which two boxes are being joined.
/// </summary>
public static class StepConfirmationProtocol
{
    /// <summary>The two operations this step understands.</summary>
    public const string Uncouple = "uncouple";
    /// <summary>
    /// Uncouple and Couple are matched as exact, case-sensitive strings, so changing either value
    /// breaks callers that send the old spelling.
    /// </summary>
    public const string Couple = "couple";

    /// <summary>The command the action sheet sends when the operator confirms.</summary>
    public const string ConfirmAction = "confirm-step";

    /// <summary>The command the action sheet sends when the operator declines.</summary>
    public const string DeclineAction = "decline-step";

    /// <summary>The train is still moving when the step runs, and stops asking.</summary>
    public const string TrainMoving = "automation_step_train_moving";

    /// <summary>The step is waiting on the operator's answer.</summary>
    public const string AwaitingOperator = "automation_step_awaiting_operator";

    /// <summary>The operator said no, so the step and those after it did not run.</summary>
    public const string Declined = "automation_step_declined";

    /// <summary>
    /// The train's make-up changed between asking and the answer, so the step
    /// declares nothing it did not show the operator. Running it again asks
    /// about the new make-up.
    /// </summary>
    public const string CompositionChanged = "automation_step_composition_changed";

    /// <summary>
    /// The confirmation the operator answered is not a step this layout is
    /// waiting on, most often because the layout has since been closed and
    /// reopened. Nothing has been changed.
    /// </summary>
    public const string Unknown = "automation_step_confirmation_unknown";

    /// <summary>The train the plan asked about is not in this layout.</summary>
    public const string TrainUnknown = "automation_step_train_unknown";

    /// <summary>The train the join step asked to join with is not in this layout.</summary>
    public const string PartnerUnknown = "automation_step_partner_unknown";

    /// <summary>No other train is standing in the block the join named.</summary>
    public const string PartnerNone = "automation_step_partner_none";

    /// <summary>More than one other train is standing in the block the join named.</summary>
    public const string PartnerAmbiguous = "automation_step_partner_ambiguous";

    /// <summary>
    /// The join the step asked for ended before the operator answered,
    /// because the train stopped being the one waiting or was proved
    /// uncoupled, so the trains were not joined.
    /// </summary>
    public const string ArmEnded = "automation_step_join_arm_ended";

    /// <summary>The trains are now waiting for the couplers to meet.</summary>
    public const string AwaitingCouplers = "automation_step_awaiting_couplers";

    /// <summary>
    /// The step is waiting on a stretch test that proves the work by driving the
    /// train a little and reading which cars came along.
    /// </summary>
    public const string ProofRunning = "automation_step_proof_running";

    /// <summary>
    /// The proof read went quiet before it could judge the work, so the step
    /// asks the operator instead.
    /// </summary>
    public const string ProofNoEvidence = "automation_step_proof_no_evidence";

    /// <summary>The detectors disagreed in a way a simple count cannot resolve.</summary>
    public const string ProofAmbiguous = "automation_step_proof_ambiguous";

    /// <summary>The proof showed the intended separation did not appear, so the couple folds back.</summary>
    public const string ProofNotCoupled = "automation_step_proof_not_coupled";

    /// <summary>The proof showed the cars stayed with the intended lead, so the train was not parted.</summary>
    public const string ProofNotUncoupled = "automation_step_proof_not_uncoupled";

    /// <summary>The proof ran out of time before it could judge, and the train was stopped.</summary>
    public const string ProofTimeout = "automation_step_proof_timeout";

    /// <summary>The proof could not drive the train as it needed and stopped.</summary>
    public const string ProofStopped = "automation_step_proof_stopped";

    /// <summary>The layout's rule authority does not say how to prove this work.</summary>
    public const string ProofRuleUnavailable = "automation_step_proof_rule_unavailable";

    /// <summary>
    /// Words for one of those tokens, or null when the token names none of them.
    /// </summary>
    public static string? Words(string token) => token switch
    {
        TrainMoving => "The step waits for the train to stand before it asks you to uncouple.",
        AwaitingOperator => "The step waits for you to do the work on the layout and confirm it.",
        Declined => "You declined the step, so it made no change and the steps after it did not run.",
        CompositionChanged => "The train's make-up changed after you were shown it, so the step made no change. Check the train, then run the steps again.",
        Unknown => "No step is waiting on that confirmation any more. Refresh the screen.",
        TrainUnknown => "The step names a train this layout does not have, so it made no change.",
        PartnerUnknown => "The step names a train to join that this layout does not have, so it made no change.",
        PartnerNone => "No other train stands in the block the step names for the train to join, so it made no change.",
        PartnerAmbiguous => "More than one other train stands in the block the step names for the train to join, so it cannot tell which one you mean and made no change.",
        ArmEnded => "The join the step asked for ended before you confirmed it, so the trains were not joined.",
        AwaitingCouplers => "The step joins the trains in the simulation once their couplers meet.",
        ProofRunning => "The step is proving the work by a stretch test.",
        ProofNoEvidence => "No detector can show whether the cars moved with the train, so RenvaTor did not prove the work. Do the work on the layout, then confirm it.",
        ProofAmbiguous => "The detectors did not clearly show whether the cars moved with the train, so RenvaTor did not prove the work. Check the train, then confirm the work.",
        ProofNotCoupled => "The stretch test showed the cars did not come along, so the trains were not joined. Couple them by hand, then confirm.",
        ProofNotUncoupled => "The stretch test showed the cars came along, so the train was not parted. Uncouple them by hand, then confirm.",
        ProofTimeout => "The stretch test took longer than its rule allows, so the train was stopped. Do the work on the layout, then confirm it.",
        ProofStopped => "The stretch test could not drive the train as it needed, so it stopped. Do the work on the layout, then confirm it.",
        ProofRuleUnavailable => "The layout's coupling proof rules do not say how to prove this work, so RenvaTor did not try. Do the work on the layout, then confirm it.",
        _ => null
    };
}

/// <summary>
/// One confirmation a plan is waiting on, told apart in the kinds
/// <see cref="StepConfirmationProtocol"/> names.
/// </summary>
/// <param name="PartnerTrainId">
/// The train a join step is asking to move on to before it joins them, when
/// the layout or the plan named one.
/// </param>
/// <param name="AheadVehicleName">
/// The car an uncoupling step's answer is about, when the plan named one. An
/// uncouple takes every car behind that car, so the lead train is that car
/// and those before it.
/// </param>
/// <param name="BehindVehicleName">
/// The car at the head of the train an uncoupling step will free: every car
/// behind <see cref="AheadVehicleName"/> down to this one, both included.
/// </param>
/// <param name="KeptVehicles">
/// How many cars will still be coupled together after the step, the lead
/// included, when the step's answer was about the two trains it makes.
/// </param>
/// <param name="LeavingVehicles">
/// How many cars the lead will carry onto <see cref="PartnerTrainName"/>,
/// counting the boundary car the answer is about.
/// </param>
/// <param name="Proving">
/// True when the step proves itself by a stretch test before it finishes,
/// so the action sheet draws no <b>Yes</b> or <b>No</b> button for it.
/// </param>
public sealed record StepConfirmationObservation(
    Guid Id,
    string Kind,
    Guid TrainId,
    string TrainName,
    DateTimeOffset SinceUtc)
{
    /// <summary>
    /// Null when neither the layout nor the plan named a partner. An uncoupling step has no
    /// partner, so both partner fields stay null for it.
    /// </summary>
    public Guid? PartnerTrainId { get; init; }

    /// <summary>
    /// Set alongside PartnerTrainId when a partner is known. LeavingVehicles counts toward this
    /// train, so readers should expect this name to be present whenever they show that count.
    /// </summary>
    public string? PartnerTrainName { get; init; }

    /// <summary>
    /// With cars A, B, C, D, E and B named here, the lead train is A and B, and C onward leaves.
    /// Null when the plan named no boundary car.
    /// </summary>
    public string? AheadVehicleName { get; init; }

    /// <summary>
    /// In the A to E example, the freed train starts at C. Both boundary cars count as included, so
    /// ahead and behind are never the same car.
    /// </summary>
    public string? BehindVehicleName { get; init; }

    /// <summary>
    /// Null when the answer was not about the two resulting trains. Readers must not treat null as
    /// zero cars.
    /// </summary>
    public int? KeptVehicles { get; init; }

    /// <summary>
    /// Counts the boundary car the answer is about, so it is at least one whenever it is set.
    /// </summary>
    public int? LeavingVehicles { get; init; }

    /// <summary>
    /// Free text shown beside the observation. It is not one of the protocol tokens and is not
    /// matched against them.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// False is the default, so it is left out of the JSON. Any reader must treat a missing field
    /// as false, or the action sheet would draw Yes and No buttons for a proving step.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Proving { get; init; }
}

/// <summary>
/// The confirmations plans are waiting on now, handed to callers that need them
/// for their own reasons rather than enriched onto the train list.
/// </summary>
/// <param name="Pending">Empty when no plan is waiting on an operator.</param>
public sealed record StepConfirmationSnapshot(ImmutableArray<StepConfirmationObservation> Pending);
