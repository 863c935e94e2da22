namespace RenvaTor.Runtime.Core;

/// <summary>A feedback contact of a movable device: its role, the digital system it reports on and its address.</summary>
internal sealed record MovableFeedbackContact(string Role, int DigitalSystemId, int Address);
