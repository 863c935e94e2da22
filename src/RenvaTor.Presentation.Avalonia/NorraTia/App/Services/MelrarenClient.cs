using System.Collections.Immutable;

namespace NorraTia.App.Services;

/// <summary>
/// A turn of conversation as the client sees it: the prompt text and, optionally, the template
/// and version a saved successful answer was produced from. <see cref="PromptParameters"/> carries that
/// answer's validated parameters over, so reapplying it authors the same prompt rather than its current
/// rendering. Absent the refs the server authors the text itself, which is what draft chat does.
/// </summary>
public sealed record MelrarenTurnRequest(
    Guid SessionId,
    string PromptText,
    string PromptTemplateId = null,
    int? PromptVersion = null,
    IReadOnlyDictionary<string, string> PromptParameters = null);

/// <summary>
/// The answer to a turn. <paramref name="TurnId"/> names the record the server wrote for it; the shell
/// stamps it on an applied layout so its saves become improvement data.
/// </summary>
public sealed record MelrarenTurnResponse(
    string AssistantMessage,
    string ProposedJson,
    decimal CostUsd,
    Guid TurnId = default,
    string ProposalHash = null,
    string Review = null,
    string ProposalError = null);

/// <summary>
/// Returned by a successful apply action. Identifies which layout and rule now see this model, and
/// what each of the server's commands did.
/// </summary>
/// <remarks>
/// <paramref name="AlreadyApplied"/> distinguishes a fresh apply from a replay: a caller who
/// proposed and applied one more time should see that nothing new was written, not a second success.
/// <paramref name="Results"/> lists what each command did, so a refused command is visible to the
/// caller instead of being silently dropped.
/// </remarks>
public sealed record MelrarenApplyReceipt(
    Guid TurnId,
    Guid LayoutId,
    Guid RuleId,
    string ProposalHash,
    bool AlreadyApplied,
    int SchemaVersion = 1,
    ImmutableArray<MelrarenAppliedCommand> Results = default);

/// <summary>
/// One entry of a receipt's Results. A receipt built without Results holds a default
/// ImmutableArray, which throws when enumerated, so check IsDefault before reading the list.
/// </summary>
public sealed record MelrarenAppliedCommand(string Command, string EntityType, Guid EntityId);

/// <summary>
/// A small result envelope used by the HTTP transport: success with a value, or failure with an error.
/// </summary>
public sealed record MelrarenClientResult<T>(bool IsSuccess, T Value, string Error)
{
    /// <summary>
    /// Ok leaves Error null. Fail leaves Value at default: null for reference types and zero for
    /// value types. So read Value only when IsSuccess is true.
    /// </summary>
    public static MelrarenClientResult<T> Ok(T value) => new(true, value, null);
    public static MelrarenClientResult<T> Fail(string error) => new(false, default, error);
}
