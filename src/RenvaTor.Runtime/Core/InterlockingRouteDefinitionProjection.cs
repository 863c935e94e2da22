/*
 * Projects a layout's signal interlocking routes into immutable route definitions stamped with the
 * mount, layout and definition revision. Each route's free-form JSON data is read defensively:
 * missing, mistyped or unparsable fields become empty text or empty lists, or skipped rows, rather
 * than failing. Route and conflicting-route ids are parsed strictly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core; internal static class InterlockingRouteDefinitionProjection {
    /// <summary>
    /// Routes are sorted by RouteId, so the output order does not depend on the order of
    /// SignalInterlockingRoutes.
    /// </summary>
    internal static InterlockingRouteDefinitions Project(Guid mountId,Guid layoutId,long definitionRevision,LayoutRuntimeDefinition definition){ArgumentNullException.ThrowIfNull(definition);var routes=ImmutableArray.ToImmutableArray(definition.SignalInterlockingRoutes.Select(route=>Route(route,SignalIdentities.For(definition))).OrderBy(route=>route.RouteId));return new(mountId,layoutId,definitionRevision,routes);}
    /// <summary>
    /// A turnout row is kept only when turnoutId is a string that TurnoutIdentity accepts; the id
    /// is stored in its ToString form, and a non-string position becomes empty. Guid.Parse throws
    /// on a malformed route or conflicting-route id, and conflicting ids are sorted ascending.
    /// </summary>
    private static InterlockingRouteDefinition Route(SignalInterlockingDefinition route,SignalIdentities identities){var data=route.Data;var turnouts=ImmutableArray.CreateBuilder<InterlockingRouteTurnoutSetting>();foreach(var row in Rows(data,"turnoutSettings")){var id=RuntimeDefinitionJson.Field(row,"turnoutId");var position=RuntimeDefinitionJson.Field(row,"position");if(id.ValueKind==JsonValueKind.String&&TurnoutIdentity.TryParse(id.GetString(),out var identity))turnouts.Add(new(identity.ToString(),position.ValueKind==JsonValueKind.String?position.GetString().Trim():string.Empty));}return new(Guid.Parse(route.Id),Text(data,"name"),identities.KeyOfRouteEnd(route.EntranceSignalId),identities.KeyOfRouteEnd(route.ExitSignalId),route.ControlPoint is null?null:new InterlockingRouteControlPoint(route.ControlPoint.Id,route.ControlPoint.Name),turnouts.ToImmutable(),Guids(data,"blockIds"),ImmutableArray.ToImmutableArray(route.ConflictingRouteIds.Select(Guid.Parse).Order()));}
    /// <summary>
    /// Yields empty text when data is not an object or the field is absent or not a string.
    /// </summary>
    private static string Text(JsonElement data,string name)=>data.ValueKind==JsonValueKind.Object&&RuntimeDefinitionJson.Field(data,name) is{ValueKind:JsonValueKind.String}value?value.GetString():string.Empty;
    /// <summary>
    /// Non-object array entries are skipped.
    /// </summary>
    private static IEnumerable<JsonElement> Rows(JsonElement data,string name){if(data.ValueKind!=JsonValueKind.Object||RuntimeDefinitionJson.Field(data,name) is not{ValueKind:JsonValueKind.Array}array)return Array.Empty<JsonElement>();return array.EnumerateArray().Where(row=>row.ValueKind==JsonValueKind.Object);}
    /// <summary>
    /// Entries that are not strings or fail to parse as a Guid are dropped; order and duplicates
    /// are kept.
    /// </summary>
    private static ImmutableArray<Guid> Guids(JsonElement data,string name)=>data.ValueKind!=JsonValueKind.Object||RuntimeDefinitionJson.Field(data,name) is not{ValueKind:JsonValueKind.Array}array?ImmutableArray<Guid>.Empty:ImmutableArray.ToImmutableArray(array.EnumerateArray().Select(row=>row.ValueKind==JsonValueKind.String&&Guid.TryParse(row.GetString(),out var id)?id:Guid.Empty).Where(id=>id!=Guid.Empty));
}
