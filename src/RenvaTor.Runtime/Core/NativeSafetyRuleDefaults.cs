/*
 * Reads one embedded JSON template of safety rules, checks its shape and each rule's parameters
 * strictly, and caches the result under a lock on first use. Compile turns the cached template
 * into in-memory rule files for one organization and layout and passes them to
 * NativeRulebookCatalog.ReadEmbedded. Six hooks each pair a trigger with an action prefix and verb
 * and carry a parameter compiler. Load and the hook compilers call the same TryRead parsers, so
 * parameters are held to one schema at load time and at hook compilation. Most compilers only
 * validate; the braking ones also write their limits into the expression context.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

// Loads, verifies, and compiles immutable safety rules for a concrete layout.
internal static class NativeSafetyRuleDefaults
{
  /// <summary>
  /// Identifier handed to every NativeOperatingRuleSource built by Source.
  /// </summary>
  internal const string SourceId = "default";
  /// <summary>
  /// Each action below is paired with exactly one trigger in Load's switch; any other trigger and
  /// action combination makes the template fail to load.
  /// </summary>
  internal const string StopClassifyAction = "safety.stop.classify";
  internal const string NoticeAnnounceAction = "safety.notice.announce";
  internal const string BrakingRequireAction = "safety.braking.require";
  internal const string BrakingUseAction = "safety.braking.use";
  internal const string StopTrigger = "BeforeSafetyStop";
  internal const string NoticeTrigger = "BeforeOperatorNotice";
  internal const string BrakingCaptureTrigger = "BeforeBrakingCaptureComplete";
  internal const string BrakingUseTrigger = "BeforeMeasuredBrakingUse";
  internal const string LeaseTermsAction = "safety.lease.terms";
  internal const string LeaseTrigger = "BeforeControlLeaseIssued";
  internal const string DirectionAllowAction = "safety.direction.allow";
  internal const string DirectionTrigger = "BeforeDirectionChange";
  /// <summary>
  /// Single error code for every template defect, so callers cannot tell which check failed.
  /// </summary>
  private const string Invalid = "safety_rule_default_invalid";
  /// <summary>
  /// Serializer settings for the generated rule files: camelCase names, and null members are left
  /// out of the JSON.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  /// <summary>
  /// Guards the one-time template load so concurrent first callers parse it only once.
  /// </summary>
  private static readonly object gate = new();
  /// <summary>
  /// Stays null until a load succeeds; a load that throws leaves it null, so the next call tries
  /// again.
  /// </summary>
  private static Template? loaded;

  /// <summary>
  /// The prefix is the action up to and including its last dot: "safety.stop.classify" has its last
  /// dot at index 11, so the slice [..12] gives "safety.stop." and the verb list holds "classify".
  /// </summary>
  internal static NativeOperatingRuleHook StopHook { get; } =
    new(
      StopClassifyAction[..(StopClassifyAction.LastIndexOf('.') + 1)],
      StopTrigger,
      ["classify"],
      "safety_stop_rule_",
      CompileStopParameters
    );

  internal static NativeOperatingRuleHook NoticeHook { get; } =
    new(
      NoticeAnnounceAction[..(NoticeAnnounceAction.LastIndexOf('.') + 1)],
      NoticeTrigger,
      ["announce"],
      "safety_notice_rule_",
      CompileNoticeParameters
    );

  internal static NativeOperatingRuleHook BrakingCaptureHook { get; } =
    new(
      BrakingRequireAction[..(BrakingRequireAction.LastIndexOf('.') + 1)],
      BrakingCaptureTrigger,
      ["require"],
      "braking_capture_rule_",
      CompileBrakingCaptureParameters
    );

  internal static NativeOperatingRuleHook BrakingUseHook { get; } =
    new(
      BrakingUseAction[..(BrakingUseAction.LastIndexOf('.') + 1)],
      BrakingUseTrigger,
      ["use"],
      "braking_use_rule_",
      CompileBrakingUseParameters
    );

  internal static NativeOperatingRuleHook LeaseHook { get; } =
    new(
      LeaseTermsAction[..(LeaseTermsAction.LastIndexOf('.') + 1)],
      LeaseTrigger,
      ["terms"],
      "safety_lease_rule_",
      CompileLeaseParameters
    );

  internal static NativeOperatingRuleHook DirectionHook { get; } =
    new(
      DirectionAllowAction[..(DirectionAllowAction.LastIndexOf('.') + 1)],
      DirectionTrigger,
      ["allow"],
      "safety_direction_rule_",
      CompileDirectionParameters
    );

  /// <summary>
  /// Each of these triggers Load, so the first read can throw InvalidDataException if the embedded
  /// template is missing or malformed.
  /// </summary>
  internal static int Version => Load().Version;
  internal static string TemplateSha256 => Load().Sha256;
  internal static Guid BookId => Load().BookId;

  /// <summary>
  /// Builds the rule files in memory instead of reading them from disk, then has the catalog read
  /// them as embedded content.
  /// </summary>
  internal static NativeRulebookCatalog Compile(Guid organizationId, Guid layoutId)
  {
    // Loading happens before the scope check, so a broken template is reported ahead of empty ids.
    var template = Load();
    // Both ids must be real Guids; the empty Guid for either one is refused.
    if (organizationId == Guid.Empty || layoutId == Guid.Empty)
    {
      throw new InvalidDataException("safety_rule_scope_changed");
    }

    var book = new NativeRulebook(
      template.BookId,
      new Guid("00000000-0000-0000-0000-000000000001"),
      template.BookName,
      template.Edition,
      template.Citation,
      template.Era,
      template.Jurisdiction,
      template.AspectParadigm,
      template.EffectiveFrom,
      null,
      template.Status
    );
    // Every rule row is attached to the template's book id, so all rules land in the single
    // rulebook written below.
    var rules = template.Rules.Select(row => new NativeRule(
      row.Id,
      template.BookId,
      row.RuleNumber,
      row.Name,
      row.Description,
      row.TriggerType,
      row.ActionType,
      null,
      null,
      row.Priority,
      row.IsActive,
      row.Condition,
      row.ActionParamsJson,
      null,
      null,
      null
    )).ToArray();
    // Binds the template's book to the caller's layout; the layout id is the only per-call value
    // in the binding.
    var binding = new NativeRuleBinding(
      template.BindingId,
      layoutId,
      template.BookId,
      0,
      null,
      null,
      null
    );
    // The session belongs to the caller's organization and reuses the template's generation time.
    var session = new NativeRuleSession(
      template.SessionId,
      organizationId,
      "OrgSystem",
      "RenvaTor house safety rules",
      template.GeneratedAt
    );
    // Paths use ordinal comparison, and Dictionary.Add throws on a repeated path; rule ids are
    // made unique in Load, so the per-rule paths never collide.
    var files = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
    // Serializes straight to UTF-8 bytes with the shared options, so null members are left out of
    // each file.
    void Put<T>(string path, T value) => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    // The rule count in the manifest comes from the rules array, so it always equals the number of
    // per-rule files written.
    Put("rules/manifest.json", new NativeRuleManifest(
      1,
      template.GeneratedAt,
      1, 1, rules.Length, 1, 0, true, null
    ));
    // The "D" format gives the hyphenated Guid form without braces, which sets the file name.
    Put($"rules/system_rulebooks/{template.BookId:D}.json", book);
    foreach (var rule in rules)
    {
      Put($"rules/system_rules/{rule.Id:D}.json", rule);
    }
    Put("rules/layout_bindings.json", new[] { binding });
    Put("rules/operating_sessions.json", new[] { session });
    // An empty overrides file is still written.
    Put("rules/overrides.json", Array.Empty<NativeRuleOverride>());
    return NativeRulebookCatalog.ReadEmbedded(organizationId, layoutId, files);
  }

  /// <summary>
  /// Wraps a compiled catalog as a rule source under SourceId, with optional overrides layered on
  /// top.
  /// </summary>
  internal static NativeOperatingRuleSource Source(
    NativeRulebookCatalog catalog,
    IEnumerable<NativeRuleOverride>? overlayOverrides = null
  ) => new(SourceId, catalog, overlayOverrides);

  /// <summary>
  /// Strict parser: stopKind and reason are required, lostPosition is optional and defaults to
  /// false, and any other key fails.
  /// </summary>
  internal static bool TryReadStopParameters(
    string json, out string kind, out bool lostPosition, out string reason)
  {
    // Outputs are reset first so callers never see partial values after a false return.
    kind = ""; lostPosition = false; reason = "";
    if (!TryObject(json, out var root)) return false;
    string? k = null; string? r = null;
    var lost = false;
    // On a repeated key Properties yields nothing, so stopKind and reason stay unset and the
    // method returns false.
    foreach (var property in Properties(root, out var duplicate))
    {
      if (duplicate) return false;
      switch (property.Name)
      {
        case "stopKind":
          // Only "service" and "emergency" pass; other strings, and strings Text refuses, reject
          // the whole object.
          if (!Text(property.Value, out k) || k is not ("service" or "emergency")) return false;
          break;
        case "reason":
          if (!Text(property.Value, out r)) return false;
          break;
        case "lostPosition":
          // Only JSON true or false is taken; strings such as "true" and numbers are refused.
          if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
          lost = property.Value.GetBoolean();
          break;
        default:
          return false;
      }
    }
    // Required values are checked after the loop, because key order in the object is free.
    if (k is null || r is null) return false;
    (kind, lostPosition, reason) = (k, lost, r);
    return true;
  }

  /// <summary>
  /// All three keys are required: two booleans and a severity of "alert" or "notice"; nullable
  /// locals record which ones were seen.
  /// </summary>
  internal static bool TryReadNoticeParameters(
    string json, out bool throttle, out bool dispatcher, out string severity)
  {
    throttle = false; dispatcher = false; severity = "";
    if (!TryObject(json, out var root)) return false;
    bool? t = null, d = null;
    string? s = null;
    foreach (var property in Properties(root, out var duplicate))
    {
      if (duplicate) return false;
      if (property.Name is "throttle" or "dispatcher")
      {
        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        if (property.Name == "throttle") t = property.Value.GetBoolean(); else d = property.Value.GetBoolean();
      }
      else if (property.Name == "severity")
      {
        if (!Text(property.Value, out s) || s is not ("alert" or "notice")) return false;
      }
      else return false;
    }
    // As in the stop parser, a repeated key leaves these unset, so it also ends here with false.
    if (t is null || d is null || s is null) return false;
    (throttle, dispatcher, severity) = (t.Value, d.Value, s);
    return true;
  }

  /// <summary>
  /// Parses braking limits for either root; the root string picks which numeric keys are allowed,
  /// and reason is the only required key.
  /// </summary>
  internal static bool TryReadBrakingParameters(
    string json, string root, out string reason,
    out IReadOnlyList<KeyValuePair<string, decimal>> limits)
  {
    reason = "";
    limits = Array.Empty<KeyValuePair<string, decimal>>();
    if (!TryObject(json, out var element)) return false;
    string? refusal = null;
    var parsed = new List<KeyValuePair<string, decimal>>();
    // "capture" allows the two ratio limits, and any other root allows only maximumAgeDays; a
    // ratio key under "braking" fails.
    string[] allowed = root == "capture"
      ? ["shortestCredibleRatio", "longestCredibleRatio"]
      : ["maximumAgeDays"];
    foreach (var property in Properties(element, out var duplicate))
    {
      if (duplicate) return false;
      // outcome is optional, but if present it must be exactly "refuse".
      if (property.Name == "outcome")
      { if (!Text(property.Value, out var outcome) || outcome != "refuse") return false; }
      else if (property.Name == "reason")
      { if (!Text(property.Value, out refusal)) return false; }
      else if (!allowed.Contains(property.Name, StringComparer.Ordinal)) return false;
      else if (property.Value.ValueKind != JsonValueKind.Number ||
        !property.Value.TryGetDecimal(out var value) || value < 0m || value > 1000000m)
        return false;
      else parsed.Add(new(property.Name, value));
    }
    // The limit list may be empty; only the reason is required. Limits keep their order in the
    // JSON.
    if (refusal is null) return false;
    reason = refusal;
    limits = parsed;
    return true;
  }

  /// <summary>
  /// Refuses rows with a non-blank applies-to scope or parameters the stop parser rejects.
  /// </summary>
  private static NativeOperatingRuleParameterCompilation CompileStopParameters(NativeRule? row)
  {
    if (row is null || !string.IsNullOrWhiteSpace(row.AppliesToJson) ||
        !TryReadStopParameters(row.ActionParamsJson, out _, out _, out _))
    {
      return NativeOperatingRuleParameterCompilation.Refuse(StopHook.Reason("parameters_unsupported"));
    }
    // Valid stop parameters change nothing: the bound transform returns the context unchanged.
    return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
  }

  private static NativeOperatingRuleParameterCompilation CompileNoticeParameters(NativeRule? row)
  {
    if (row is null || !string.IsNullOrWhiteSpace(row.AppliesToJson) ||
        !TryReadNoticeParameters(row.ActionParamsJson, out _, out _, out _))
    {
      return NativeOperatingRuleParameterCompilation.Refuse(NoticeHook.Reason("parameters_unsupported"));
    }
    return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
  }

  /// <summary>
  /// Both allowed and reason are required; reason must pass Text.
  /// </summary>
  internal static bool TryReadDirectionParameters(string json, out bool allowed, out string reason)
  {
    allowed = false;
    reason = "";
    if (!TryObject(json, out var root)) return false;
    bool? value = null;
    string? refusal = null;
    foreach (var property in Properties(root, out var duplicate))
    {
      if (duplicate) return false;
      switch (property.Name)
      {
        // The when guards send a wrong value kind, or a reason that Text refuses, to the default
        // branch, which rejects the object.
        case "allowed" when property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False:
          value = property.Value.GetBoolean();
          break;
        case "reason" when Text(property.Value, out refusal):
          break;
        default:
          return false;
      }
    }
    if (value is null || refusal is null) return false;
    allowed = value.Value;
    reason = refusal;
    return true;
  }

  private static NativeOperatingRuleParameterCompilation CompileDirectionParameters(NativeRule? row)
  {
    if (row is null || !string.IsNullOrWhiteSpace(row.AppliesToJson) ||
        !TryReadDirectionParameters(row.ActionParamsJson, out _, out _))
    {
      return NativeOperatingRuleParameterCompilation.Refuse(DirectionHook.Reason("parameters_unsupported"));
    }
    return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
  }

  /// <summary>
  /// Turns the lease compiler's InvalidDataException into null; other exception types still
  /// propagate.
  /// </summary>
  internal static NativeControlLeaseParameters? TryReadLeaseParameters(string json)
  {
    try { return NativeControlLeaseParameterCompiler.Read(json); }
    catch (InvalidDataException) { return null; }
  }

  /// <summary>
  /// Unlike the other hooks, a lease refusal uses a fixed code rather than a hook reason.
  /// </summary>
  private static NativeOperatingRuleParameterCompilation CompileLeaseParameters(NativeRule? row)
  {
    if (row is null || !string.IsNullOrWhiteSpace(row.AppliesToJson) ||
        TryReadLeaseParameters(row.ActionParamsJson) is null)
      return NativeOperatingRuleParameterCompilation.Refuse("safety_lease_rule_parameters_invalid");
    // The condition expression goes through its own admission check; a non-null result is the
    // refusal code passed on unchanged.
    var expression = AutomationAuthoringAdmission.ControlLeaseConditionRefusal(row.ConditionExpressionText);
    if (expression is not null)
      return NativeOperatingRuleParameterCompilation.Refuse(expression);
    return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
  }

  /// <summary>
  /// The capture hook reads its limits from and writes them to the "capture" root.
  /// </summary>
  private static NativeOperatingRuleParameterCompilation CompileBrakingCaptureParameters(NativeRule? row) =>
    CompileBrakingParameters(row, "capture", BrakingCaptureHook);

  /// <summary>
  /// The use hook uses the "braking" root, which allows only maximumAgeDays.
  /// </summary>
  private static NativeOperatingRuleParameterCompilation CompileBrakingUseParameters(NativeRule? row) =>
    CompileBrakingParameters(row, "braking", BrakingUseHook);

  /// <summary>
  /// Validation happens once, here; the returned transform only applies the already parsed limits
  /// to each evaluation context.
  /// </summary>
  private static NativeOperatingRuleParameterCompilation CompileBrakingParameters(
    NativeRule? row, string root, NativeOperatingRuleHook hook)
  {
    if (row is null || !string.IsNullOrWhiteSpace(row.AppliesToJson) ||
        !TryReadBrakingParameters(row.ActionParamsJson, root, out _, out var limits))
    {
      return NativeOperatingRuleParameterCompilation.Refuse(hook.Reason("parameters_unsupported"));
    }
    // Copied to an array so the closure holds a fixed snapshot of the limits.
    var bound = limits.ToArray();
    return NativeOperatingRuleParameterCompilation.Bound(new(context =>
    {
      // The context must be a record with a record-valued field named after the root; otherwise
      // evaluation fails with an invalid-value error.
      if (context.Roots.Kind != NativeRuleExpressionValueKind.Record ||
        !context.Roots.Fields.TryGetValue(root, out var existing) ||
        existing.Kind != NativeRuleExpressionValueKind.Record)
        throw NativeRuleExpressionValue.Invalid();
      // Field names are matched case-insensitively, so a limit replaces an existing field that
      // differs only in case. Existing fields that differ only in case would make ToDictionary
      // throw.
      var fields = existing.Fields.ToDictionary(
        field => field.Key, field => field.Value, StringComparer.OrdinalIgnoreCase);
      // Template limits override context values: a context maximumAgeDays of 90 with a bound limit
      // of 30 evaluates as 30.
      foreach (var limit in bound)
        fields[limit.Key] = NativeRuleExpressionValue.Number(limit.Value);
      // Passes one rebuilt root record, carrying the original fields plus the overridden limits,
      // under the same root name.
      return context.WithRoots([new(root, NativeRuleExpressionValue.Record(fields))]);
    }));
  }

  /// <summary>
  /// Parses a string and succeeds only when its top-level value is an object.
  /// </summary>
  private static bool TryObject(string json, out JsonElement root)
  {
    root = default;
    // Null, empty or whitespace-only input fails before parsing.
    if (string.IsNullOrWhiteSpace(json)) return false;
    try
    {
      // Nesting deeper than 8 levels makes Parse throw a JsonException, which counts as failure.
      using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
      if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
      // Clone is required because the document is disposed when this block ends, and uncloned
      // elements would no longer be readable.
      root = document.RootElement.Clone();
      return true;
    }
    catch (JsonException)
    {
      return false;
    }
  }

  /// <summary>
  /// Collects an object's properties and reports whether a name repeats; names are compared
  /// ordinally, so "reason" and "Reason" count as different.
  /// </summary>
  private static IEnumerable<JsonProperty> Properties(
    JsonElement root, out bool duplicate)
  {
    var names = new HashSet<string>(StringComparer.Ordinal);
    var values = new List<JsonProperty>();
    duplicate = false;
    foreach (var property in root.EnumerateObject())
    {
      // On the first repeated name, it stops and returns an empty sequence with the flag set.
      if (!names.Add(property.Name))
      {
        duplicate = true;
        return Array.Empty<JsonProperty>();
      }
      values.Add(property);
    }
    return values;
  }

  /// <summary>
  /// Accepts a non-empty string of up to 4096 characters with no leading or trailing whitespace and
  /// no control characters.
  /// </summary>
  private static bool Text(JsonElement value, out string text)
  {
    text = null!;
    // For example " stop" fails because Trim changes it, and a string holding a tab or newline
    // fails the control-character test.
    if (value.ValueKind != JsonValueKind.String ||
        value.GetString() is not { } source ||
        source.Length is 0 or > 4096 ||
        source != source.Trim() ||
        source.Any(char.IsControl)) return false;
    text = source;
    return true;
  }

  /// <summary>
  /// Loads and checks the template once under the lock; every member that needs template data goes
  /// through here.
  /// </summary>
  private static Template Load()
  {
    lock (gate)
    {
      if (loaded is not null) return loaded;
      var assembly = typeof(NativeSafetyRuleDefaults).Assembly;
      string? resourceName = null;
      // Picks the first resource whose name ends with the expected suffix, so the assembly's
      // namespace prefix does not matter.
      foreach (var name in assembly.GetManifestResourceNames())
      {
        if (name.EndsWith(".Rules.NativeSafetyRuleDefaults.json", StringComparison.Ordinal))
        {
          resourceName = name;
          break;
        }
      }
      if (resourceName is null) throw new InvalidDataException(Invalid);
      using var stream = assembly.GetManifestResourceStream(resourceName) ??
        throw new InvalidDataException(Invalid);
      // The size must be from 1 to 65536 bytes before a buffer is allocated.
      if (stream.Length is <= 0 or > 65536) throw new InvalidDataException(Invalid);
      var bytes = new byte[stream.Length];
      // ReadExactly fills the whole buffer or throws, so the hash below covers the full resource.
      stream.ReadExactly(bytes);
      using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
      // Repeated names at any depth are refused up front, since ExpectKeys and TryGetProperty
      // below expect each name once.
      Unique(document.RootElement);
      var root = document.RootElement;
      // ExpectKeys requires exactly this key set, so both a missing key and an extra key fail.
      ExpectKeys(root, "version", "bookId", "bindingId", "sessionId", "generatedAt", "book", "rules");
      var book = RequiredObject(root, "book");
      ExpectKeys(book, "name", "edition", "citation", "era", "jurisdiction",
        "aspectParadigm", "effectiveFrom", "status");
      // The rules array must hold between 1 and 4096 entries.
      if (!root.TryGetProperty("rules", out var rulesElement) ||
          rulesElement.ValueKind != JsonValueKind.Array ||
          rulesElement.GetArrayLength() is < 1 or > 4096)
        throw new InvalidDataException(Invalid);
      var list = new List<RuleTemplate>();
      var ids = new HashSet<Guid>();
      // Rule numbers must be unique under ordinal comparison, so "R1" and "r1" are different
      // numbers.
      var numbers = new HashSet<string>(StringComparer.Ordinal);
      foreach (var element in rulesElement.EnumerateArray())
      {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException(Invalid);
        ExpectKeys(element, "id", "ruleNumber", "name", "description", "triggerType",
          "actionType", "priority", "isActive", "conditionExpressionText", "actionParams");
        var trigger = RequiredText(element, "triggerType");
        var action = RequiredText(element, "actionType");
        var actionParams = RequiredObject(element, "actionParams");
        var json = actionParams.GetRawText();
        // The trigger picks the parser, and the action must match that trigger; a known trigger
        // with any other action falls through to false.
        var supported = trigger switch
        {
          StopTrigger when action is StopClassifyAction =>
            TryReadStopParameters(json, out _, out _, out _),
          NoticeTrigger when action is NoticeAnnounceAction =>
            TryReadNoticeParameters(json, out _, out _, out _),
          BrakingCaptureTrigger when action is BrakingRequireAction =>
            TryReadBrakingParameters(json, "capture", out _, out _),
          BrakingUseTrigger when action is BrakingUseAction =>
            TryReadBrakingParameters(json, "braking", out _, out _),
          DirectionTrigger when action is DirectionAllowAction =>
            TryReadDirectionParameters(json, out _, out _),
          LeaseTrigger when action is LeaseTermsAction =>
            TryReadLeaseParameters(json) is not null &&
            AutomationAuthoringAdmission.ControlLeaseConditionRefusal(
              RequiredText(element, "conditionExpressionText")) is null,
          _ => false,
        };
        if (!supported) throw new InvalidDataException(Invalid);
        var condition = RequiredText(element, "conditionExpressionText");
        // Every condition, lease or not, must compile to an expression.
        if (NativeRuleExpression.Compile(condition).Expression is null) throw new InvalidDataException(Invalid);
        var id = RequiredId(element, "id");
        var ruleNumber = RequiredText(element, "ruleNumber");
        // A repeated id or rule number rejects the whole template, not just the later row.
        if (!ids.Add(id) || !numbers.Add(ruleNumber)) throw new InvalidDataException(Invalid);
        list.Add(new RuleTemplate(id, ruleNumber, RequiredText(element, "name"),
          RequiredText(element, "description"), trigger, action,
          RequiredPriority(element, "priority"), RequiredBool(element, "isActive"), condition, json));
      }
      var version = RequiredInt(root, "version");
      // The hash covers the raw resource bytes, so a whitespace-only edit changes it even when the
      // parsed content is the same.
      var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
      var bookId = RequiredId(root, "bookId");
      var bindingId = RequiredId(root, "bindingId");
      var sessionId = RequiredId(root, "sessionId");
      var generatedAt = RequiredDateTime(root, "generatedAt");
      var bookName = RequiredText(book, "name");
      var edition = RequiredText(book, "edition");
      var citation = RequiredText(book, "citation");
      var era = RequiredText(book, "era");
      var jurisdiction = RequiredText(book, "jurisdiction");
      var paradigm = RequiredText(book, "aspectParadigm");
      // effectiveFrom is parsed with the invariant culture, so reading it does not depend on the
      // machine's locale.
      if (!DateOnly.TryParse(RequiredText(book, "effectiveFrom"), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var effective))
        throw new InvalidDataException(Invalid);
      // Only a fully checked template is cached; any throw above leaves the cache empty.
      loaded = new Template(version, sha256, bookId, bindingId, sessionId, generatedAt,
        bookName, edition, citation, era, jurisdiction, paradigm, effective,
        RequiredText(book, "status"), [.. list]);
      return loaded;
    }
  }

  /// <summary>
  /// Recursively walks objects and arrays and throws on the first repeated property name in any
  /// object.
  /// </summary>
  private static void Unique(JsonElement row)
  {
    if (row.ValueKind == JsonValueKind.Object)
    {
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in row.EnumerateObject())
      {
        if (!names.Add(property.Name)) throw new InvalidDataException(Invalid);
        Unique(property.Value);
      }
    }
    else if (row.ValueKind == JsonValueKind.Array)
    {
      foreach (var item in row.EnumerateArray()) Unique(item);
    }
  }

  /// <summary>
  /// Requires the object to have exactly the given keys: each property must remove a listed name,
  /// and none may be left over.
  /// </summary>
  private static void ExpectKeys(JsonElement root, params string[] keys)
  {
    if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException(Invalid);
    var expected = new HashSet<string>(keys, StringComparer.Ordinal);
    foreach (var property in root.EnumerateObject())
      if (!expected.Remove(property.Name)) throw new InvalidDataException(Invalid);
    if (expected.Count != 0) throw new InvalidDataException(Invalid);
  }

  private static JsonElement RequiredObject(JsonElement root, string name) =>
    root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
      ? value : throw new InvalidDataException(Invalid);

  /// <summary>
  /// Looser than Text: it rejects only missing, non-string or whitespace-only values, so padding
  /// and control characters pass.
  /// </summary>
  private static string RequiredText(JsonElement root, string name) =>
    root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
      !string.IsNullOrWhiteSpace(value.GetString())
      ? value.GetString()! : throw new InvalidDataException(Invalid);

  /// <summary>
  /// Must be a positive 32-bit integer; 0, negatives and 1.5 all fail.
  /// </summary>
  private static int RequiredInt(JsonElement root, string name) =>
    root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
      value.TryGetInt32(out var number) && number > 0
      ? number : throw new InvalidDataException(Invalid);

  /// <summary>
  /// Any 32-bit integer is accepted here, including zero and negatives.
  /// </summary>
  private static int RequiredPriority(JsonElement root, string name) =>
    root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
      value.TryGetInt32(out var number)
      ? number : throw new InvalidDataException(Invalid);

  private static bool RequiredBool(JsonElement root, string name) =>
    root.TryGetProperty(name, out var value) &&
      value.ValueKind is JsonValueKind.True or JsonValueKind.False
      ? value.GetBoolean() : throw new InvalidDataException(Invalid);

  /// <summary>
  /// The text must parse as a Guid other than the empty Guid.
  /// </summary>
  private static Guid RequiredId(JsonElement root, string name) =>
    Guid.TryParse(RequiredText(root, name), out var value) && value != Guid.Empty
      ? value : throw new InvalidDataException(Invalid);

  /// <summary>
  /// Text without an offset is taken as UTC, and text with an offset is converted, so 02:00 at
  /// +02:00 becomes 00:00 UTC; the kind is then set to Utc.
  /// </summary>
  private static DateTime RequiredDateTime(JsonElement root, string name) =>
    DateTime.TryParse(RequiredText(root, name), CultureInfo.InvariantCulture,
      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
      ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
      : throw new InvalidDataException(Invalid);

  /// <summary>
  /// One checked rule row; Condition and ActionParamsJson hold the original text as read from the
  /// resource.
  /// </summary>
  private sealed record RuleTemplate(
    Guid Id, string RuleNumber, string Name, string Description, string TriggerType,
    string ActionType, int Priority, bool IsActive, string Condition,
    string ActionParamsJson);

  /// <summary>
  /// The cached snapshot of the whole template, including the hash of its raw bytes.
  /// </summary>
  private sealed record Template(
    int Version, string Sha256, Guid BookId, Guid BindingId, Guid SessionId,
    DateTime GeneratedAt, string BookName, string Edition, string Citation,
    string Era, string Jurisdiction, string AspectParadigm, DateOnly EffectiveFrom,
    string Status, IReadOnlyList<RuleTemplate> Rules);
}
