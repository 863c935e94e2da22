/*
 * Loads a rulebook archive for one organization and layout into an immutable catalog after strict
 * validation, and resolves which declared rules are in force on a date. Reading decodes the byte
 * source into a path-to-bytes map and checks the manifest version first. It then parses the per-id
 * rulebook and rule files and the fixed JSON tables, and cross-checks counts, identities,
 * ownership, text and date ranges. Unless the source is embedded, product validation runs last.
 * The constructor merges system rules with projected layout rules into DeclaredRules, which
 * TryResolveEffectiveRules and DeclaredBookIds read, and SourceBook maps an overriding row to its
 * base rule's book.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Text.Json;

internal sealed class NativeRulebookCatalog {
  internal Guid OrganizationId { get; }
  internal Guid LayoutId { get; }
  internal string SourceSha256 { get; }
  internal NativeRuleManifest Manifest { get; }
  internal ImmutableArray<NativeRulebook> Rulebooks { get; }
  internal ImmutableArray<NativeRule> Rules { get; }
  /// <summary>
  /// Maps each system rule id to its owning book id. It is built from Rules only, so layout rule
  /// ids are never keys.
  /// </summary>
  private readonly ImmutableDictionary<Guid, Guid?> baseBooks;
  /// <summary>
  /// An overriding row takes the book of its base rule. If the base rule is absent from this
  /// archive or has no book, the product manifest is asked instead. Any other row uses its own
  /// SystemRulebookId.
  /// </summary>
  internal Guid? SourceBook(NativeRule row) => row.BaseSystemRuleId is { } baseId
    ? baseBooks.GetValueOrDefault(baseId) ?? NativeProductRuleManifest.BookForRule(baseId)
    : row.SystemRulebookId;
  internal ImmutableArray<NativeLayoutRule> LayoutRules { get; }
  /// <summary>
  /// The declared rules of the selected books in force on a date: a layout rule that overrides a
  /// base rule, and is active and effective then, stands in place of that base rule. Every row
  /// visited costs one unit of work; running out returns false and no rules.
  /// </summary>
  internal bool TryResolveEffectiveRules(
    DateOnly date, IEnumerable<Guid> books, NativeRuleEvaluationBudget budget, out ImmutableArray<NativeRule> effective) {
    // Set before any early return, so a false result always comes with an empty array.
    effective = ImmutableArray<NativeRule>.Empty;
    var selected = books.ToHashSet();
    var superseded = new HashSet<Guid>();
    // The first pass collects base rule ids displaced by active, in-date overrides in selected
    // books. Example: base rule R in selected book B plus an active override of R effective on the
    // date puts R in superseded, and the second pass then drops R.
    foreach (var row in DeclaredRules) {
      // Each pass charges once per row, so n declared rows cost up to 2n units.
      if (!budget.Charge()) return false;
      if (row.BaseSystemRuleId is { } baseId && row.IsActive && SourceBook(row) is { } book && selected.Contains(book)
        && NativeRuleScopeResolver.Effective(date, row.EffectiveFrom, row.EffectiveTo)) superseded.Add(baseId);
    }
    var builder = ImmutableArray.CreateBuilder<NativeRule>();
    foreach (var row in DeclaredRules) {
      if (!budget.Charge()) return false;
      // Rows whose source book cannot be resolved, or is not selected, are left out.
      if (SourceBook(row) is not { } book || !selected.Contains(book)) continue;
      // Only rows without a base id are dropped as superseded; override rows pass this check
      // whatever their activity or dates.
      if (row.BaseSystemRuleId is null && superseded.Contains(row.Id)) continue;
      builder.Add(row);
    }
    effective = builder.ToImmutable();
    return true;
  }
  /// <summary>
  /// System rules come first, then projected layout rules, each group in id order as sorted by
  /// ReadSourceCore.
  /// </summary>
  internal ImmutableArray<NativeRule> DeclaredRules { get; }
  internal ImmutableArray<NativeRuleBinding> Bindings { get; }
  internal ImmutableArray<NativeRuleOverride> Overrides { get; }
  internal ImmutableArray<NativeRuleSession> Sessions { get; }

  private NativeRulebookCatalog(
    Guid organization, Guid layout, string digest, NativeRuleManifest manifest,
    ImmutableArray<NativeRulebook> books, ImmutableArray<NativeRule> rules, ImmutableArray<NativeRuleBinding> bindings,
    ImmutableArray<NativeRuleOverride> overrides, ImmutableArray<NativeRuleSession> sessions,
    ImmutableArray<NativeLayoutRule> locals) {
    OrganizationId = organization; LayoutId = layout; SourceSha256 = digest; Manifest = manifest;
    Rulebooks = books; Rules = rules;
    // ToImmutableDictionary throws on duplicate keys. The Ids checks in ReadSourceCore reject
    // duplicate rule ids before construction.
    baseBooks = rules.ToImmutableDictionary(row => row.Id, row => row.SystemRulebookId);
    LayoutRules = locals;
    var declared = new List<NativeRule>(rules);
    declared.AddRange(locals.Select(r => r.Project())); DeclaredRules = [.. declared];
    Bindings = bindings; Overrides = overrides; Sessions = sessions;
  }

  /// <summary>
  /// Goes through ReadSource, so product validation applies; ReadEmbedded encodes the same way but
  /// skips it.
  /// </summary>
  internal static NativeRulebookCatalog Read(
    Guid organizationId, Guid layoutId,
    IReadOnlyDictionary<string, ReadOnlyMemory<byte>> files) => ReadSource(
      organizationId, layoutId, NativeRulebookSource.Encode(files));

  internal static NativeRulebookCatalog ReadEmbedded(
    Guid organizationId, Guid layoutId,
    IReadOnlyDictionary<string, ReadOnlyMemory<byte>> files) => ReadSourceCore(
      organizationId, layoutId, NativeRulebookSource.Encode(files), embedded: true);

  internal static NativeRulebookCatalog ReadSource(
    Guid organizationId, Guid layoutId, ImmutableArray<byte> source) => ReadSourceCore(
      organizationId, layoutId, source, embedded: false);

  private static NativeRulebookCatalog ReadSourceCore(
    Guid organizationId, Guid layoutId, ImmutableArray<byte> source, bool embedded) {
    // Empty organization or layout ids are rejected before any bytes are decoded.
    if (organizationId == Guid.Empty || layoutId == Guid.Empty) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    if (source.IsEmpty) throw NativeRulebookSource.Invalid("native_rulebook_absent");
    IReadOnlyDictionary<string, ReadOnlyMemory<byte>> files = NativeRulebookSource.Decode(source);
    // A required path that is missing throws malformed.
    static ReadOnlyMemory<byte> Take(string path, ref IReadOnlyDictionary<string, ReadOnlyMemory<byte>> values) =>
            values.TryGetValue(path, out var bytes) ? bytes : throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    // Version runs before typed deserialization, so a newer manifest is reported as unsupported
    // before strict member handling could reject its unknown fields as malformed.
    var manifestBytes = Take("rules/manifest.json", ref files); Version(manifestBytes);
    var manifest = Read<NativeRuleManifest>(manifestBytes);
    var books = ImmutableArray.CreateBuilder<NativeRulebook>(); var rules = ImmutableArray.CreateBuilder<NativeRule>();
    // Any key outside the two per-id directories and the five fixed file names is rejected. The
    // fixed files are only recognised here; they are parsed further down.
    foreach (var file in files) {
      if (file.Key.StartsWith("rules/system_rulebooks/", StringComparison.Ordinal)) {
        // The limit is checked before adding, so the 4097th rulebook file throws.
        if (books.Count == 4096) throw NativeRulebookSource.Invalid("native_rulebook_size_limit");
        var row = Read<NativeRulebook>(file.Value); Path(file.Key, "rules/system_rulebooks/", row.Id); books.Add(row);
      } else if (file.Key.StartsWith("rules/system_rules/", StringComparison.Ordinal)) {
        if (rules.Count == 4096) throw NativeRulebookSource.Invalid("native_rulebook_size_limit");
        var row = Read<NativeRule>(file.Value); Path(file.Key, "rules/system_rules/", row.Id); rules.Add(row);
      }
      else if (file.Key is not "rules/manifest.json" and not "rules/layout_bindings.json" and
        not "rules/overrides.json" and not "rules/operating_sessions.json" and not "rules/layout_rules.json")
        throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    }
    // Schema 2 requires layout_rules.json; schema 1 yields no layout rules.
    var localRows = manifest.SchemaVersion == 2
      ? Rows<NativeLayoutRule>(Take("rules/layout_rules.json", ref files), 4096)
      : [];
    // Schema 1 must carry neither a layout rule count nor the file. Schema 2 needs a count
    // matching the parsed rows and an engine version of at least 2.
    if ((manifest.SchemaVersion == 1 && (manifest.LayoutRuleCount is not null ||
          files.ContainsKey("rules/layout_rules.json"))) || (manifest.SchemaVersion == 2 &&
          (manifest.LayoutRuleCount != localRows.Length || manifest.RuleEngineMinVersion < 2)))
      throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    var bindings = Rows<NativeRuleBinding>(Take("rules/layout_bindings.json", ref files), 4096);
    var overrides = Rows<NativeRuleOverride>(Take("rules/overrides.json", ref files), 65536);
    // A maximum of 1 makes a second session a malformed error rather than a size-limit error.
    var sessions = Rows<NativeRuleSession>(Take("rules/operating_sessions.json", ref files), 1);
    if (books.Count > 4096 || rules.Count > 4096) throw NativeRulebookSource.Invalid("native_rulebook_size_limit");
    // Manifest counts must match exactly. HasOrgSystemSession must be true exactly when one
    // session row exists.
    if (books.Count != manifest.RulebookCount || rules.Count != manifest.RuleCount || bindings.Length != manifest.BindingCount ||
      overrides.Length != manifest.OverrideCount || (manifest.HasOrgSystemSession != (sessions.Length == 1)))
      throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    // System and layout rules share one id space, so a layout rule cannot reuse a system rule id.
    // Book ids are kept for the ownership checks below.
    var bookIds = Ids(books.Select(r => r.Id)); Ids(rules.Select(r => r.Id).Concat(localRows.Select(r => r.Id)));
    Ids(bindings.Select(r => r.Id)); Ids(overrides.Select(r => r.Id)); Ids(sessions.Select(r => r.Id));
    foreach (var book in books) {
      // A book must belong to this organization or to the shared system organization.
      if (book.OrganizationId != organizationId && book.OrganizationId != SystemOrganization)
        throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Text(book.Name, book.Edition, book.Citation, book.Era, book.Jurisdiction, book.AspectParadigm, book.Status);
      Dates(book.EffectiveFrom, book.EffectiveTo);
    }
    foreach (var row in rules) {
      // Every system rule must name a book present in this archive.
      if (row.SystemRulebookId is not { } owner || !bookIds.Contains(owner)) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Text(row.RuleNumber, row.Name, row.TriggerType, row.ActionType, row.ConditionExpressionText);
      Dates(row.EffectiveFrom, row.EffectiveTo);
      Citation(row.PrimarySourceSectionId, row.SourceCitation, organizationId);
    }
    foreach (var row in localRows) {
      // A base id, if present, must be non-empty and priority must be non-negative. An override
      // reason must be non-blank when there is a base id and absent otherwise. A schedule id must
      // be non-empty and is allowed only on non-override rows with a schedule-scoped action.
      if (row.OrganizationId != organizationId || row.LayoutId != layoutId || row.BaseSystemRuleId == Guid.Empty ||
        row.Priority < 0 ||
        (row.BaseSystemRuleId is null ? row.OverrideReason is not null : string.IsNullOrWhiteSpace(row.OverrideReason)) ||
        row.ScheduleId is { } local &&
        (local == Guid.Empty || row.BaseSystemRuleId is not null || !NativeProductRuleManifest.ScheduleScopedAction(row.ActionType)))
        throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Text(row.RuleNumber, row.Name, row.TriggerType, row.ActionType, row.ConditionExpressionText);
      Dates(row.EffectiveFrom, row.EffectiveTo); Citation(row.PrimarySourceSectionId, row.SourceCitation, organizationId);
    }
    foreach (var binding in bindings) {
      if (binding.LayoutId != layoutId || !bookIds.Contains(binding.SystemRulebookId)) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Dates(binding.EffectiveFrom, binding.EffectiveTo);
    }
    // Every book must be bound at least once; the loop above already rejects bindings to unknown
    // books.
    if (!bookIds.SetEquals(bindings.Select(r => r.SystemRulebookId))) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    foreach (var row in overrides) {
      // Overrides need the single session row and a non-empty rule id. A layout id, if given, must
      // equal this layout, and no scoping id may be an empty GUID.
      if (sessions.Length != 1 || row.RuleId == Guid.Empty || row.LayoutId is { } redundant && redundant != layoutId ||
        new Guid?[] { row.LayoutId, row.DivisionId, row.SubdivisionId, row.DistrictId, row.CellId, row.ElementInstanceId }
          .Any(id => id is not null && id.Value == Guid.Empty)) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Dates(row.EffectiveFrom, row.EffectiveTo);
    }
    foreach (var session in sessions) {
      // The session type must equal "OrgSystem" exactly, compared case-sensitively.
      if (session.OrganizationId != organizationId || session.SessionType != "OrgSystem") throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      Text(session.Name);
    }
    // The digest covers the encoded source bytes. Sorting by id, and bindings by Order then book
    // then id, makes the catalog independent of file enumeration order.
    var catalog = new NativeRulebookCatalog(organizationId, layoutId, NativeRulebookSource.Hash(source), manifest,
      [.. books.OrderBy(r => r.Id)], [.. rules.OrderBy(r => r.Id)],
      [.. bindings.OrderBy(r => r.Order).ThenBy(r => r.SystemRulebookId).ThenBy(r => r.Id)], [.. overrides.OrderBy(r => r.Id)],
      sessions, [.. localRows.OrderBy(r => r.Id)]);
    // Product validation returns an error code, or null when the catalog passes.
    if (!embedded && NativeProductRuleManifest.Validate(catalog) is { } productError)
      throw NativeRulebookSource.Invalid(productError);
    return catalog;
  }

  /// <summary>
  /// Property names are camelCase and unknown members fail. The depth cap matches the one used for
  /// JsonDocument parsing.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new() {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    MaxDepth = 32
  };
  private static readonly Guid SystemOrganization = new("00000000-0000-0000-0000-000000000001");
  /// <summary>
  /// Parses, rejects duplicate property names and oversized documents, then deserializes. A null
  /// result, or any JSON, format or overflow exception, becomes a malformed error.
  /// </summary>
  private static T Read<T>(ReadOnlyMemory<byte> bytes) {
    try {
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
      var count = 0; Unique(document.RootElement, ref count);
      return JsonSerializer.Deserialize<T>(document.RootElement, Json) ??
        throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    } catch (Exception error) when (error is JsonException or FormatException or OverflowException)
    { throw new InvalidDataException("native_rulebook_malformed", error); }
  }
  /// <summary>
  /// Checks shape and length on a lightweight parse before typed deserialization, so an oversized
  /// array fails before any rows are bound. A valid array is then parsed again by Read.
  /// </summary>
  private static ImmutableArray<T> Rows<T>(ReadOnlyMemory<byte> bytes, int maximum) {
    try {
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
      if (document.RootElement.ValueKind != JsonValueKind.Array) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      if (document.RootElement.GetArrayLength() > maximum)
        throw NativeRulebookSource.Invalid(maximum == 1 ? "native_rulebook_malformed" : "native_rulebook_size_limit");
      foreach (var row in document.RootElement.EnumerateArray())
        if (row.ValueKind != JsonValueKind.Object) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    } catch (JsonException error) { throw new InvalidDataException("native_rulebook_malformed", error); }
    return Read<ImmutableArray<T>>(bytes);
  }
  /// <summary>
  /// Both versions must be positive int32 numbers. Example: schemaVersion 3 or ruleEngineMinVersion
  /// 19 is unsupported, while 0, 2.5 or a string is malformed.
  /// </summary>
  private static void Version(ReadOnlyMemory<byte> bytes) {
    try {
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
      var count = 0; Unique(document.RootElement, ref count);
      var root = document.RootElement;
      int schema = 0, engine = 0;
      if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schemaVersion", out var schemaElement) ||
        !root.TryGetProperty("ruleEngineMinVersion", out var engineElement) ||
        schemaElement.ValueKind != JsonValueKind.Number || engineElement.ValueKind != JsonValueKind.Number ||
        !schemaElement.TryGetInt32(out schema) || !engineElement.TryGetInt32(out engine) ||
        schema <= 0 || engine <= 0) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
      if (schema > 2 || engine > 18)
        throw NativeRulebookSource.Invalid("native_rulebook_unsupported");
    } catch (JsonException error) { throw new InvalidDataException("native_rulebook_malformed", error); }
  }
  /// <summary>
  /// Counts every node, scalars included, across the whole document, capped at 1,048,576. Names are
  /// compared ordinally, so "id" and "Id" are distinct properties.
  /// </summary>
  private static void Unique(JsonElement row, ref int count) {
    if (++count > 1048576) throw NativeRulebookSource.Invalid("native_rulebook_size_limit");
    if (row.ValueKind == JsonValueKind.Object) {
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in row.EnumerateObject()) {
        if (!names.Add(property.Name)) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
        Unique(property.Value, ref count);
      }
    } else if (row.ValueKind == JsonValueKind.Array)
      foreach (var value in row.EnumerateArray()) Unique(value, ref count);
  }
  /// <summary>
  /// The file name must be the row's id in lowercase hyphenated "D" form plus ".json". Example:
  /// rules/system_rules/{id}.json, so an uppercase or braced GUID name fails.
  /// </summary>
  private static void Path(string path, string prefix, Guid id) {
    if (id == Guid.Empty || path != prefix + id.ToString("D") + ".json") throw NativeRulebookSource.Invalid("native_rulebook_malformed");
  }
  /// <summary>
  /// Rejects empty and repeated ids and returns the set for membership checks.
  /// </summary>
  private static HashSet<Guid> Ids(IEnumerable<Guid> values) {
    var identities = new HashSet<Guid>();
    foreach (var value in values) if (value == Guid.Empty || !identities.Add(value))
        throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    return identities;
  }
  /// <summary>
  /// Only null is rejected; empty and whitespace strings pass.
  /// </summary>
  private static void Text(params string[] values) {
    if (values.Any(value => value is null)) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
  }
  /// <summary>
  /// A section id may be null but not empty. A citation's section id must equal it, so two nulls
  /// match.
  /// </summary>
  private static void Citation(Guid? sectionId, NativeRuleSourceCitation? source, Guid organizationId) {
    if (sectionId == Guid.Empty) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    if (source is null) return;
    // The document id must be non-empty. Section and document owners must each be this
    // organization or the system organization.
    if (source.SectionId != sectionId || source.DocumentId == Guid.Empty ||
      source.SectionOrganizationId != organizationId && source.SectionOrganizationId != SystemOrganization ||
      source.DocumentOrganizationId != organizationId && source.DocumentOrganizationId != SystemOrganization)
      throw NativeRulebookSource.Invalid("native_rulebook_malformed");
    Text(source.DocumentTitle, source.SectionNumber, source.Heading, source.SourceUrl, source.Jurisdiction);
  }
  /// <summary>
  /// Either bound may be open, and equal dates are allowed.
  /// </summary>
  private static void Dates(DateOnly? from, DateOnly? to) {
    if (from is { } left && to is { } right && right < left) throw NativeRulebookSource.Invalid("native_rulebook_malformed");
  }
  /// <summary>
  /// System rows need a non-empty book and no base. Layout-local rows have neither book nor base.
  /// Overrides need a non-empty base and either no book when orphaned or a non-empty book when not;
  /// any other origin is invalid.
  /// </summary>
  internal static bool ValidOrigin(string origin, Guid? bookId, Guid? baseRuleId, bool orphan) => origin switch {
    "System" => bookId is { } book && book != Guid.Empty && baseRuleId is null && !orphan,
    "LayoutLocal" => bookId is null && baseRuleId is null && !orphan,
    "LayoutOverride" => baseRuleId is { } baseId && baseId != Guid.Empty &&
      (orphan ? bookId is null : bookId is { } book && book != Guid.Empty),
    _ => false
  };
  /// <summary>
  /// Null book ids are dropped and repeats collapse, so each book appears once.
  /// </summary>
  internal Guid[] DeclaredBookIds(Func<NativeRule, bool> family) =>
    DeclaredRules.Where(family).Select(r => r.SystemRulebookId).OfType<Guid>().Distinct().ToArray();
}
