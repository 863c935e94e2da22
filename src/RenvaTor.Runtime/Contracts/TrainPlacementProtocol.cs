namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The train-placement routes: the board read and the assign, turn and remove changes, each
/// scoped to one layout and block.
/// </summary>
public static class TrainPlacementProtocol
{
    public const string BoardPath = "/api/v1/operate/train-placement/board";
    public const string AssignPath = "/api/v1/operate/train-placement/assign";
    public const string TurnPath = "/api/v1/operate/train-placement/turn";
    public const string RemovePath = "/api/v1/operate/train-placement/remove";

    /// <summary>Exact, case-sensitive: the three change routes; the board read is none.</summary>
    public static bool IsMutation(string path) => path is AssignPath or TurnPath or RemovePath;

    /// <summary>
    /// A request names a layout and a block; a change also names its train; a facing edge, when
    /// given, is never empty. The path must be one of the four routes.
    /// </summary>
    public static bool ValidRequest(TrainPlacementRequest? request, string? path) =>
        request is not null && request.LayoutId != Guid.Empty && request.BlockNodeId != Guid.Empty &&
        request.TrainId != Guid.Empty && request.FacingEdgeId != Guid.Empty &&
        (path == BoardPath || path is not null && IsMutation(path) && request.TrainId is not null);

    /// <summary>
    /// A refusal reason as the routes pass it on: a token of 1 to 120 lowercase letters, digits or
    /// underscores; anything else (null, free text) is no reason, so the caller names its own.
    /// </summary>
    public static string? Reason(string? reason) =>
        reason is { Length: > 0 and <= 120 } &&
        reason.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? reason : null;
}
