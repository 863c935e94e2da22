using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The delegate returns nothing, so handlers observe the incremented admission but cannot refuse
/// it.
/// </summary>
public delegate void OperatingPlanDispatchRevisionIncremented(RuntimeOperatingPlanAdmission admission);
/// <summary>
/// Canonical decoded physical turnout report inside the shared publish snapshot. One record carries forward
/// cause, reverse proof, and Away eligibility so C/CAB and lab cursors cannot observe different indexes.
/// </summary>
public sealed record PhysicalRuntimeRaisedEvent(EventStreamRecord Record, TurnoutTransitionReport? TurnoutReport);
