using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The answers of the <c>ClearSignalAction</c> marker condition test, loaded from an embedded rules table, so a marker
/// object's condition is told in the simulation language.
/// <para>
/// A condition that holds or fails is answered by the table, and a condition that cannot be told leaves the decision to
/// the table's row for that marker type, or to its default row.
/// </para>
/// </summary>
internal static class NativeMarkerConditionRules
{
  private const int MaximumBytes = 16384;

  /// <summary>Whether the given rules document is valid and would load.</summary>
  internal static bool Admits(string json)
  {
    // Only invalid-data and JSON errors count as rejection; any other exception still propagates
    // to the caller.
    try
    {
      Load(System.Text.Encoding.UTF8.GetBytes(json));
      return true;
    }
    catch (Exception rejection) when (
      rejection is System.IO.InvalidDataException or JsonException)
    {
      return false;
    }
  }

  private static readonly string[] Results = ["holds", "fails", "unknown"];
  private static readonly string[] Evidence = ["SRE", "FIX", "RenvaTor", "Inference"];
  /// <summary>
  /// Static fields initialise in text order, so Results and Evidence must stay above this line for
  /// Load to see them filled.
  /// </summary>
  private static readonly Loaded Rules = Load(Resource());

  /// <summary>The citation of the rules table.</summary>
  internal static string Citation => Rules.Citation;

  /// <summary>The restriction slot and state code that carry the marker condition.</summary>
  internal static (int Slot, int StateCode) ConditionSlot => (Rules.Slot, Rules.StateCode);

  internal sealed record Verdict(bool Acts, string Reason, string Result);

  private sealed record Outcome(
    string Result,
    string MarkerType,
    bool Acts,
    string? Reason);

  private sealed record Loaded(
    string Citation,
    int Slot,
    int StateCode,
    System.Collections.Immutable.ImmutableArray<Outcome> Outcomes);

  /// <summary>
  /// Evaluates the marker's condition from its restriction at the condition slot and looks up the outcome for the
  /// result and marker type; returns null when the marker has no condition.
  /// </summary>
  internal static Verdict? Decide(
    string markerType,
    bool conditioned,
    System.Collections.Immutable.ImmutableArray<ElementRestriction> restrictions,
    RuleConditionContext? conditions)
  {
    ArgumentNullException.ThrowIfNull(markerType);
    var restriction = restrictions.IsDefaultOrEmpty
      ? null
      : restrictions.FirstOrDefault(
          restriction => restriction.Slot == Rules.Slot && restriction.StateCode == Rules.StateCode);
    // With no restriction at the slot but a conditioned marker, the decision still goes ahead with
    // the result "unknown".
    if (restriction is null && !conditioned)
    {
      return null;
    }

    var tree = restriction?.Condition;
    // A missing condition tree or missing context counts as "unknown", the same as a tree that
    // evaluates to null.
    var result = tree is null || conditions is null
      ? "unknown"
      : tree.Evaluate(conditions) switch
      {
        true => "holds",
        false => "fails",
        null => "unknown",
      };
    // A row for the exact marker type, compared ignoring case, wins over the "*" row for the same
    // result.
    var outcome = Rules.Outcomes.FirstOrDefault(
        entry => entry.Result == result && entry.MarkerType.Equals(
          markerType,
          StringComparison.OrdinalIgnoreCase))
      ?? Rules.Outcomes.First(entry => entry.Result == result && entry.MarkerType == "*");
    return new Verdict(outcome.Acts, outcome.Reason, result);
  }

  /// <summary>The condition that was told, in words.</summary>
  internal static string Words(Verdict? verdict, string markerType) => verdict switch
  {
    null => "it has no condition of its own",
    { Result: "holds" } => "its condition holds",
    { Result: "fails" } => "its condition is false",
    { Acts: true } => "its condition could not be told, so it acts as a " + markerType + " marker must",
    _ => "its condition could not be told",
  };

  private static byte[] Resource()
  {
    var assembly = typeof(NativeMarkerConditionRules).Assembly;
    // Single throws unless exactly one resource name ends with this suffix.
    var name = assembly.GetManifestResourceNames().Single(
      name => name.EndsWith(
        ".Rules.NativeMarkerConditionRules.json",
        StringComparison.Ordinal));
    using var stream = assembly.GetManifestResourceStream(name)
      ?? throw Invalid();
    using var bytes = new System.IO.MemoryStream();
    stream.CopyTo(bytes);
    return bytes.ToArray();
  }

  private static System.IO.InvalidDataException Invalid() =>
    new("marker_condition_rules_invalid");

  private static Loaded Load(byte[] json)
  {
    // The same limit is passed to the parser below, so an empty or oversized document is refused
    // before parsing.
    if (json.Length is <= 0 or > MaximumBytes)
    {
      throw Invalid();
    }

    var root = RuntimeDefinitionJson.Parse(json, MaximumBytes);
    if (root.ValueKind != JsonValueKind.Object
      || Number(root, "version") != 1
      || Text(root, "name") is null
      || Text(root, "citation") is not { } citation
      || Text(root, "slotCitation") is null
      || Number(root, "slot") is not { } slot
      || slot is < 0 or > 63
      || Number(root, "stateCode") is not { } stateCode
      || stateCode is < 0 or > 0xFFFF
      || !root.TryGetProperty("outcomes", out var outcomes)
      || outcomes.ValueKind != JsonValueKind.Array)
    {
      throw Invalid();
    }

    var built = System.Collections.Immutable.ImmutableArray.CreateBuilder<Outcome>();
    // The key is the pair of result and lower-cased marker type, so each marker type may have one
    // row per result.
    var keys = new HashSet<(string Result, string MarkerType)>();
    foreach (var row in outcomes.EnumerateArray())
    {
      if (row.ValueKind != JsonValueKind.Object
        || Text(row, "result") is not { } result
        || !Results.Contains(result)
        || Text(row, "markerType") is not { } markerType
        || markerType.Length == 0
        || !row.TryGetProperty("acts", out var acts)
        || acts.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
        || !row.TryGetProperty("reason", out var reason)
        || reason.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)
        || Text(row, "evidence") is not { } evidence
        || !Evidence.Contains(evidence)
        || Text(row, "citation") is not { Length: > 0 }
        || !keys.Add((result, markerType.ToLowerInvariant())))
      {
        throw Invalid();
      }

      var reasoned = reason.ValueKind == JsonValueKind.String ? reason.GetString() : null;
      // A row that does not act must say why, so a verdict that holds the marker back always has a
      // reason.
      if (acts.ValueKind == JsonValueKind.False && string.IsNullOrWhiteSpace(reasoned))
      {
        throw Invalid();
      }

      built.Add(new Outcome(result, markerType, acts.ValueKind == JsonValueKind.True, reasoned));
    }

    // Every result must have a "*" row, so the wildcard lookup in Decide always finds one and
    // First never throws.
    return Results.Any(result => !keys.Contains((result, "*")))
      ? throw Invalid()
      : new Loaded(citation, slot, stateCode, built.ToImmutable());
  }

  private static string? Text(JsonElement row, string name) =>
    row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
      ? value.GetString()
      : null;

  /// <summary>
  /// A fraction or a value outside the Int32 range reads as absent, so the checks in Load reject
  /// it.
  /// </summary>
  private static int? Number(JsonElement row, string name) =>
    row.TryGetProperty(name, out var value)
    && value.ValueKind == JsonValueKind.Number
    && value.TryGetInt32(out var number)
      ? number
      : null;
}
