/*
 * Keeps one layout's per-session history of speed-rule notification occurrences and operator
 * triage, and restores it from and saves it to a JSON checkpoint inside the operational document.
 * The constructor parses and strictly checks the checkpoint, then demotes active or unevaluable
 * rows to historical, so a new session starts with no current rows. Observe folds each batch of
 * rule decisions into the rows, using a per-identity memory of the last match result to tell
 * threshold crossings from standing conditions. Triage records operator actions against a revision
 * the caller must echo, and Deliverable picks rows for a train. Saving runs Checkpoint, then
 * Encode, then Saved or SaveFailed, and Dirty compares current and saved counters.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

sealed class NativeRuleNotificationState
{
  internal const string Key = "nativeRuleNotifications";
  /// <summary>
  /// Strict reader options: unknown members, missing required constructor parameters and
  /// case-mismatched names all fail, and nesting deeper than 12 levels is refused.
  /// </summary>
  static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
  {
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    RespectRequiredConstructorParameters = true,
    PropertyNameCaseInsensitive = false,
    MaxDepth = 12
  };
  readonly Guid layoutId;
  readonly Guid sessionId;
  /// <summary>
  /// Maps an occurrence identity to its last Matched value, where null means unknown; an absent key
  /// means no baseline.
  /// </summary>
  readonly Dictionary<string, bool?> previous = new(StringComparer.Ordinal);
  ImmutableArray<RuleNotificationOccurrence> rows = [];
  ImmutableArray<RuleNotificationTriage> triage = [];
  /// <summary>
  /// Revision starts at 1 while savedRevision starts at 0, so a fresh state reports Dirty until its
  /// first Saved call. Sequence numbers are shared by occurrences and triage entries.
  /// </summary>
  long revision = 1, savedRevision, sequence, observationVersion, savedObservationVersion;
  /// <summary>
  /// Set whenever history is known to be incomplete: an evaluation hit a work limit or had no
  /// outcomes, evidence could not be stored, rows or triage were evicted, or capacity was refused.
  /// </summary>
  bool gap;
  string? persistenceReason, evaluationReason;
  internal NativeRuleNotificationState(Guid layout, Guid session, string operationalJson)
  {
    (layoutId, sessionId) = (layout, session);
    if (layout == Guid.Empty || session == Guid.Empty) throw Invalid();
    using var document = JsonDocument.Parse(operationalJson ?? "{}");
    // The key is searched case-insensitively so that a differently cased or repeated copy is
    // caught and rejected below, rather than being silently ignored.
    var entries = document.RootElement.EnumerateObject().Where(p => p.Name.Equals(Key, StringComparison.OrdinalIgnoreCase)).ToArray();
    if (entries.Length == 0) return;
    if (entries.Length != 1 || entries[0].Name != Key) throw Invalid();
    var stateElement = entries[0].Value;
    // Repeated property names are refused at every depth before the typed deserializer sees the
    // element.
    Unique(stateElement);
    if (Encoding.UTF8.GetByteCount(stateElement.GetRawText()) > 262_144) throw Invalid();
    var restored = JsonSerializer.Deserialize<NativeRuleNotificationCheckpoint>(stateElement, Json) ?? throw Invalid();
    Validate(restored);
    if (restored.LayoutId != layout) throw Invalid();
    // Both counters move past the restored values, so the restored state reads as Dirty until
    // saved again. Validate rules out a Revision of long.MaxValue, so the revision increment
    // cannot overflow.
    observationVersion = checked(restored.ObservationVersion + 1);
    sequence = restored.Sequence;
    revision = checked(restored.Revision + 1);
    gap = restored.HistoryGap;
    // Rows from the earlier session can no longer be re-evaluated. Marking them historical keeps
    // them out of FindCurrent, MakeRoom's live count, supersession and delivery.
    rows = [.. restored.Occurrences.Select(row => row.Status is "active" or "unevaluable" ? row with { Status = "historical" } : row)];
    triage = restored.Triage;
  }
  internal long Revision => revision;
  /// <summary>
  /// Timestamp and speed refreshes change rows without bumping the revision. The observation
  /// counter still makes such changes count as unsaved.
  /// </summary>
  internal bool Dirty => revision != savedRevision || observationVersion != savedObservationVersion;
  internal NativeRuleNotificationCheckpoint Checkpoint() => new(1, layoutId, revision, sequence, gap, rows, triage, observationVersion);
  /// <summary>
  /// Uses the same 262,144-byte UTF-8 limit that the constructor applies when reading a checkpoint.
  /// </summary>
  internal static string Encode(NativeRuleNotificationCheckpoint capture)
  {
    Validate(capture);
    var value = JsonSerializer.Serialize(capture, Json);
    if (Encoding.UTF8.GetByteCount(value) > 262_144) throw new InvalidDataException("rule_notification_history_capacity");
    return value;
  }
  internal void Saved(NativeRuleNotificationCheckpoint capture)
  {
    // Math.Max keeps an older capture that finishes late from lowering the saved marks. Dirty
    // stays true if anything changed after the capture was taken.
    savedRevision = Math.Max(savedRevision, capture.Revision);
    savedObservationVersion = Math.Max(savedObservationVersion, capture.ObservationVersion);
    persistenceReason = null;
  }
  internal void SaveFailed() => persistenceReason = "rule_notification_save_failed";
  /// <summary>
  /// Triage is filtered to this session and the given operator. Without an actor, no triage rows
  /// are returned.
  /// </summary>
  internal RuleNotificationSnapshot Capture(Guid mount, Guid organization, Guid? actor = null)
    => new(mount, organization, layoutId, sessionId, revision, savedRevision, gap, rows,
      actor is { } id ? [.. triage.Where(row => row.SessionId == sessionId && row.OperatorId == id)] : [], persistenceReason)
    { ObservationVersion = observationVersion, SavedObservationVersion = savedObservationVersion, EvaluationReason = evaluationReason };
  internal void Observe(IEnumerable<(NativeSpeedWarningDecision Decision, string TrainName, string BlockName)> observations, DateTimeOffset operatingAt)
  {
    observationVersion = checked(observationVersion + 1);
    evaluationReason = null;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var snapshot in observations)
    {
      var decision = snapshot.Decision;
      if (decision.Matched is null)
      {
        // A decision that could not be evaluated marks this session's open rows for the same train
        // and block as unevaluable, unless the decision still returned an outcome for that
        // identity. Those rows are added to seen so they are not superseded below, and their
        // baseline becomes null.
        if (decision.Reason is { } reason)
        {
          evaluationReason ??= reason;
          var matched = decision.Outcomes.Select(outcome => Identity(outcome.SourceDigest, outcome.RuleId, outcome.OverrideId,
            decision.Facts.TrainId, decision.Facts.BlockId)).ToHashSet(StringComparer.Ordinal);
          for (var index = 0; index < rows.Length; index++)
          {
            var row = rows[index];
            if (row.OriginSessionId != sessionId || row.TrainId != decision.Facts.TrainId || row.BlockId != decision.Facts.BlockId ||
              row.Status is "historical" or "superseded") continue;
            var key = Identity(row.SourceDigest, row.RuleId, row.OverrideId, row.TrainId, row.BlockId);
            if (matched.Contains(key)) continue;
            seen.Add(key);
            previous[key] = null;
            Replace(index, row with { Status = "unevaluable", EvaluationReason = reason });
          }
          // No outcomes at all, or a reason containing "work_limit", means rules may have gone
          // unchecked, so history is flagged as incomplete.
          if (decision.Outcomes.IsEmpty || decision.Reason.Contains("work_limit", StringComparison.Ordinal)) gap = true;
        }
      }
      foreach (var outcome in decision.Outcomes)
      {
        var facts = decision.Facts;
        var key = Identity(outcome.SourceDigest, outcome.RuleId, outcome.OverrideId, facts.TrainId, facts.BlockId);
        seen.Add(key);
        var index = FindCurrent(key);
        var current = index >= 0 ? rows[index] : null;
        // If the outcome's text would break the stored-row limits, it is not recorded. Its
        // baseline is cleared, and an existing row becomes unevaluable.
        if (!Representable(outcome, decision.Provenance.Kind, snapshot.TrainName, snapshot.BlockName))
        {
          gap = true;
          evaluationReason = "rule_notification_evidence_invalid";
          previous[key] = null;
          if (current is not null) Replace(index, current with { Status = "unevaluable", EvaluationReason = evaluationReason });
          continue;
        }
        // The baseline is read before it is overwritten, so the crossing test compares against the
        // previous batch.
        var hadBaseline = previous.TryGetValue(key, out var previousMatched);
        previous[key] = outcome.Matched;
        // A non-match closes the current row as resolved and opens nothing new. The false baseline
        // it leaves lets a later match count as a crossing.
        if (outcome.Matched == false)
        {
          if (current is not null && current.Status != "resolved")
            Replace(index, current with { Status = "resolved",
              LastObservedAtUtc = facts.ObservedAtUtc, CurrentSpeedMph = facts.CurrentSpeedMph,
              SpeedProvenance = facts.SpeedProvenance, EvaluatedAtUtc = operatingAt, EvaluationReason = null });
          continue;
        }
        var isWarning = outcome.ActionType == "WarnOverspeed";
        var crossing = isWarning && hadBaseline && previousMatched == false && outcome.Matched == true;
        // Example: a WarnOverspeed that matched false last batch and true now gives "crossing".
        // Seen for the first time while already matched, it gives "current-exceedance". A
        // non-warning gives "state" after a false baseline, otherwise "baseline".
        var activation = !isWarning ? hadBaseline && previousMatched == false ? "state" : "baseline" : crossing ? "crossing" : "current-exceedance";
        var status = outcome.Matched == true ? "active" : "unevaluable";
        // A new occurrence starts when none is open, or when the open one is resolved and the rule
        // matches again. A resolved row that comes back unevaluable is updated in place instead.
        if (current is null || current.Status == "resolved" && outcome.Matched == true)
        {
          var parameters = outcome.Parameters;
          var occurrence = new RuleNotificationOccurrence(
            Guid.NewGuid(), sessionId, 0, outcome.RuleId, outcome.RulebookId, outcome.OverrideId,
            decision.Provenance.Kind, outcome.SourceDigest, outcome.RuleNumber, outcome.Name, outcome.SourceCitation,
            outcome.TriggerType, outcome.ActionType, facts.TrainId, snapshot.TrainName, facts.BlockId, snapshot.BlockName,
            status, activation, facts.ObservedAtUtc, facts.ObservedAtUtc, operatingAt, facts.CurrentSpeedMph,
            facts.SpeedProvenance, facts.BlockSpeedLimitMph, parameters?.Reason ?? outcome.Name, parameters?.Severity,
            parameters?.Remediation, outcome.ActionParamsJson ?? "{}", crossing || !isWarning)
          { EvaluationReason = outcome.Unresolved };
          // If MakeRoom refuses, the outcome is dropped for this batch. Its baseline has already
          // been recorded.
          if (!MakeRoom(occurrence)) continue;
          rows = rows.Add(occurrence with { Sequence = Next() });
          revision++;
          continue;
        }
        Replace(index, current with { Status = status, LastObservedAtUtc = facts.ObservedAtUtc,
          EvaluatedAtUtc = operatingAt, CurrentSpeedMph = facts.CurrentSpeedMph,
          SpeedProvenance = facts.SpeedProvenance, BlockSpeedLimitMph = facts.BlockSpeedLimitMph,
          EvaluationReason = outcome.Unresolved, Reason = outcome.Parameters?.Reason ?? current.Reason,
          CrossingHistoryAvailable = current.CrossingHistoryAvailable });
      }
    }
    // Baselines for identities absent from this batch are forgotten, so an identity that reappears
    // later has no baseline.
    foreach (var key in previous.Keys.Where(key => !seen.Contains(key)).ToArray()) previous.Remove(key);
    for (var index = 0; index < rows.Length; index++)
    {
      var row = rows[index];
      // Open rows of this session that this batch neither updated nor marked unevaluable are
      // treated as replaced by the current rule set.
      if (row.OriginSessionId == sessionId && row.Status is "active" or "unevaluable" &&
        !seen.Contains(Identity(row.SourceDigest, row.RuleId, row.OverrideId, row.TrainId, row.BlockId)))
        Replace(index, row with { Status = "superseded" });
    }
  }
  /// <summary>
  /// Returns null on success or on an identical repeat; otherwise returns a reason code.
  /// ExpectedRevision acts as an optimistic concurrency check against any change since the caller's
  /// snapshot.
  /// </summary>
  internal string? Triage(RuleNotificationTriageRequest request, Guid actor, DateTimeOffset now)
  {
    if (!RuleNotificationProtocol.ValidRequest(request) || request.SessionId != sessionId || request.LayoutId != layoutId || actor == Guid.Empty)
      return "rule_notification_scope_changed";
    if (request.ExpectedRevision != revision) return "rule_notification_revision_changed";
    if (!rows.Any(row => row.Id == request.OccurrenceId)) return "rule_notification_occurrence_changed";
    if (triage.Any(row => row.SessionId == sessionId && row.OperatorId == actor &&
      row.OccurrenceId == request.OccurrenceId && row.Action == request.Action)) return null;
    // At 256 entries the oldest is dropped and history is flagged incomplete, keeping within the
    // count that Validate accepts.
    if (triage.Length == 256)
    {
      gap = true;
      triage = triage.RemoveAt(0);
    }
    triage = triage.Add(new(sessionId, request.OccurrenceId, actor, request.Action, now, Next()));
    revision++;
    return null;
  }
  internal ImmutableArray<RuleNotificationOccurrence> Deliverable(Guid trainId)
    => [.. rows.Where(row => row.OriginSessionId == sessionId && row.TrainId == trainId &&
      row.Status == "active" && (row.ActionType != "WarnOverspeed" || row.CrossingHistoryAvailable))];
  /// <summary>
  /// Searches from the newest row, so the latest open or resolved row for an identity wins over
  /// older ones.
  /// </summary>
  int FindCurrent(string key)
  {
    for (var index = rows.Length - 1; index >= 0; index--)
    {
      var row = rows[index];
      if (row.OriginSessionId == sessionId && row.Status is not ("superseded" or "historical") &&
        Identity(row.SourceDigest, row.RuleId, row.OverrideId, row.TrainId, row.BlockId) == key) return index;
    }
    return -1;
  }
  bool MakeRoom(RuleNotificationOccurrence incoming)
  {
    // Active and unevaluable rows are never evicted, so if they alone fill the 64-row or
    // 98,304-byte budget, the incoming row is refused.
    var live = rows.Where(row => row.Status is not ("resolved" or "superseded" or "historical")).ToArray();
    if (live.Length >= 64 || live.Sum(EstimatedBytes) + EstimatedBytes(incoming) > 98_304)
    {
      gap = true;
      evaluationReason = "rule_notification_active_capacity";
      return false;
    }
    // Evicts the oldest settled rows, together with their triage, until the newcomer fits. Each
    // eviction marks a gap.
    while (rows.Length >= 64 || rows.Sum(EstimatedBytes) + EstimatedBytes(incoming) > 98_304)
    {
      gap = true;
      var removable = rows.Select((row, index) => (row, index)).FirstOrDefault(pair => pair.row.Status is
        "resolved" or "superseded" or "historical");
      if (removable.row is null)
      {
        evaluationReason = "rule_notification_active_capacity";
        return false;
      }
      rows = rows.RemoveAt(removable.index);
      triage = [.. triage.Where(row => row.OccurrenceId != removable.row.Id)];
    }
    return true;
  }
  /// <summary>
  /// A conservative size figure, not an exact serialized length. Every row costs at least 2048 + 6
  /// × 1280 = 9,728, so no more than ten rows fit in the 98,304 budget.
  /// </summary>
  static int EstimatedBytes(RuleNotificationOccurrence row)
    => 2048 + 6 * (row.SourceKind.Length + (row.SourceDigest?.Length ?? 0) + row.RuleNumber.Length +
      row.Name.Length + row.SourceCitation.Length + row.TrainName.Length + row.BlockName.Length + 1024 +
      (row.Severity?.Length ?? 0) + (row.Advice?.Length ?? 0) + row.ActionParamsJson.Length + 256);
  long Next() => sequence = checked(sequence + 1);
  void Replace(int index, RuleNotificationOccurrence row)
  {
    if (rows[index] == row) return;
    var old = rows[index];
    rows = rows.SetItem(index, row);
    // Only changes operators would act on bump the revision: status, reason, activation or
    // crossing flag.
    if (old.Status != row.Status || old.EvaluationReason != row.EvaluationReason ||
      old.Activation != row.Activation || old.CrossingHistoryAvailable != row.CrossingHistoryAvailable) revision++;
  }
  /// <summary>
  /// A null override formats as empty, giving "digest/rule//train/block".
  /// </summary>
  static string Identity(string digest, Guid rule, Guid? amendment, Guid train, Guid block)
    => $"{digest}/{rule:D}/{amendment:D}/{train:D}/{block:D}";
  internal static string Label(string value, int maximum)
  {
    // Control characters become spaces before truncation, then the result is trimmed. For example,
    // "\tA\n" with maximum 10 gives "A", and an all-blank value gives "Unknown".
    var retained = new string([.. value.Select(c => char.IsControl(c) ? ' ' : c).Take(maximum)]).Trim();
    return retained.Length > 0 ? retained : "Unknown";
  }
  static void Unique(JsonElement value)
  {
    if (value.ValueKind == JsonValueKind.Object)
    {
      var properties = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in value.EnumerateObject())
      {
        if (!properties.Add(property.Name)) throw Invalid();
        Unique(property.Value);
      }
    }
    else if (value.ValueKind == JsonValueKind.Array)
      foreach (var item in value.EnumerateArray()) Unique(item);
  }
  static void Validate(NativeRuleNotificationCheckpoint state)
  {
    // A null SourceDigest fails the length test, so the hex scan after it never sees null.
    // Sequence numbers must be positive, no greater than the stored counter, and unique across
    // occurrences and triage together. A "crossing" activation requires CrossingHistoryAvailable,
    // and each triage entry must point at a kept occurrence.
    if (state.SchemaVersion != 1 || state.LayoutId == Guid.Empty || state.Revision < 1 || state.Revision == long.MaxValue ||
      state.Sequence < 0 || state.ObservationVersion < 0 || state.Occurrences.IsDefault || state.Occurrences.Length > 64 ||
      state.Triage.IsDefault || state.Triage.Length > 256 || state.Occurrences.Any(row => row is null ||
      row.Id == Guid.Empty || row.OriginSessionId == Guid.Empty || row.RuleId == Guid.Empty || row.TrainId == Guid.Empty ||
      row.BlockId == Guid.Empty || row.Sequence <= 0 || row.Sequence > state.Sequence || !RuleNotificationProtocol.ValidStatus(row.Status) ||
      !RuleNotificationProtocol.ValidActivation(row.Activation) || row.CurrentSpeedMph is < 0 || row.BlockSpeedLimitMph is < 0 ||
      (row.CurrentSpeedMph is null) != (row.SpeedProvenance is null) || row.SpeedProvenance is not (null or "physical-model" or "simulation-model") ||
      row.SourceDigest?.Length != 64 || row.SourceDigest.Any(c => !Uri.IsHexDigit(c)) ||
      row.RulebookId == Guid.Empty || row.OverrideId == Guid.Empty ||
      !RuleNotificationProtocol.Text(row.SourceKind, 128, false) || !RuleNotificationProtocol.Text(row.RuleNumber, 256, false) ||
      !RuleNotificationProtocol.Text(row.Name, 256, false) || (row.Severity is not null && !RuleNotificationProtocol.Text(row.Severity, 64, false)) ||
      (row.EvaluationReason is not null && !RuleNotificationProtocol.Text(row.EvaluationReason, 256, false)) ||
      row.Advice is not (null or "ReduceToLimit") ||
      !(row.TriggerType == "TrainSpeedChanged" && row.ActionType == "Warn" ||
        row.TriggerType == "SpeedThresholdCrossed" && row.ActionType == "WarnOverspeed") ||
      ((row.Activation == "crossing" && !row.CrossingHistoryAvailable) || !RuleNotificationProtocol.Text(row.Reason, 1024, false) ||
      !RuleNotificationProtocol.Text(row.TrainName, 256, false) || !RuleNotificationProtocol.Text(row.BlockName, 256, false) ||
      !RuleNotificationProtocol.Text(row.SourceCitation, 4096, true) || !ValidParameters(row.ActionParamsJson) ||
      row.FirstObservedAtUtc == default || row.LastObservedAtUtc == default || row.EvaluatedAtUtc == default ||
      row.FirstObservedAtUtc.Offset != TimeSpan.Zero || row.LastObservedAtUtc < row.FirstObservedAtUtc ||
      row.LastObservedAtUtc.Offset != TimeSpan.Zero || row.EvaluatedAtUtc.Offset != TimeSpan.Zero)) ||
      state.Occurrences.Select(row => row.Id).Distinct().Count() != state.Occurrences.Length ||
      state.Occurrences.Sum(EstimatedBytes) > 98_304 ||
      state.Occurrences.Select(row => row.Sequence).Concat(state.Triage.Select(row => row?.Sequence ?? 0L)).Distinct().Count()
        != state.Occurrences.Length + state.Triage.Length ||
      state.Triage.Any(row => row is null || row.SessionId == Guid.Empty || row.OperatorId == Guid.Empty ||
        row.OccurrenceId == Guid.Empty || !state.Occurrences.Any(occurrence => occurrence.Id == row.OccurrenceId) ||
        row.Action is not ("acknowledge" or "dismiss") ||
        row.AtUtc == default || row.AtUtc.Offset != TimeSpan.Zero || row.Sequence <= 0 || row.Sequence > state.Sequence))
      throw Invalid();
  }
  /// <summary>
  /// Applies the text and parameter limits that Validate also checks on stored rows, with the
  /// outcome's name standing in for a missing reason.
  /// </summary>
  static bool Representable(NativeSpeedWarningOutcome row, string source, string train, string block)
    => RuleNotificationProtocol.Text(source, 128, false) && RuleNotificationProtocol.Text(row.RuleNumber, 256, false) &&
      RuleNotificationProtocol.Text(row.Name, 256, false) && RuleNotificationProtocol.Text(row.SourceCitation, 4096, true) &&
      RuleNotificationProtocol.Text(train, 256, false) && RuleNotificationProtocol.Text(block, 256, false) &&
      RuleNotificationProtocol.Text(row.Parameters?.Reason ?? row.Name, 1024, false) &&
      (row.Parameters?.Severity is null || RuleNotificationProtocol.Text(row.Parameters.Severity, 64, false)) &&
      (row.Unresolved is null || RuleNotificationProtocol.Text(row.Unresolved, 256, false)) &&
      ValidParameters(row.ActionParamsJson ?? "{}");
  static bool ValidParameters(string value)
  {
    // Parse errors and duplicate names both return false rather than throwing. The root must be a
    // JSON object no deeper than 8 levels.
    if (value is null || value.Length is <= 0 or > 4096) return false;
    try
    {
      using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 8 });
      Unique(document.RootElement);
      return document.RootElement.ValueKind == JsonValueKind.Object;
    }
    catch (Exception exception) when (exception is JsonException or InvalidDataException) { return false; }
  }
  static InvalidDataException Invalid() => new("rule_notification_state_invalid");
}
