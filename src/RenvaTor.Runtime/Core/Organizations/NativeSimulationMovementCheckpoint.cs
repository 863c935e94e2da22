/*
 * Snapshots train movements on one layout, stamped with a schema version, for JSON storage.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core.Organizations;
/// <summary>
/// Unknown or missing members fail deserialization; version 4 is current, versions 1 to 3 are named
/// legacy values.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationMovementCheckpoint([property: JsonRequired] int SchemaVersion, [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrainMovement> Trains)
{ internal const int CurrentSchemaVersion = 4; internal const int LegacyRestrictedSchemaVersion = 3; internal const int LegacySignalSchemaVersion = 2; internal const int LegacyUnobservedSchemaVersion = 1; }
