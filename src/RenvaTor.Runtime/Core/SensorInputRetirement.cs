namespace RenvaTor.Runtime.Core;

/// <summary>Whether closing an input withdrew its tenure, and the writes still to drain.</summary>
internal sealed record SensorInputRetirement(bool Withdrawn, HardwareWriteDrain Drain);
