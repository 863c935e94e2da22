/*
 * Immutable record, compared by value, pairing a Guid identifier with an integer and an on/off
 * flag.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationCounterObservation(Guid Id, int Value, bool IsOn);
