/*
 * Parses a JSON trigger spec that names one counter and a state, then tests counter-change
 * occurrences against it. It keeps the same rules as the control trigger: only "counterId" and
 * "state", each exactly once, a non-empty GUID, and an ordinal state of On, Off or Any. Matches
 * ignores the counter's numeric value.
 */
using System.Text;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationCounterChangeTrigger
{
  /// <summary>
  /// A UTF-8 byte limit of 16,384, checked before parsing.
  /// </summary>
  internal const int MaximumSpecBytes = 16 * 1024;
  internal const string StateOn = "On";
  internal const string StateOff = "Off";
  internal const string StateAny = "Any";

  internal Guid CounterId { get; }
  internal string State { get; }
  internal string AuthoredJson { get; }

  private NativeAutomationCounterChangeTrigger(Guid counterId, string state, string authoredJson)
  {
    CounterId = counterId;
    State = state;
    AuthoredJson = authoredJson;
  }

  internal static NativeAutomationCounterChangeTrigger Read(string specJson)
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
      Guid? counterId = null;
      string? state = null;
      // Catches repeated keys, which JsonDocument.Parse would otherwise accept.
      HashSet<string> propertyNames = new HashSet<string>(StringComparer.Ordinal);
      foreach (JsonProperty property in root.EnumerateObject())
      {
        count++;
        if (!propertyNames.Add(property.Name))
        {
          throw Invalid();
        }
        if (property.Name.Equals("counterId", StringComparison.Ordinal))
        {
          if (property.Value.ValueKind is not JsonValueKind.String ||
            !Guid.TryParse(property.Value.GetString(), out Guid parsed) ||
            parsed == Guid.Empty)
          {
            throw Invalid();
          }
          counterId = parsed;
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
      // A count of 2 with no duplicate or unknown key means both keys were present. A null or
      // lowercase state fails these ordinal patterns.
      if (count is not 2 ||
        counterId is null ||
        state is not StateOn and not StateOff and not StateAny)
      {
        throw Invalid();
      }
      return new NativeAutomationCounterChangeTrigger(
        counterId.Value,
        state,
        specJson);
    }
    catch (JsonException)
    {
      // Parse errors get the generic trigger error code, the same one the control trigger uses.
      throw Invalid();
    }
  }

  private static InvalidDataException Invalid()
  {
    return new InvalidDataException("automation_rule_trigger_invalid");
  }

  internal bool Matches(NativeAutomationCounterOccurrence occurrence)
  {
    ArgumentNullException.ThrowIfNull(occurrence);
    // Any matches either state. Otherwise the trigger's On/Off must equal the occurrence's State,
    // which is derived from IsOn.
    return occurrence.CounterId == CounterId &&
      (State is StateAny || State == occurrence.State);
  }
}
