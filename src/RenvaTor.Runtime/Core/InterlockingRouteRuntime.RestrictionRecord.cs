/*
 * Declares an immutable record nested in the runtime that ties a tenure and route to a restriction
 * reason, provenance and evidence.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// Record equality compares Evidence by its underlying array reference, not element by element.
    /// </summary>
    internal sealed record RouteOperatingRuleRestrictionRecord(
        Guid TenureId,
        Guid RouteId,
        string Reason,
        NativeRouteOperatingRuleProvenance Provenance,
        System.Collections.Immutable.ImmutableArray<NativeOperatingRuleEvidence> Evidence);
}
