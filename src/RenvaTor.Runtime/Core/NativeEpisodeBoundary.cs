/*
 * Tracks the episode context a layout is operating in, keeps one baseline snapshot per era, and
 * resets per-episode accumulators when a newer episode arrives. The constructor restores the saved
 * current context and era history, then applies any admitted snapshot. Apply detects boundaries
 * through NativeEpisodeCatalog.IsBoundary and marks the result as needing a save. Acknowledge
 * clears that flag once the caller has persisted that exact snapshot.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

internal sealed class NativeEpisodeBoundary
{
    private readonly Guid organization; private readonly Guid layout;
    private readonly NativeAutomationResetPlan plan; private readonly NativeAccumulatorState accumulators;
    private readonly Dictionary<string, EpisodeContextSnapshot> baselines = new(StringComparer.Ordinal);
    internal EpisodeContextSnapshot? Current { get; private set; }
    internal bool PendingSave { get; private set; }

    internal NativeEpisodeBoundary(Guid organization, Guid layout, NativeAutomationResetPlan plan, NativeAccumulatorState accumulators, JsonObject data, EpisodeContextSnapshot? admitted, DateTimeOffset operatingTime)
    { this.organization = organization; this.layout = layout; this.plan = plan; this.accumulators = accumulators; Current = NativeEpisodeCatalog.ReadSaved(data, organization, layout); if (data["nativeEpisodeContextsByEra"] is JsonNode root)
    {
        if (root is not JsonArray rows || rows.Count > NativeEpisodeCatalog.Eras.Length) throw new InvalidDataException("episode_context_invalid");
        // Each history row is wrapped under the operational key so that ReadSaved parses and
        // validates it. A second row for the same era is a conflict.
        foreach (JsonNode? row in rows) { var wrapper=new JsonObject{["nativeEpisodeContext"]=row?.DeepClone()}; var parsed=NativeEpisodeCatalog.ReadSaved(wrapper,organization,layout)??throw new InvalidDataException("episode_context_invalid"); if(!baselines.TryAdd(parsed.Context.Episode.EraCode,parsed)) throw new InvalidDataException("episode_context_conflict"); }
    }
    if(Current is not null)
    {
        // A saved history entry for the current era must carry the same version and identity as
        // the current context. An older current throws as stale, and a newer one or a mismatch
        // throws as a conflict.
        if(baselines.TryGetValue(Current.Context.Episode.EraCode,out var seen)&&NativeEpisodeCatalog.IsBoundary(seen,Current)) throw new InvalidDataException("episode_context_conflict");
        baselines[Current.Context.Episode.EraCode]=Current;
    }
    if (admitted is not null)
        {
            Apply(admitted, operatingTime);
        }
    // This is checked after the admitted snapshot is applied, so an admission can supply the
    // context a per-episode plan requires.
    if (plan.HasPerEpisode && Current is null) throw new InvalidDataException("automation_accumulator_episode_boundary_unavailable");
    }

    internal void Apply(EpisodeContextSnapshot next, DateTimeOffset operatingTime)
    {
        if (next.OrganizationId != organization || next.LayoutId != layout) throw new InvalidDataException("episode_context_scope_changed");
        // While a save is pending, only a snapshot with the same version and era as the unsaved
        // current one may replace it.
        var boundary = NativeEpisodeCatalog.IsBoundary(baselines.GetValueOrDefault(next.Context.Episode.EraCode), next); if (PendingSave && Current is not null && (next.Context.Version != Current.Context.Version || next.Context.Episode.EraCode != Current.Context.Episode.EraCode)) throw new InvalidDataException("episode_context_save_required");
        if(boundary) {
            // The reset runs before Current is replaced, so a failed commit throws with Current,
            // baselines and PendingSave unchanged.
            if (!plan.PerEpisodeKeys.IsDefaultOrEmpty) { var prepared = accumulators.PrepareReset(plan.PerEpisodeKeys, NativeEpisodeCatalog.OperatingTime(next, operatingTime)); if (!accumulators.Commit(prepared).Succeeded) throw new InvalidDataException("episode_accumulator_reset_failed"); }
        }
        Current=next; baselines[next.Context.Episode.EraCode]=next; PendingSave=true;
    }
    internal JsonNode CaptureHistory() => JsonSerializer.SerializeToNode(baselines.Values.OrderBy(row=>row.Context.Episode.EraCode), new JsonSerializerOptions(JsonSerializerDefaults.Web));
    /// <summary>
    /// Because this compares references, saving a snapshot that Apply has since replaced leaves the
    /// newer one pending.
    /// </summary>
    internal void Acknowledge(EpisodeContextSnapshot saved) { if(ReferenceEquals(Current,saved)) PendingSave=false; }
}
