/*
 * Builds, once and on first use, a frozen table of the product rulebooks compiled from the default
 * rule sets, and uses it to check a rulebook catalog. Validate runs a fixed sequence of
 * engine-version gates, each comparing the manifest's RuleEngineMinVersion with what the declared
 * rules and enabled overrides need. It then compares each product rulebook in the catalog, rule by
 * rule, with the expected definition for that book's edition. The first failing check returns a
 * short error code, and null means every check passed. RowsAt, MinimumForBook and BookForRule
 * answer lookups from the same table, whose earlier editions are derived from the current one when
 * it is built.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

internal static class NativeProductRuleManifest
{
  /// <summary>
  /// Fallback engine version that MinimumForBook reports for a rulebook id not in the table.
  /// </summary>
  internal const int RequiredEngineVersion = 3;

  /// <summary>
  /// Upper bound handed to editions.Check when the table is built.
  /// </summary>
  internal const int MaximumEngineVersion = 18;
  internal const int SchedulePolicyEngineVersion = 11;
  internal const int MarkerPracticeEngineVersion = 12;
  internal const int SafetyLeaseEngineVersion = 14;
  /// <summary>
  /// Owner id that every product rulebook must carry in Validate; it is also passed to each default
  /// Compile call in Build.
  /// </summary>
  private static readonly Guid SystemOrganization
    = new("00000000-0000-0000-0000-000000000001");

  /// <summary>
  /// Keyed by rulebook id. The Lazy default mode runs Build at most once across threads, and an
  /// exception thrown by Build is rethrown on later accesses too.
  /// </summary>
  private static readonly Lazy<FrozenDictionary<Guid, Descriptor>> definitions
    = new (Build);

  /// <summary>
  /// Passes each book's rule action types to the embedded edition set and keeps the set it returns;
  /// first use also forces the definitions table to be built.
  /// </summary>
  private static readonly Lazy<FrozenSet<string>> scheduleScoped
    = new (() => NativeProductBookEditions.Embedded.ScheduleScopedActions(
      definitions.Value.ToDictionary(
        row => row.Key,
        row => (IReadOnlyCollection<string>)row.Value.Rules.Values
          .Select(rule => rule.ActionType)
          .ToArray())));

  /// <summary>
  /// Gives the engine version the edition set records for the book's edition; ids outside the table
  /// get RequiredEngineVersion.
  /// </summary>
  internal static int MinimumForBook(NativeRulebook book)
    => definitions.Value.TryGetValue(book.Id, out var row)
    ? row.Editions.EngineFor(book.Edition)
    : RequiredEngineVersion;

  /// <summary>
  /// Exact ordinal string pairs; Validate requires engine 4 whenever a declared rule matches either
  /// pair.
  /// </summary>
  internal static bool CivilHook(string trigger, string action)
    => (trigger == "BeforeCivilSpeedAdmission"
      && action == "civil.limitSpeedMph")
    || (trigger == "BlockOccupancyChanged"
      && action == "EnforceSpeedLimit");

  internal static bool TurnoutSpeedHook(string trigger, string action)
    => trigger == "TurnoutPositionChanged"
    && action == "ClampMaxSpeedStep";

  /// <summary>
  /// Either trigger alone is enough; otherwise the action must belong to the control lease family
  /// or start with the direction hook's prefix, compared ordinally.
  /// </summary>
  internal static bool SafetyLeaseHook(string trigger, string action)
    => trigger == "BeforeControlLeaseIssued"
    || trigger == "BeforeDirectionChange"
    || ControlLeaseActions.Family(action)
    || action.StartsWith(
      NativeSafetyRuleDefaults.DirectionHook.ActionPrefix,
      StringComparison.Ordinal);

  /// <summary>
  /// A null action returns false without touching the set.
  /// </summary>
  internal static bool ScheduleScopedAction(string actionType)
    => actionType is not null
    && scheduleScoped.Value.Contains(actionType);

  internal static IReadOnlyCollection<string> ScheduleScopedActions
    => scheduleScoped.Value;

  internal static bool IsProductBook(Guid id)
    => definitions.Value.ContainsKey(id);

  /// <summary>
  /// Scans the current edition of every book and returns the first whose rules contain the id;
  /// earlier editions hold subsets of those rules, so they need no separate scan.
  /// </summary>
  internal static Guid? BookForRule(Guid id)
    => definitions.Value.Values
      .FirstOrDefault(row => row.Rules.ContainsKey(id))?.Book.Id;

  /// <summary>
  /// Checks run in a fixed order and the first failure wins, so the version gates are reported
  /// before any row comparison.
  /// </summary>
  internal static string? Validate(NativeRulebookCatalog catalog)
  {
    // Only rulebooks known to the table take part in the metadata and row checks below.
    var books = catalog.Rulebooks.Where(
      row => IsProductBook(row.Id)).ToArray();
    // A speed-warning rule with parameters longer than 4096 characters is rejected; a null
    // parameter string compares as false and passes.
    if (catalog.DeclaredRules.Any(
      row => NativeSpeedWarningCapability.Hook(
        row.TriggerType,
        row.ActionType)
        && row.ActionParamsJson?.Length > 4096))
      return "speed_warning_rule_parameters_too_large";
    // Takes the highest requirement over the declared rules and over enabled overrides that apply
    // to this layout (null LayoutId or a match) and target a declared rule; overrides are scored
    // with empty trigger and action, so only their expression counts. DefaultIfEmpty makes an
    // empty catalog yield 0. Example: rules scoring 0 and 9 plus an override scoring 10 give 10,
    // so a manifest declaring 9 fails.
    var speedMinimum = catalog.DeclaredRules
      .Select(
        row => NativeSpeedWarningCapability.Minimum(
          row.TriggerType,
          row.ActionType,
          row.ConditionExpressionText))
      .Concat(catalog.Overrides
        .Where(row => !row.IsDisabled
          && (row.LayoutId is null || row.LayoutId == catalog.LayoutId)
          && catalog.DeclaredRules.Any(rule => rule.Id == row.RuleId))
        .Select(
          row => NativeSpeedWarningCapability.Minimum(
            "",
            "",
            row.OverrideExpression)))
      .DefaultIfEmpty()
      .Max();
    if (catalog.Manifest.RuleEngineMinVersion < speedMinimum)
      return "speed_warning_rule_engine_required";
    // Same pattern for turnout speed, but overrides are matched against catalog.Rules and must
    // target a rule with the turnout hook, and they are scored without action parameters.
    var minimum = catalog.DeclaredRules
      .Where(row => TurnoutSpeedHook(
        row.TriggerType,
        row.ActionType))
      .Select(
        row => NativeTurnoutSpeedCapability.Minimum(
          row.ConditionExpressionText,
          row.ActionParamsJson))
      .Concat(catalog.Overrides
        .Where(row => !row.IsDisabled
          && (row.LayoutId is null || row.LayoutId == catalog.LayoutId)
          && catalog.Rules.Any(
            rule => rule.Id == row.RuleId
            && TurnoutSpeedHook(rule.TriggerType, rule.ActionType)))
        .Select(
          row => NativeTurnoutSpeedCapability.Minimum(
            row.OverrideExpression, "")))
      .DefaultIfEmpty()
      .Max();
    // The code names the feature behind the requirement: with a manifest of 5, a minimum of 7
    // gives the operating-class code, 6 the frog code, and any other value the general turnout
    // code.
    if (catalog.Manifest.RuleEngineMinVersion < minimum)
      return minimum switch
      {
        7
          => "turnout_operating_class_rule_engine_required",
        6
          => "turnout_frog_rule_engine_required",
        _
          => "turnout_speed_rule_engine_required"
      };
    // Fixed thresholds gate the next families: civil speed needs 4, schedule-scoped actions 11,
    // marker practice actions or triggers 12, safety lease hooks 14.
    if (catalog.DeclaredRules.Any(row => CivilHook(
        row.TriggerType,
        row.ActionType))
      && catalog.Manifest.RuleEngineMinVersion < 4)
      return "civil_speed_rule_engine_required";
    if (catalog.DeclaredRules.Any(row => ScheduleScopedAction(
          row.ActionType))
      && catalog.Manifest.RuleEngineMinVersion
        < SchedulePolicyEngineVersion)
      return "schedule_policy_rule_engine_required";
    if (catalog.DeclaredRules.Any(row =>
        MarkerPracticeActions.Family(row.ActionType)
        || MarkerPracticeActions.FamilyTrigger(row.TriggerType))
      && catalog.Manifest.RuleEngineMinVersion
        < MarkerPracticeEngineVersion)
      return "marker_practice_rule_engine_required";
    if (catalog.DeclaredRules.Any(
      row => SafetyLeaseHook(row.TriggerType, row.ActionType))
      && catalog.Manifest.RuleEngineMinVersion
        < SafetyLeaseEngineVersion)
      return "safety_lease_rule_engine_required";
    // Reuses minimum to hold the declared version; any declared rule or applicable enabled
    // override whose marker practice requirement exceeds it fails with the same code as the family
    // gate above.
    minimum = catalog.Manifest.RuleEngineMinVersion;
    if (catalog.DeclaredRules.Any(row => NativeMarkerPracticeCapability
          .Minimum(
            row.TriggerType,
            row.ActionType,
            row.ConditionExpressionText,
            row.ActionParamsJson) > minimum)
      || catalog.Overrides.Any(row => !row.IsDisabled
        && (row.LayoutId is null || row.LayoutId == catalog.LayoutId)
        && catalog.Rules.Any(
          rule => rule.Id == row.RuleId
          && NativeMarkerPracticeCapability.Minimum(
            rule.TriggerType,
            rule.ActionType,
            row.OverrideExpression) > minimum)))
      return "marker_practice_rule_engine_required";
    // Train reversal hooks need engine 16 and coupling proof hooks need 17.
    if (catalog.DeclaredRules.Any(row => NativeTrainReversalCapability
          .Hook(row.TriggerType, row.ActionType))
      && catalog.Manifest.RuleEngineMinVersion < 16)
      return "train_reversal_rule_engine_required";
    if (catalog.DeclaredRules.Any(row => NativeCouplingProofCapability
          .Hook(row.TriggerType, row.ActionType))
      && catalog.Manifest.RuleEngineMinVersion < 17)
      return "coupling_proof_rule_engine_required";
    // Below engine 13 any positive movement-speed requirement fails; the size of the requirement
    // is not compared.
    if (catalog.Manifest.RuleEngineMinVersion < 13
      && (catalog.DeclaredRules.Any(
        row => NativeMovementSpeedCapability.Minimum(
          row.TriggerType,
          row.ActionType,
          row.ConditionExpressionText) > 0)
      || catalog.Overrides.Any(row => !row.IsDisabled
        && (row.LayoutId is null || row.LayoutId == catalog.LayoutId)
        && catalog.Rules.Any(
          rule => rule.Id == row.RuleId
          && NativeMovementSpeedCapability.Minimum(
            rule.TriggerType,
            rule.ActionType,
            row.OverrideExpression) > 0))))
      return "movement_speed_rule_engine_required";
    // Short-circuiting keeps books.Max from running on an empty array. Product books also require
    // schema version 2.
    if (books.Length > 0
      && (catalog.Manifest.SchemaVersion != 2
        || catalog.Manifest.RuleEngineMinVersion
          < books.Max(MinimumForBook)))
      return "product_rule_source_engine_required";
    foreach (var book in books)
    {
      // Picks the descriptor for the book's edition; an unknown edition falls back to the current
      // one, whose differing Edition then fails the metadata check below.
      var expected = Expected(book);
      // Because && binds tighter than ||, the last clause fails only when the status is neither
      // Published nor Superseded.
      if (book.OrganizationId != SystemOrganization
        || book.Name != expected.Book.Name
        || book.Citation != expected.Book.Citation
        || book.EffectiveFrom != expected.Book.EffectiveFrom
        || book.EffectiveTo != expected.Book.EffectiveTo
        || book.Edition != expected.Book.Edition
        || book.Era != expected.Book.Era
        || book.Jurisdiction != expected.Book.Jurisdiction
        || book.AspectParadigm != expected.Book.AspectParadigm
        || book.Status != "Published" && book.Status != "Superseded")
        return "product_rule_source_metadata_invalid";
      // Rows are tied to a book by SystemRulebookId; their count must match the expected rules and
      // every id must be one of them.
      var rows = catalog.Rules.Where(
        row => row.SystemRulebookId == book.Id).ToArray();
      if (rows.Length != expected.Rules.Count
        || rows.Any(row => !expected.Rules.ContainsKey(row.Id)))
        return "product_rule_source_rows_incomplete";
      foreach (var row in rows)
      {
        var failure = ValidateRow(
          row,
          expected.Rules[row.Id],
          expected.Hooks);
        if (failure is not null)
          return failure;
      }
    }
    // Any rule whose id belongs to a product book must point at that book, even when the book
    // itself is absent from the catalog.
    foreach (var row in catalog.Rules)
      if (BookForRule(row.Id) is { } book
        && row.SystemRulebookId != book)
        return "product_rule_source_identity_invalid";
    // A layout amendment based on a product rule must have that base rule in the catalog under the
    // right book, and its projected row is checked against the base rule of the edition the
    // catalog selects, or the current definition when the catalog lacks the rulebook.
    foreach (var amendment in catalog.LayoutRules)
      if (amendment.BaseSystemRuleId is { } id
        && BookForRule(id) is { } book)
      {
        if (!catalog.Rules.Any(row =>
          row.Id == id && row.SystemRulebookId == book))
          return "product_rule_source_orphaned_amendment";
        var current = catalog.Rulebooks.FirstOrDefault(
          row => row.Id == book) is { } selected
          ? Expected(selected)
          : definitions.Value[book];
        if (!current.Rules.TryGetValue(id, out var original))
          return "product_rule_source_orphaned_amendment";
        var failure = ValidateRow(
          amendment.Project(book),
          original,
          current.Hooks);
        if (failure is not null)
          return failure;
      }
    // Overrides on rules of product books present in the catalog must compile when enabled and
    // carrying an expression; disabled ones are skipped.
    foreach (var @override in catalog.Overrides
      .Where(row => BookForRule(row.RuleId) is { } book
        && books.Any(item => item.Id == book)))
    {
      if (!@override.IsDisabled
        && @override.OverrideExpression is not null
        && !NativeRuleExpression.Compile(
          @override.OverrideExpression).Success)
        return "product_rule_source_expression_invalid";
    }
    return null;
  }

  /// <summary>
  /// Rule number, trigger and action must equal the expected rule. Single throws unless exactly one
  /// hook has the same trigger and declares the exact action. When that hook has a parameter
  /// compiler its result decides; otherwise AppliesToJson must be blank and parameters blank or an
  /// empty JSON object: "{}" passes, while "[]" or an object with any property fails.
  /// </summary>
  private static string? ValidateRow(
    NativeRule row,
    NativeRule expected,
    NativeOperatingRuleHook[] hooks)
  {
    if (row.RuleNumber != expected.RuleNumber
      || row.TriggerType != expected.TriggerType
      || row.ActionType != expected.ActionType)
      return "product_rule_source_hook_invalid";
    if (!NativeRuleExpression.Compile(
      row.ConditionExpressionText).Success)
      return "product_rule_source_expression_invalid";
    var hook = hooks.Single(item =>
      item.TriggerType == row.TriggerType
      && item.DeclaresExactAction(row.ActionType));
    if (hook.ParameterCompiler is { } compile)
    {
      var compiled = compile(row);
      return compiled.Binding is null || compiled.Reason is not null
        ? "product_rule_source_parameters_invalid"
        : null;
    }
    if (!string.IsNullOrWhiteSpace(row.AppliesToJson))
      return "product_rule_source_parameters_invalid";
    if (string.IsNullOrWhiteSpace(row.ActionParamsJson))
      return null;
    try
    {
      using var document = System.Text.Json.JsonDocument.Parse(
        row.ActionParamsJson);
      return document.RootElement.ValueKind
        != System.Text.Json.JsonValueKind.Object
        || document.RootElement.EnumerateObject().Any()
        ? "product_rule_source_parameters_invalid"
        : null;
    }
    catch (System.Text.Json.JsonException)
    {
      // Malformed JSON is reported as invalid parameters rather than thrown.
      return "product_rule_source_parameters_invalid";
    }
  }


  /// <summary>
  /// Holds a book with its rules keyed by id, its hooks and its edition set; Earlier maps each
  /// earlier edition name to a descriptor of that edition.
  /// </summary>
  private sealed record Descriptor(
    NativeRulebook Book,
    FrozenDictionary<Guid, NativeRule> Rules,
    NativeOperatingRuleHook[] Hooks,
    NativeProductBookEditionSet Editions)
  {
    internal FrozenDictionary<string, Descriptor> Earlier { get; init; }
      = FrozenDictionary<string, Descriptor>.Empty;
  }

  /// <summary>
  /// Each default set is compiled for the system owner and a fixed layout id and paired with its
  /// hooks. editions.Check receives each book's edition and rule texts before the table is frozen,
  /// and ToFrozenDictionary throws if two sets share a book id.
  /// </summary>
  private static FrozenDictionary<Guid, Descriptor> Build()
  {
    var layoutId = new Guid("00000000-0000-0000-0000-00000000e999");
    var editions = NativeProductBookEditions.Embedded;
    var configured = new[]
    {
      Create(NativeGroundWorkDefaults.Compile(SystemOrganization,
          layoutId),
        [NativeGroundWorkDefaults.Hook]),
      Create(NativeDirectTurnoutDefaults.Compile(SystemOrganization,
          layoutId),
        [NativeDirectTurnoutDefaults.Hook]),
      Create(NativeYardmasterBuildDefaults.Compile(SystemOrganization,
          layoutId),
        [NativeYardmasterBuildDefaults.Hook]),
      Create(NativeRouteOperatingRuleDefaults.Compile(SystemOrganization,
          layoutId),
        [NativeRouteOperatingRuleDefaults.Hook]),
      Create(NativeMovementSpeedDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeOperatingModeSpeedRules.Hook]),
      Create(NativeCivilSpeedDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeCivilSpeedRules.AdmissionHook]),
      Create(NativeCrewDutyDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeCrewDutyDefaults.Hook, NativeCrewDutyDefaults.AssignmentHook]),
      Create(NativeSafetyRuleDefaults.Compile(
          SystemOrganization,
          layoutId),
        [
          NativeSafetyRuleDefaults.StopHook,
          NativeSafetyRuleDefaults.NoticeHook,
          NativeSafetyRuleDefaults.BrakingCaptureHook,
          NativeSafetyRuleDefaults.BrakingUseHook,
          NativeSafetyRuleDefaults.LeaseHook,
          NativeSafetyRuleDefaults.DirectionHook
        ]),
      Create(NativeSchedulePolicyDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeSchedulePolicyRules.Hook]),
      Create(NativeMarkerPracticeDefaults.Compile(
          SystemOrganization,
          layoutId),
        [
          NativeMarkerPracticeRules.Hook,
          NativeMarkerPracticeRules.SearchHook
        ]),
      Create(NativeTrainReversalDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeTrainReversalRules.Hook]),
      Create(NativeCouplingProofDefaults.Compile(
          SystemOrganization,
          layoutId),
        [NativeCouplingProofRules.Hook])
    };
    editions.Check(configured.ToDictionary(
      row => row.Book.Id,
      row => (row.Book.Edition, (IReadOnlyCollection<NativeProductBookRow>)row.Rules.Values
        .Select(Text)
        .ToArray())),
      MaximumEngineVersion);
    return configured.ToFrozenDictionary(row => row.Book.Id);

    // Single throws unless the compiled catalog holds exactly one rulebook, and a book missing
    // from the edition set throws InvalidDataException.
    Descriptor Create(
      NativeRulebookCatalog rows,
      NativeOperatingRuleHook[] hooks)
    {
      var book = rows.Rulebooks.Single();
      var current = new Descriptor(
        book,
        rows.Rules.ToFrozenDictionary(row => row.Id),
        hooks,
        editions.Book(book.Id)
          ?? throw new InvalidDataException(
            "product_book_editions_invalid"));
      // Each earlier edition copies the book with that edition and its citation (falling back to
      // the current citation), keeps only the rule ids listed for it, rewrites each through
      // Published, and shares the current hooks and edition set; keys compare ordinally.
      return current with
      {
        Earlier = current.Editions.Earlier.ToFrozenDictionary(
          item => item.Edition,
          item => new Descriptor(
            book with
            {
              Edition = item.Edition,
              Citation = item.Citation ?? book.Citation
            },
            current.Rules.Where(
              pair => item.Rules.Contains(pair.Key))
              .ToFrozenDictionary(
                pair => pair.Key,
                pair => Published(item, pair.Value)),
            current.Hooks,
            current.Editions),
          StringComparer.Ordinal)
      };
    }
  }

  /// <summary>
  /// Returns the current rules when the edition matches, an earlier edition's rules when one is
  /// known, and null for an unknown book or edition.
  /// </summary>
  internal static IReadOnlyDictionary<Guid, NativeRule>? RowsAt(
    Guid book,
    string edition)
    => definitions.Value.TryGetValue(book, out var row)
    ? row.Book.Edition == edition
    ? row.Rules
    : row.Earlier.TryGetValue(edition, out var earlier)
    ? earlier.Rules
    : null
    : null;

  /// <summary>
  /// Only Name, condition and parameters are taken from the published row; every other field keeps
  /// its current value.
  /// </summary>
  private static NativeRule Published(
    NativeProductBookEdition edition,
    NativeRule rule)
  {
    var row = edition.AsPublished(Text(rule));
    return rule with
    {
      Name = row.Name,
      ConditionExpressionText = row.ConditionExpressionText,
      ActionParamsJson = row.ActionParamsJson
    };
  }

  /// <summary>
  /// Flattens a rule into the row shape the edition set compares and publishes, used by Check and
  /// Published.
  /// </summary>
  internal static NativeProductBookRow Text(NativeRule rule)
    => new (rule.Id,
      rule.RuleNumber,
      rule.Name,
      rule.Description,
      rule.TriggerType,
      rule.ActionType,
      rule.EffectiveFrom,
      rule.EffectiveTo,
      rule.Priority,
      rule.IsActive,
      rule.ConditionExpressionText,
      rule.ActionParamsJson,
      rule.AppliesToJson,
      rule.PrimarySourceSectionId);

  /// <summary>
  /// Indexing throws KeyNotFoundException for a book id outside the table; Validate passes only
  /// books that IsProductBook or BookForRule found in it.
  /// </summary>
  private static Descriptor Expected(NativeRulebook book)
    => definitions.Value[book.Id] is var current
    && current.Earlier.TryGetValue(book.Edition, out var earlier)
    ? earlier
    : current;
}
