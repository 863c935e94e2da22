using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>A single train's starting-position row: the block and train it names, the facing, the
/// outcome status and reason, and the optional placement details.</summary>
public sealed record TrainStartingPositionRow(
    Guid Id,
    Guid? BlockNodeId,
    string BlockName,
    Guid? TrainId,
    string TrainName,
    int? FacingEnd,
    string Status,
    string Reason)
{
    /// <summary>
    /// These five are init-only rather than positional, so a row built through the constructor
    /// alone leaves them unset: the nullable ones stay null and HeadBehindFoulPoint stays false.
    /// </summary>
    public Guid? FacingEdgeId { get; init; }

    /// <summary>
    /// Nullable, so a facing that was never supplied stays distinct from an explicit false. It sits
    /// beside the positional FacingEnd, which is also nullable, so either, both or neither may
    /// carry a value.
    /// </summary>
    public bool? FacingTowardBlockEnd { get; init; }

    /// <summary>
    /// Null means no head distance was recorded, which is not the same as a recorded zero. The name
    /// gives millimetres, while MaximumRuleInches is in inches; 120 inches is 3048 mm.
    /// </summary>
    public double? HeadFromFacedEndMm { get; init; }

    /// <summary>
    /// Non-nullable, so a row that never set this and a row that set it to false read the same.
    /// Only true carries information of its own.
    /// </summary>
    public bool HeadBehindFoulPoint { get; init; }

    /// <summary>
    /// Null means no overhang was recorded, as opposed to a recorded 0. The same inch-to-millimetre
    /// step applies as for the head distance: the 120-inch ceiling is 3048 mm.
    /// </summary>
    public double? OverhangMm { get; init; }
}

/// <summary>The full <c>trainStartingPositions</c> block: the import's provenance plus its per-train
/// rows and any skipped rows.</summary>
public sealed record TrainStartingPositionReport(
    string Source,
    string SourceFileName,
    DateTimeOffset? ImportedAt,
    ImmutableArray<TrainStartingPositionRow> Rows,
    ImmutableArray<string> Skipped);

/// <summary>The train starting-position command contract: the package field, the apply action, the
/// limits, the per-row statuses and the reason codes.</summary>
public static class TrainStartingPositionProtocol
{
    /// <summary>The structure name an import/export command carries.</summary>
    public const string PackageField = "trainStartingPositions";

    /// <summary>The command name: applies the whole <c>trainStartingPositions</c> import in one step.</summary>
    public const string PlaceAction = "place-starting-positions";

    /// <summary>The maximum row count accepted for an import.</summary>
    public const int MaximumRows = 1000;

    /// <summary>The whole-report row ceiling.</summary>
    public const int MaximumReportRows = 1000;

    /// <summary>The per-train display-name length ceiling used when validating the report shape.</summary>
    public const int MaximumNameLength = 240;

    /// <summary>The per-row source-file-name length ceiling (report validation).</summary>
    public const int MaximumFileNameLength = 260;

    /// <summary>The per-report skipped-string ceiling (report validation).</summary>
    public const int MaximumSkipped = 64;

    /// <summary>The largest authored rail/body offset rule (either the head-inside-foul distance or the
    /// overhang sideline offset).</summary>
    public const double MaximumRuleInches = 120.0;

    // Reports.
    /// <summary>The train's starting position was applied this apply step.</summary>
    public const string Placed = "placed";

    /// <summary>The row resolved cleanly (block, train, facing all valid) and is ready to apply.</summary>
    public const string Ready = "ready";

    /// <summary>The row could not be reconciled cleanly but was still placed at the best available
    /// approximation.</summary>
    public const string NeedsReview = "needs_review";

    /// <summary>The train was skipped.</summary>
    public const string Skipped = "skipped";

    /// <summary>The train's row was refused.</summary>
    public const string Refused = "refused";

    /// <summary>The wire status is one of this structure's five statuses.</summary>
    public static bool IsStatus(string value) =>
        value is Placed or Ready or NeedsReview or Skipped or Refused;

    /// <summary>The value is a non-empty token of at most 120 lowercase ASCII letters, digits or underscores.</summary>
    public static bool IsToken(string? value) =>
        value is { Length: > 0 and <= 120 }
        && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    // Reasons.
    /// <summary>The named block is not on the open layout.</summary>
    public const string BlockNotOnLayout = "starting_position_block_not_on_layout";

    /// <summary>The named train is not on the open layout.</summary>
    public const string TrainNotOnLayout = "starting_position_train_not_on_layout";

    /// <summary>The named train is named by more than one row.</summary>
    public const string TrainListedTwice = "starting_position_train_listed_twice";

    /// <summary>No direction of travel was supplied for the train.</summary>
    public const string FacingMissing = "starting_position_facing_missing";

    /// <summary>The block's endpoints are the same node, so "toward block end" has no unambiguous meaning.</summary>
    public const string BlockEndsUnordered = "starting_position_block_ends_unordered";

    /// <summary>A row's confirmation is missing or stale.</summary>
    public const string RowConfirmationInvalid = "starting_position_row_confirmation_invalid";

    /// <summary>The field carrying a row's placement kind.</summary>
    public const string PlacementField = "placement";

    /// <summary>The placement kind of a confirmed placement.</summary>
    public const string ConfirmedPlacement = "confirmed";

    /// <summary>The placement kind of a placement that is only a hint.</summary>
    public const string HintPlacement = "hint";

    /// <summary>The train already has a confirmed placement and the caller did not opt to re-place.</summary>
    public const string TrainAlreadyPlaced = "starting_position_train_already_placed";

    /// <summary>The train was placed after the import was made.</summary>
    public const string TrainPlacedSinceImport = "starting_position_train_placed_since_import";

    /// <summary>The train was already placed this session and the caller did not opt to re-place.</summary>
    public const string TrainPlacedThisSession = "starting_position_train_placed_this_session";

    /// <summary>A row is malformed (missing or invalid identity/rule fields).</summary>
    public const string RowInvalid = "starting_position_row_invalid";

    /// <summary>A row repeats an already-seen block+train pair.</summary>
    public const string RowDuplicate = "starting_position_row_duplicate";

    /// <summary>A row names a block or train by an invalid field.</summary>
    public const string RowIdentityInvalid = "starting_position_row_identity_invalid";

    /// <summary>A row's direction of travel is invalid.</summary>
    public const string RowFacingInvalid = "starting_position_row_facing_invalid";

    /// <summary>A row's rule fields are missing or invalid.</summary>
    public const string RowRuleInvalid = "starting_position_row_rule_invalid";

    /// <summary>A payload has more rows than this implementation accepts.</summary>
    public const string RowLimit = "starting_position_row_limit";

    /// <summary>A request payload or the import itself carries a malformed field.</summary>
    public const string FieldInvalid = "starting_position_field_invalid";
}
