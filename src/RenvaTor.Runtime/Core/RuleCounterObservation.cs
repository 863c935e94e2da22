namespace RenvaTor.Runtime.Core;

/// <summary>On/off sense and signed value of one live counter or register.</summary>
internal sealed record RuleCounterObservation(bool IsOn, int Value);
