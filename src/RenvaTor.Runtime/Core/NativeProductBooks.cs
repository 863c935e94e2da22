using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A book family's current edition together with the earlier editions it still reaches.
/// </summary>
public sealed record NativeProductBookEditionSet(
    Guid BookId,
    string Family,
    string Edition,
    int Engine,
    ImmutableArray<NativeProductBookEdition> Earlier)
{
    /// <summary>The earlier edition of the given name, or null when the set does not carry it.</summary>
    public NativeProductBookEdition? EarlierEdition(string edition) =>
        Earlier.FirstOrDefault(item => item.Edition == edition);

    /// <summary>
    /// Nothing in this set reads the flag; it travels with the record for its callers.
    /// </summary>
    public bool ScheduleScoped { get; init; }

    /// <summary>
    /// Answers Carries only for the current edition; an earlier edition is checked against its own
    /// row's hooks, never these.
    /// </summary>
    public ImmutableArray<string> Hooks { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Whether the edition is the current one or one of the earlier editions in this set.</summary>
    public bool Recognizes(string edition) =>
        edition == Edition || EarlierEdition(edition) is not null;

    /// <summary>
    /// Whether an edition carries a trigger: the current edition answers through its own hooks,
    /// an earlier edition through the hooks of its own row. An unknown edition carries none.
    /// </summary>
    public bool Carries(string edition, string trigger) =>
        edition == Edition ? Hooks.Contains(trigger)
        : EarlierEdition(edition) is { } earlier && earlier.Hooks.Contains(trigger);

    /// <summary>
    /// The engine number an edition reads under: the earlier edition's own number where the set
    /// carries that edition, otherwise the current one.
    /// </summary>
    public int EngineFor(string edition) => EarlierEdition(edition)?.Engine ?? Engine;
}

/// <summary>
/// One edition of a book family a native-product library carries.
/// </summary>
public sealed record NativeProductBookEdition(
    string Edition,
    int Engine,
    string Citation,
    ImmutableArray<Guid> Rules)
{
    /// <summary>The rows this edition publishes in place of source rows.</summary>
    public ImmutableArray<NativeProductBookPublishedRow> Published { get; init; } =
        ImmutableArray<NativeProductBookPublishedRow>.Empty;

    /// <summary>The triggers this edition carries.</summary>
    public ImmutableArray<string> Hooks { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// The row as this edition publishes it: the published name, condition and parameters replace
    /// the source row's where given; a row the edition does not publish comes back unchanged.
    /// </summary>
    public NativeProductBookRow AsPublished(NativeProductBookRow row)
    {
        // A null row throws here instead of failing inside the Id lookup below.
        ArgumentNullException.ThrowIfNull(row);
        // Only the first published entry with a matching Id applies; later duplicates are never
        // read.
        var published = Published.FirstOrDefault(item => item.Id == row.Id);
        if (published is null)
        {
            // The same instance is returned, so callers can compare by reference to see that
            // nothing was published.
            return row;
        }

        // A field the published row leaves null keeps the source value, so an edition can replace
        // only the name and leave condition and parameters as they were. Id stays the source
        // row's.
        return row with
        {
            Name = published.Name ?? row.Name,
            ConditionExpressionText = published.Condition ?? row.ConditionExpressionText,
            ActionParamsJson = published.Parameters ?? row.ActionParamsJson,
        };
    }
}

/// <summary>
/// The wording an edition publishes for one source row, with the SHA-256 digest carried for it.
/// </summary>
public sealed record NativeProductBookPublishedRow(
    Guid Id,
    string? Name,
    string? Condition,
    string? Sha256)
{
    /// <summary>The published parameters.</summary>
    public string? Parameters { get; init; }
}
