/*
 * Reads, validates and compares episode authority contexts, both from a JSON artifact or package
 * and from snapshots saved inside a layout's state object. ReadPackage checks the package header
 * and hands the contexts array to ReadContexts, which caps size and depth, rejects duplicate keys,
 * deserializes and runs Validate. ReadSaved and ReadSavedForEra restore the operational snapshot
 * and the per-era history. IsBoundary decides whether a snapshot starts a new episode relative to
 * an earlier one of the same era.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

internal static class NativeEpisodeCatalog
{
    internal const string ArtifactPath = "reference/episode-contexts.json";
    internal const string OperationalKey = "nativeEpisodeContext";
    internal const string HistoryKey = "nativeEpisodeContextsByEra";
    internal const int MaximumBytes = 1_048_576;
    internal static readonly ImmutableArray<string> Eras = ImmutableArray.Create("EarlySteam", "LateSteam", "Transition", "Modern", "Current");
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=24};

    internal static ImmutableArray<EpisodeAuthorityContext> ReadContexts(ReadOnlyMemory<byte> bytes) {
        if(bytes.Length>MaximumBytes) throw Invalid();
        // RequireUnique runs before deserializing because the Web defaults match property names
        // case-insensitively, so keys differing only in case would otherwise bind to the same
        // property.
        try { using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=24});RequireUnique(doc.RootElement); var parsed=JsonSerializer.Deserialize<ImmutableArray<EpisodeAuthorityContext>>(doc.RootElement,Json); Validate(parsed); return parsed; }
        catch (Exception exception) when (exception is JsonException or OverflowException or ArgumentException) { throw new InvalidDataException("episode_context_invalid", exception); }
    }
    internal static ImmutableArray<EpisodeAuthorityContext> ReadPackage(ReadOnlyMemory<byte> bytes,Guid organization,Guid layout) {
        if(bytes.Length>MaximumBytes) throw Invalid(); try { using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=24});var root=doc.RootElement;RequireUnique(root);
        // GetProperty, GetInt32 and GetGuid throw KeyNotFoundException, InvalidOperationException
        // or FormatException on missing or mistyped members, and the filter rewraps these. The
        // contexts array is re-encoded and passed through ReadContexts, so its size, depth and
        // duplicate checks run again on that slice.
        if(root.ValueKind!=JsonValueKind.Object||root.GetProperty("schemaVersion").GetInt32()!=1||root.GetProperty("organizationId").GetGuid()!=organization||root.GetProperty("layoutId").GetGuid()!=layout) throw Invalid(); return ReadContexts(Encoding.UTF8.GetBytes(root.GetProperty("contexts").GetRawText())); }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { throw new InvalidDataException("episode_context_invalid", exception); }
    }
    internal static void Validate(ImmutableArray<EpisodeAuthorityContext> contexts) {
        // At most one context is allowed per era. A null Episode counts as one era value, so the
        // distinct count catches several null episodes, and the per-item check rejects a single
        // one.
        if(contexts.IsDefault||contexts.Length>Eras.Length||contexts.Any(row=>row is null)||contexts.Select(row=>row.Episode?.EraCode).Distinct(StringComparer.Ordinal).Count()!=contexts.Length) throw Invalid();
        foreach(var item in contexts) {
            // Version must equal the episode's position across cycles: cycle year 3, episode 10
            // gives (3-1)*365+10 = 740. The product is checked, so overflow raises
            // OverflowException, which ReadContexts turns into episode_context_invalid.
            var e=item.Episode; if(item.SchemaVersion!=1||item.Authority!="norratia-shared-world"||item.ScheduleId<=0||item.EpisodesPerCycle!=365||item.Version<=0||item.OperationsClockRatio <= 0||item.BoundaryUtc.Kind!=DateTimeKind.Utc||item.ObservedUtc.Kind!=DateTimeKind.Utc||item.BoundaryUtc>item.ObservedUtc||item.BoundaryUtc==DateTime.MinValue||e==null||e.EpisodeId<=0||e.EraId<=0||!Eras.Contains(e.EraCode)||e.EpisodeNumber is < 1 or > 365||e.CycleYear<=0||item.Version!=checked((e.CycleYear-1L)*item.EpisodesPerCycle+e.EpisodeNumber)||e.HistoricalDate.Year<1||!Text(e.EraName,160)||!Text(e.Title,1024)||e.Economics==null||e.CommodityMultipliers==null||e.Weather==null||e.Events==null||e.Technologies==null||e.RoleChallenges==null||e.CommodityMultipliers.Count>512||e.Weather.Count>256||e.Events.Count>256||e.Technologies.Count>512||e.RoleChallenges.Count>256||e.CommodityMultipliers.Any(item=>item==null||!Text(item.CommodityCode,160))||e.Weather.Any(item=>item==null||!Text(item.Region,160)||!Text(item.Precipitation,160)||!Text(item.Severity,160))||e.Events.Any(item=>item==null||!Text(item.EventType,160)||!Text(item.Title,1024))||e.Technologies.Any(item=>item==null||!Text(item.Category,160)||!Text(item.TechnologyKey,160))||e.RoleChallenges.Any(item=>item==null||!Text(item.RoleType,160)||!Text(item.ChallengeDescription,16384)||!Text(item.Difficulty,160))) throw Invalid();
        }
    }
    internal static EpisodeContextSnapshot? ReadSaved(JsonObject data,Guid organization,Guid layout) {
        // A key that matches the operational key only case-insensitively is rejected, whether or
        // not the exact key is also present.
        if(data.Any(row=>row.Key.Equals(OperationalKey,StringComparison.OrdinalIgnoreCase)&&row.Key!=OperationalKey)) throw Invalid();
        // Whatever provenance was saved, the returned copy is marked offline-checkpoint.
        var node=data[OperationalKey]; if(node==null) return null; EpisodeContextSnapshot? parsed; try{parsed=JsonSerializer.Deserialize<EpisodeContextSnapshot>(node,Json);}catch(JsonException exception){throw new InvalidDataException("episode_context_invalid",exception);} if(parsed==null||parsed.OrganizationId!=organization||parsed.LayoutId!=layout||parsed.Provenance is not ("connected" or "offline-package"or"offline-checkpoint")) throw Invalid(); Validate(ImmutableCollectionsMarshal.AsImmutableArray(new[]{parsed.Context})); return parsed with { Provenance="offline-checkpoint" };
    }
    internal static EpisodeContextSnapshot? ReadSavedForEra(JsonObject data,Guid organization,Guid layout,string era) {
        var current=ReadSaved(data,organization,layout); var matched=current?.Context.Episode.EraCode==era?current:null;
        var root=data[HistoryKey]; if(root==null) return matched; if(root is not JsonArray rows||rows.Count>Eras.Length) throw Invalid(); HashSet<string> seen=new(StringComparer.Ordinal);
        // A history row for the requested era replaces the current match. When the current
        // snapshot is also of this era, IsBoundary must first confirm that both share version and
        // identity; a differing version throws stale or conflict.
        foreach(var row in rows){var wrapper=new JsonObject{[OperationalKey]=row?.DeepClone()}; var parsed=ReadSaved(wrapper,organization,layout)??throw Invalid(); if(!seen.Add(parsed.Context.Episode.EraCode)) throw Invalid(); if(parsed.Context.Episode.EraCode==era){ if(matched!=null&&IsBoundary(parsed,matched)) throw new InvalidDataException("episode_context_conflict"); matched=parsed; }}
        return matched;
    }
    /// <summary>
    /// A null snapshot writes nothing and leaves any existing entry untouched.
    /// </summary>
    internal static void WriteSaved(JsonObject data,EpisodeContextSnapshot? current){if(current!=null)data[OperationalKey]=JsonSerializer.SerializeToNode(current,Json);}
    internal static bool IsBoundary(EpisodeContextSnapshot? previous,EpisodeContextSnapshot next) {
        // next is validated even when there is no previous snapshot. Equal versions must agree on
        // schedule, episode and era ids, cycle year, episode number, historical date and boundary
        // time, while fields such as weather or events may differ without counting as a boundary.
        // Only a strictly higher version returns true.
        Validate(ImmutableCollectionsMarshal.AsImmutableArray(new[]{next.Context})); if(previous==null) return false; if(previous.OrganizationId!=next.OrganizationId||previous.LayoutId!=next.LayoutId||previous.Context.Episode.EraCode!=next.Context.Episode.EraCode) throw new InvalidDataException("episode_context_scope_changed"); if(next.Context.Version<previous.Context.Version) throw new InvalidDataException("episode_context_stale"); if(next.Context.Version==previous.Context.Version){var before=previous.Context;var after=next.Context;if(before.ScheduleId!=after.ScheduleId||before.Episode.EpisodeId!=after.Episode.EpisodeId||before.Episode.EraId!=after.Episode.EraId||before.Episode.CycleYear!=after.Episode.CycleYear||before.Episode.EpisodeNumber!=after.Episode.EpisodeNumber||before.Episode.HistoricalDate.Date!=after.Episode.HistoricalDate.Date||before.BoundaryUtc!=after.BoundaryUtc) throw new InvalidDataException("episode_context_conflict"); return false;} return true;
    }
    /// <summary>
    /// Combines the historical date with the clock time of time and drops its offset: 14:05 at
    /// +02:00 becomes 14:05 UTC on the historical date.
    /// </summary>
    internal static DateTimeOffset OperatingTime(EpisodeContextSnapshot current,DateTimeOffset time) => new DateTimeOffset(DateTime.SpecifyKind(current.Context.Episode.HistoricalDate.Date+time.TimeOfDay,DateTimeKind.Utc));
    private static bool Text(string? value,int maximum)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=maximum;
    /// <summary>
    /// Duplicates are checked case-insensitively at every depth, including objects nested inside
    /// arrays.
    /// </summary>
    private static void RequireUnique(JsonElement element){if(element.ValueKind==JsonValueKind.Object){HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);foreach(var property in element.EnumerateObject()){if(!seen.Add(property.Name))throw Invalid();RequireUnique(property.Value);}}else if(element.ValueKind==JsonValueKind.Array)foreach(var child in element.EnumerateArray())RequireUnique(child);}
    private static InvalidDataException Invalid()=>new("episode_context_invalid");
}
