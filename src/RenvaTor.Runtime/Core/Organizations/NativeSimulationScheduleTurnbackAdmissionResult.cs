/*
 * Immutable record that pairs a turnback admission with its success flag and reason text.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleTurnbackAdmissionResult(
    bool Success,
    string Reason,
    NativeSimulationScheduleTurnbackAdmission Admission);
