namespace RenvaTor.Runtime.Core;

/// <summary>
/// The spellings and limits of the two shunting step actions.
/// </summary>
public static class ShuntingSteps
{
    /// <summary>The schema version this vocabulary first shipped in.</summary>
    public const int SchemaVersion = 36;

    /// <summary>The action that separates a train.</summary>
    public const string SeparateTrain = "SeparateTrain";

    /// <summary>The action that joins two trains.</summary>
    public const string JoinTrain = "JoinTrain";

    /// <summary>The boundary expression's spelling.</summary>
    public const string BoundaryField = "boundaryExpressionText";

    /// <summary>The count field's spelling.</summary>
    public const string CountField = "count";

    /// <summary>The confirmation mode's spelling.</summary>
    public const string ConfirmationField = "confirmation";

    /// <summary>The partner train's expression.</summary>
    public const string PartnerField = "partnerExpressionText";

    /// <summary>The partner block's expression.</summary>
    public const string PartnerBlockField = "partnerBlockExpressionText";

    /// <summary>Count mode: vehicles counted from the lead.</summary>
    public const string CountVehiclesFromLead = "VehiclesFromLead";

    /// <summary>Count mode: cars counted from the lead.</summary>
    public const string CountCarsFromLead = "CarsFromLead";

    /// <summary>The separation confirmed by an operator.</summary>
    public const string ConfirmationOperator = "Operator";

    /// <summary>The separation confirmed by a stretch test.</summary>
    public const string ConfirmationStretchTest = "StretchTest";

    /// <summary>
    /// The most a count limit can name; the ceiling bounds the decoded
    /// read and is no claim about any particular train.
    /// </summary>
    public const int MaximumBoundary = 512;

    /// <inheritdoc cref="SeparateTrain"/>
    public static bool IsSeparateTrain(string action)
    {
        // Action names match ignoring case, unlike IsCount and IsConfirmation below, which demand
        // the exact spelling.
        return SeparateTrain.Equals(action, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc cref="JoinTrain"/>
    public static bool IsJoinTrain(string action)
    {
        return JoinTrain.Equals(action, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Either shunting action.</summary>
    public static bool IsShuntingStep(string action)
    {
        return IsSeparateTrain(action) || IsJoinTrain(action);
    }

    /// <summary>Either count limit's spelling.</summary>
    public static bool IsCount(string? value)
    {
        // A null value is neither mode and returns false.
        return value is CountVehiclesFromLead or CountCarsFromLead;
    }

    /// <summary>Either confirmation mode's spelling.</summary>
    public static bool IsConfirmation(string? value)
    {
        return value is ConfirmationOperator or ConfirmationStretchTest;
    }

    /// <summary>
    /// A boundary is a whole, positive count no greater than
    /// <see cref="MaximumBoundary"/>.
    /// </summary>
    public static bool IsBoundary(decimal? value)
    {
        // The truncate test refuses fractions, so 3.0 passes and 3.5 fails; the range is 1 to 512
        // inclusive.
        return value.HasValue
            && value.GetValueOrDefault() == decimal.Truncate(value.GetValueOrDefault())
            && value.GetValueOrDefault() >= 1
            && value.GetValueOrDefault() <= MaximumBoundary;
    }
}
