/*
 * Parses and checks a JSON rule trigger spec that names one control and a required state, then
 * tests control-change occurrences against it. Read is the only way to build an instance, so every
 * trigger has a non-empty control id and a state of On, Off or Any. Matches compares those against
 * an occurrence's control id and its On/Off state.
 */
using System.Text;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationControlChangeTrigger
{
  /// <summary>
  /// The limit is counted in UTF-8 bytes (16,384), so text with multi-byte characters reaches it
  /// before 16,384 characters.
  /// </summary>
  internal const int MaximumSpecBytes = 16 * 1024;
  internal const string StateOn = "On";
  internal const string StateOff = "Off";
  internal const string StateAny = "Any";

  internal Guid ControlId { get; }
  internal string State { get; }
  /// <summary>
  /// Holds the caller's spec text exactly as passed in, not a re-serialized copy.
  /// </summary>
  internal string AuthoredJson { get; }

  private NativeAutomationControlChangeTrigger(Guid controlId, string state, string authoredJson)
  {
    ControlId = controlId;
    State = state;
    AuthoredJson = authoredJson;
  }

  internal static NativeAutomationControlChangeTrigger Read(string specJson)
  {
    if (string.IsNullOrWhiteSpace(specJson) ||
      Encoding.UTF8.GetByteCount(specJson) > MaximumSpecBytes)
    {
      throw Invalid();
    }
    try
    {
      using JsonDocument document = JsonDocument.Parse(specJson);
      JsonElement root = document.RootElement;
      if (root.ValueKind is not JsonValueKind.Object)
      {
        throw Invalid();
      }

      int count = 0;
      Guid? controlId = null;
      string? state = null;
      // JsonDocument.Parse accepts repeated keys, so this set rejects a second "controlId" or
      // "state" instead of letting the later one win.
      HashSet<string> propertyNames = new HashSet<string>(StringComparer.Ordinal);
      foreach (JsonProperty property in root.EnumerateObject())
      {
        count++;
        if (!propertyNames.Add(property.Name))
        {
          throw Invalid();
        }
        if (property.Name.Equals("controlId", StringComparison.Ordinal))
        {
          if (property.Value.ValueKind is not JsonValueKind.String ||
            !Guid.TryParse(property.Value.GetString(), out Guid parsed) ||
            parsed == Guid.Empty)
          {
            throw Invalid();
          }
          controlId = parsed;
          continue;
        }
        if (property.Name.Equals("state", StringComparison.Ordinal))
        {
          if (property.Value.ValueKind is not JsonValueKind.String)
          {
            throw Invalid();
          }
          state = property.Value.GetString();
          continue;
        }
        throw Invalid();
      }
      // Duplicate and unknown keys are already rejected, so a count of 2 means both keys appeared.
      // The state patterns are ordinal and case-sensitive, so "on" fails.
      if (count is not 2 ||
        controlId is null ||
        state is not StateOn and not StateOff and not StateAny)
      {
        throw Invalid();
      }
      return new NativeAutomationControlChangeTrigger(
        controlId.Value,
        state,
        specJson);
    }
    catch (JsonException)
    {
      // Malformed JSON gets the same error code as every other rejection.
      throw Invalid();
    }
  }

  private static InvalidDataException Invalid()
  {
    return new InvalidDataException("automation_rule_trigger_invalid");
  }

  internal bool Matches(NativeAutomationControlOccurrence occurrence)
  {
    ArgumentNullException.ThrowIfNull(occurrence);
    // Any accepts both On and Off, since an occurrence's State is always one of those two.
    return occurrence.ControlId == ControlId &&
      (State is StateAny || State == occurrence.State);
  }
}
