/*
 * Pairs the signal evaluation states before and after a change, compared by value.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record SignalEvaluationChange(SignalEvaluationState Before, SignalEvaluationState After);
