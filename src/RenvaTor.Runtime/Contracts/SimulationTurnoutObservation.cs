using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A current-state observation of a simulated dispatchable turnout.
/// </summary>
public sealed record SimulationTurnoutObservation(
    [property: JsonPropertyName("turnoutId")] string TurnoutId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("canSet")] bool CanSet,
    [property: JsonPropertyName("reason")] string? Reason = null)
{
    /// <summary>Semantic control type; absent on prior contract payloads.</summary>
    [property: JsonPropertyName("controlType")] public string? ControlType { get; init; }
    /// <summary>Ownership/release boundary; local, unavailable, or foreign-stub.</summary>
    [property: JsonPropertyName("ownership")] public string? Ownership { get; init; }
    /// <summary>True only when the value is backed by an actual modelled observation.</summary>
    [property: JsonPropertyName("confirmed")] public bool Confirmed { get; init; }
}
