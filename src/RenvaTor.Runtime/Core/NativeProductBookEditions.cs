/*
 * Loads a JSON table of product books and their earlier editions, validates it, and answers
 * questions about it. Read checks the document's shape and every row, then freezes the results.
 * Callers use Check to confirm that current rule rows can still rebuild every earlier edition, and
 * use the lookups to map engine and rule schema versions to the first desktop release that
 * recorded them. Embedded parses the assembly's resource once, on first access. Every failure
 * throws the same InvalidDataException.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

//
// Generation editions keep the rule set a book was published with separate
// from the set a newer publication can carry. A book's history is readable
// if every rule an earlier edition lists is still among the current rows,
// and those rows keep the edition's trigger hooks and published hashes.
//
public sealed class NativeProductBookEditions {
  /// <summary>
  /// Matched as a suffix after a dot, so the namespace prefix the build adds to resource names does
  /// not matter.
  /// </summary>
  const string Resource = "Rules.NativeProductBookEditions.json";
  public const string Invalid = "product_book_editions_invalid";
  public const int MaximumCitationLength = 256;

  /// <summary>
  /// Disallowing unmapped members means an unknown JSON property raises JsonException, which Read
  /// turns into a refusal.
  /// </summary>
  static readonly JsonSerializerOptions Json = new() {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
  };

  /// <summary>
  /// Lazy with a factory caches a thrown exception, so a bad embedded resource fails every access
  /// to Embedded, not just the first.
  /// </summary>
  static readonly Lazy<NativeProductBookEditions> embedded = new(LoadEmbedded);

  readonly FrozenDictionary<Guid, NativeProductBookEditionSet> books;
  readonly int everyReleasedDesktopRuns;
  readonly FrozenDictionary<int, string> firstReleases;
  readonly int everyReleasedDesktopReadsRuleSchema;
  /// <summary>
  /// Each edge is at least 1, and every key in the matching dictionary is strictly above its edge,
  /// so a version gets either "any" or a recorded release, never both.
  /// </summary>
  readonly FrozenDictionary<int, string> firstRuleSchemaReleases;

  NativeProductBookEditions(
    FrozenDictionary<Guid, NativeProductBookEditionSet> books,
    int everyReleasedDesktopRuns,
    FrozenDictionary<int, string> firstReleases,
    int everyReleasedDesktopReadsRuleSchema,
    FrozenDictionary<int, string> firstRuleSchemaReleases) {
    this.books = books;
    this.everyReleasedDesktopRuns = everyReleasedDesktopRuns;
    this.firstReleases = firstReleases;
    this.everyReleasedDesktopReadsRuleSchema =
      everyReleasedDesktopReadsRuleSchema;
    this.firstRuleSchemaReleases = firstRuleSchemaReleases;
  }

  // The release that first recorded this engine generation, or "any" for a
  // generation at or below the edge every released desktop runs; null for a
  // generation this library does not know.
  public string FirstDesktopReleaseFor(int engine) =>
    engine <= everyReleasedDesktopRuns
      ? "any"
      : firstReleases.GetValueOrDefault(engine);

  // The same edge, for the rule schema grammar version.
  public string FirstDesktopReleaseForRuleSchema(int schema) =>
    schema <= everyReleasedDesktopReadsRuleSchema
      ? "any"
      : firstRuleSchemaReleases.GetValueOrDefault(schema);

  public static NativeProductBookEditions Embedded => embedded.Value;

  public IReadOnlyCollection<NativeProductBookEditionSet> Books =>
    books.Values;

  public NativeProductBookEditionSet? Book(Guid bookId) =>
    books.GetValueOrDefault(bookId);

  public static NativeProductBookEditions Read(ReadOnlySpan<byte> utf8) {
    Document? document;
    try {
      document = JsonSerializer.Deserialize<Document>(utf8, Json);
    } catch (JsonException) {
      throw Refused();
    }

    // The version must be exactly 4, and there must be at least one book; both release lists must
    // be present, though either may be empty.
    if (document is not { Version: 4, Books: { Length: > 0 }, Releases: { } releases }
      || releases.EveryReleasedDesktopRuns < 1
      || releases.First is not { } firstReleaseRows
      || releases.EveryReleasedDesktopReadsRuleSchema < 1
      || releases.FirstRuleSchemas is not { } firstRuleSchemaRows) {
      throw Refused();
    }

    var firstReleases = new Dictionary<int, string>();
    foreach (var row in firstReleaseRows) {
      // Rows at or below the edge are refused rather than ignored, because the lookup would answer
      // "any" for them and never reach the row.
      if (row is not { } recorded
        || recorded.Engine <= releases.EveryReleasedDesktopRuns
        || firstReleases.ContainsKey(recorded.Engine)
        || !ReleaseVersion(recorded.DesktopRelease)) {
        throw Refused();
      }

      firstReleases.Add(recorded.Engine, recorded.DesktopRelease);
    }

    var firstRuleSchemas = new Dictionary<int, string>();
    foreach (var row in firstRuleSchemaRows) {
      if (row is not { } recorded
        || recorded.Schema <= releases.EveryReleasedDesktopReadsRuleSchema
        || firstRuleSchemas.ContainsKey(recorded.Schema)
        || !ReleaseVersion(recorded.DesktopRelease)) {
        throw Refused();
      }

      firstRuleSchemas.Add(recorded.Schema, recorded.DesktopRelease);
    }

    var values = new Dictionary<Guid, NativeProductBookEditionSet>();
    foreach (var row in document.Books) {
      // Hooks defaults to null in the record, but Hooks() refuses null, so every book must list
      // its hooks.
      if (row is not { Earlier: { } earlier }
        || row.BookId == Guid.Empty
        || string.IsNullOrWhiteSpace(row.Family)
        || !Edition(row.Edition) || row.Engine < 1
        || values.ContainsKey(row.BookId)
        || !Hooks(row.Hooks)) {
        throw Refused();
      }

      var editions = ImmutableArray.CreateBuilder<NativeProductBookEdition>(earlier.Length);
      foreach (var edition in earlier) {
        // An earlier edition's engine may equal the book's current engine but not exceed it. Its
        // label must differ from the current label and from every other earlier label.
        if (edition is not { Rules: { } ids }
          || !Edition(edition.Edition)
          || edition.Edition == row.Edition
          || editions.Any(item => item.Edition == edition.Edition)
          || edition.Engine < 1
          || edition.Engine > row.Engine
          || edition.Citation is { }
            && (string.IsNullOrWhiteSpace(edition.Citation)
              || edition.Citation.Length > MaximumCitationLength
              || edition.Citation != edition.Citation.Trim())
          || ids.Length == 0
          || ids.Contains(Guid.Empty)
          || ids.Distinct().Count() != ids.Length
          || !Hooks(edition.Hooks)) {
          throw Refused();
        }
        // A published row may only cover a rule the edition lists, and each rule appears at most
        // once. Any name, condition or parameters it gives must be non-empty.
        if (edition.Published is {} published
          && (published.Any(item => item is not {} publishedRow
                || !ids.Contains(item.Id)
                || !Sha256Text(publishedRow.Sha256)
                || publishedRow.Name is { } name
                  && (string.IsNullOrWhiteSpace(name)
                    || name != name.Trim())
                || publishedRow.Condition is { } condition
                  && condition.Length == 0
                || publishedRow.Parameters is { } parameters
                  && parameters.Length == 0)
            || published.Select(item => item.Id).Distinct().Count() !=
              published.Length)) {
          throw Refused();
        }
        editions.Add(new(
          edition.Edition,
          edition.Engine,
          edition.Citation,
          ids.ToImmutableArray()) {
          Published = (edition.Published ?? [])
          .Select(item => new NativeProductBookPublishedRow(
            item.Id,
            item.Name,
            item.Condition,
            item.Sha256) {
            Parameters = item.Parameters
          }).ToImmutableArray(),
          Hooks = edition.Hooks.ToImmutableArray()
        });
      }

      // ScheduleScoped defaults to false when the JSON omits it.
      values.Add(row.BookId, new(
        row.BookId,
        row.Family,
        row.Edition,
        row.Engine,
        editions.ToImmutable()) {
        ScheduleScoped = row.ScheduleScoped ?? false,
        Hooks = row.Hooks.ToImmutableArray()
      });
    }

    return new NativeProductBookEditions(
      values.ToFrozenDictionary(),
      releases.EveryReleasedDesktopRuns,
      firstReleases.ToFrozenDictionary(),
      releases.EveryReleasedDesktopReadsRuleSchema,
      firstRuleSchemas.ToFrozenDictionary());
  }

  // Aggregating the actions of every embedded book that is `ScheduleScoped`
  // produces a scope-level set from the same data the reader check uses,
  // with no hand-maintained action list.
  public FrozenSet<string> ScheduleScopedActions(
    IReadOnlyDictionary<Guid, IReadOnlyCollection<string>> bookActions) {
    ArgumentNullException.ThrowIfNull(bookActions);
    // Keys with no matching book, or with a book that is not schedule-scoped, are skipped.
    // Duplicate action strings collapse under ordinal comparison.
    return bookActions
      .Where(pair => books.TryGetValue(pair.Key, out var book)
        && book.ScheduleScoped)
      .SelectMany(pair => pair.Value)
      .ToFrozenSet(StringComparer.Ordinal);
  }

  /// <summary>
  /// An unknown book gives false, not an exception.
  /// </summary>
  public bool Carries(Guid bookId, string edition, string trigger) =>
    Book(bookId)?.Carries(edition, trigger) ?? false;

  // Throws unless the reader could still construct a book from current data:
  // the current row, or any earlier edition the history already carries
  // under the same binding and adapter contract.
  public void Check(
    IReadOnlyDictionary<Guid, (string Edition, IReadOnlyCollection<NativeProductBookRow> Rows)> current,
    int maximumEngine) {
    ArgumentNullException.ThrowIfNull(current);
    // The current map must have exactly the embedded book ids. Any book whose engine is above
    // maximumEngine refuses the whole check.
    if (current.Count != books.Count
      || current.Keys.Any(id => !books.ContainsKey(id))
      || books.Values.Any(book => book.Engine > maximumEngine)) {
      throw Refused();
    }

    foreach (var (id, value) in current) {
      var (edition, rows) = value;
      var book = books[id];
      var indexed = new Dictionary<Guid, NativeProductBookRow>();
      // Row ids must be unique and non-null. Every rule any earlier edition lists must be present,
      // which is what makes the indexed lookups below safe. The book's hooks must equal the set of
      // triggers across all current rows, and each earlier edition's hooks must equal the triggers
      // of its own rules.
      if (rows.Any(row => row is null || !indexed.TryAdd(row.Id, row))
        || book.Edition != edition
        || book.Earlier.Any(item => item.Rules.Any(rule => !indexed.ContainsKey(rule)))
        || !SameHooks(book.Hooks, indexed.Values.Select(row => row.TriggerType))
        || book.Earlier.Any(item => !SameHooks(
          item.Hooks,
          item.Rules.Select(rule => indexed[rule].TriggerType)))) {
        throw Refused();
      }

      foreach (var item in book.Earlier) {
        foreach (var rule in item.Published) {
          var row = indexed[rule.Id];
          // A published row must differ from the current row in every field it records. Its stored
          // hash must match the hash of the row as that edition rebuilds it.
          if (rule.Name == row.Name
            || rule.Condition == row.ConditionExpressionText
            || rule.Parameters is { } parameters
              && parameters == row.ActionParamsJson
            || item.AsPublished(row).Sha256() != rule.Sha256) {
            throw Refused();
          }
        }
      }
    }
  }

  /// <summary>
  /// Edition labels are non-blank, at most 64 characters, and carry no leading or trailing
  /// whitespace.
  /// </summary>
  static bool Edition(string? value) =>
    !string.IsNullOrWhiteSpace(value)
    && value.Length <= 64
    && value == value.Trim();

  /// <summary>
  /// Hook lists are non-empty and have no ordinal duplicates. Each hook is trimmed, at most 128
  /// characters, and contains no control characters.
  /// </summary>
  static bool Hooks(string[]? hooks) =>
    hooks is { Length: > 0 }
    && hooks.Distinct(StringComparer.Ordinal).Count() == hooks.Length
    && hooks.All(hook => !string.IsNullOrWhiteSpace(hook)
      && hook.Length <= 128
      && hook == hook.Trim()
      && !hook.Any(char.IsControl));

  /// <summary>
  /// Set comparison ignores order and repeated triggers, so two rows sharing a trigger still match
  /// one listed hook.
  /// </summary>
  static bool SameHooks(
    ImmutableArray<string> listed,
    IEnumerable<string> triggers) =>
    listed.ToHashSet(StringComparer.Ordinal).SetEquals(triggers);

  /// <summary>
  /// Only lowercase hex digits are accepted, so uppercase hex is refused.
  /// </summary>
  static bool Sha256Text(string? value) =>
    value is { Length: 64 }
    && value.All(character =>
      char.IsAsciiDigit(character)
      || character is >= 'a' and <= 'f');

  // A release version: `yyyy.mm.dd-` followed by a seven-character
  // lowercase hexadecimal source head.
  static bool ReleaseVersion(string value) =>
    value is { Length: 18 }
    && value[4] == '.'
    && value[7] == '.'
    && value[10] == '-'
    && value.Where((character, index) => index is not (4 or 7 or 10)).Take(8).All(char.IsAsciiDigit)
    && value[11..].All(character =>
      char.IsAsciiDigit(character)
      || character is >= 'a' and <= 'f');

  static NativeProductBookEditions LoadEmbedded() {
    var assembly = typeof(NativeProductBookEditions).Assembly;
    // Single throws InvalidOperationException if no resource name or more than one ends with the
    // suffix.
    var name = assembly
      .GetManifestResourceNames()
      .Single(item => item.EndsWith("." + Resource, StringComparison.Ordinal));
    using var stream = assembly.GetManifestResourceStream(name)
      ?? throw Refused();
    // The length is bounded to 1 through 65536 bytes before allocating the buffer it is read into.
    if (stream.Length is < 1 or > 65536) {
      throw Refused();
    }

    var bytes = new byte[stream.Length];
    stream.ReadExactly(bytes);
    return Read(bytes);
  }

  /// <summary>
  /// Every refusal carries the same message, so callers cannot tell which check failed.
  /// </summary>
  static InvalidDataException Refused() => new(Invalid);

  /// <summary>
  /// The records below mirror the JSON, with property names mapped through camelCase.
  /// </summary>
  sealed record Document(int Version, BookRow[] Books, ReleaseRows Releases);

  sealed record ReleaseRows(
    int EveryReleasedDesktopRuns,
    ReleaseRow[] First,
    int EveryReleasedDesktopReadsRuleSchema,
    RuleSchemaReleaseRow[] FirstRuleSchemas);

  sealed record ReleaseRow(int Engine, string DesktopRelease);

  sealed record RuleSchemaReleaseRow(int Schema, string DesktopRelease);

  sealed record BookRow(
    Guid BookId,
    string Family,
    string Edition,
    int Engine,
    EditionRow[] Earlier,
    bool? ScheduleScoped = null,
    string[]? Hooks = null);

  /// <summary>
  /// Citation is optional, but when present it must be non-blank, trimmed and no longer than
  /// MaximumCitationLength.
  /// </summary>
  sealed record EditionRow(
    string Edition,
    int Engine,
    string? Citation,
    Guid[] Rules,
    PublishedRow[]? Published = null,
    string[]? Hooks = null);

  /// <summary>
  /// Sha256 is 64 lowercase hex characters. It is compared against the hash of the rebuilt row in
  /// Check.
  /// </summary>
  sealed record PublishedRow(
    Guid Id,
    string? Name,
    string? Condition,
    string Sha256,
    string? Parameters = null);
}
