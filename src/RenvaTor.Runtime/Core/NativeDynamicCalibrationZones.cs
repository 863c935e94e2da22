/*
 * Finds calibration zones: stretches of measured track between pairs of blocks that carry
 * positional evidence, each with a distance, a grade summary and a text key. Discover builds an
 * adjacency list from measured edges, then runs Explore as a depth-first search from each detector
 * block in Guid order. Explore collects simple paths and stops each path at the first other
 * detector it reaches. A target reached by exactly one path gets a full zone with a block key and
 * a legacy edge key. Any other target gets an ambiguous zone with no path and zero distance, which
 * Unique skips.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
namespace RenvaTor.Runtime.Core;
/// <summary>
/// The key is built by ComposeBlockKey, and LegacyKey holds the older per-edge form, so a zone can
/// be looked up by either string through Names.
/// </summary>
internal sealed record NativeDynamicCalibrationZone(
    Guid FromBlockId,
    Guid ToBlockId,
    ImmutableArray<Guid> EdgeIds,
    ImmutableArray<Guid> NodeIds,
    double DistanceMm,
    string Key,
    string? Diagnostic,
    string Grade = NativeDynamicCalibrationZone.UnknownGrade)
{
    internal const string UnknownGrade = "unknown";
    internal const string BlockListPrefix = "blocks:";
    /// <summary>
    /// Builds "from&gt;to|edge,edge|grade=G". The edge limit is 128 for the unknown grade and 127
    /// otherwise. A non-canonical grade or a longer edge list throws InvalidDataException instead
    /// of producing a key.
    /// </summary>
    internal static string ComposeKey(Guid from,Guid to,ImmutableArray<Guid> edges,string grade=UnknownGrade)
    {int maximum=grade==UnknownGrade?128:127;if(!NativeCalibrationGradePath.IsCanonical(grade)||!edges.IsDefault&&edges.Length>maximum)throw new InvalidDataException("dynamic_calibration_grade_invalid");return from.ToString("D")+">"+to.ToString("D")+"|"+string.Join(",",edges.Select(id=>id.ToString("D")))+"|grade="+grade;}
    internal ImmutableArray<Guid> BlockIds { get; init; } = ImmutableArray<Guid>.Empty;
    internal string? LegacyKey { get; init; }
    internal string? LegacyGrade { get; init; }
    /// <summary>
    /// Same layout as ComposeKey, but the middle part carries the "blocks:" prefix and a default
    /// array is written as an empty list. For example, "A&gt;B|blocks:|grade=unknown" has no blocks
    /// at all.
    /// </summary>
    internal static string ComposeBlockKey(Guid from,Guid to,ImmutableArray<Guid> blocks,string grade=UnknownGrade)
    {int maximum=grade==UnknownGrade?128:127;if(!NativeCalibrationGradePath.IsCanonical(grade)||!blocks.IsDefault&&blocks.Length>maximum)throw new InvalidDataException("dynamic_calibration_grade_invalid");return from.ToString("D")+">"+to.ToString("D")+"|"+BlockListPrefix+string.Join(",",(blocks.IsDefault?ImmutableArray<Guid>.Empty:blocks).Select(id=>id.ToString("D")))+"|grade="+grade;}
    /// <summary>
    /// Reverses ComposeBlockKey. Any deviation in the three-part layout, the endpoints or a block
    /// Guid returns false, and the out values keep their cleared defaults. An empty payload yields
    /// an empty block list. The grade text after "grade=" is returned without being checked for
    /// canonical form.
    /// </summary>
    internal static bool TryReadBlockKey(string? key,out Guid from,out Guid to,out ImmutableArray<Guid> blocks,out string grade)
    {from=to=Guid.Empty;blocks=[];grade="";if(string.IsNullOrEmpty(key))return false;string[] parts=key.Split('|');if(parts.Length!=3||!parts[1].StartsWith(BlockListPrefix,StringComparison.Ordinal)||!parts[2].StartsWith("grade=",StringComparison.Ordinal))return false;string[] endpoints=parts[0].Split('>');if(endpoints.Length!=2||!Guid.TryParseExact(endpoints[0],"D",out from)||!Guid.TryParseExact(endpoints[1],"D",out to))return false;string payload=parts[1][BlockListPrefix.Length..];ImmutableArray<Guid>.Builder items=ImmutableArray.CreateBuilder<Guid>();if(payload.Length>0)foreach(string id in payload.Split(',')){if(!Guid.TryParseExact(id,"D",out Guid parsed))return false;items.Add(parsed);}blocks=items.ToImmutable();grade=parts[2][6..];return true;}
    /// <summary>
    /// A null key never matches. A zone built with a LegacyKey answers to both the block key and
    /// the edge key.
    /// </summary>
    internal bool Names(string zoneKey) => zoneKey is not null && (zoneKey==Key || (LegacyKey is not null && zoneKey==LegacyKey));
}
internal static class NativeDynamicCalibrationZones
{
    /// <summary>
    /// Fewer than two detectors cannot form a pair, so the result is empty. A bidirectional edge is
    /// added twice, the second time reversed with its grade negated, so the search can run both
    /// ways. If the block grade list is longer than 127, the grade falls back to unknown, which
    /// keeps ComposeBlockKey within its limit. The output order is fixed: starts go in Guid order,
    /// and targets within each start also go in Guid order.
    /// </summary>
    internal static ImmutableArray<NativeDynamicCalibrationZone> Discover(LayoutRuntimeDefinition definition,NativeDynamicCalibrationSettings? settings=null){ArgumentNullException.ThrowIfNull(definition);settings??=NativeDynamicCalibrationSettings.Approved;settings.Validate();HashSet<Guid> detectors=definition.Blocks.Where(row=>row.PositionalEvidence).Select(row=>row.BlockId).ToHashSet();if(detectors.Count<2)return ImmutableArray<NativeDynamicCalibrationZone>.Empty;Dictionary<Guid,List<(Guid Edge,Guid Next,double Length,decimal? DirectedGrade)>> outgoing=[];foreach(RuntimeGraphEdge edge in definition.Edges.Where(edge=>edge.IsMeasured)){Add(outgoing,edge.SourceNodeId,edge.Id,edge.TargetNodeId,edge.LengthMm,edge.GradePct);if(edge.IsBidirectional)Add(outgoing,edge.TargetNodeId,edge.Id,edge.SourceNodeId,edge.LengthMm,NativeCalibrationGradePath.Negate(edge.GradePct));}BlockDesignations designations=BlockDesignations.For(definition);ImmutableArray<NativeDynamicCalibrationZone>.Builder b=ImmutableArray.CreateBuilder<NativeDynamicCalibrationZone>();foreach(Guid start in detectors.OrderBy(id=>id)){Dictionary<Guid,List<(ImmutableArray<Guid> Edges,ImmutableArray<Guid> Nodes,double Distance,ImmutableArray<decimal?> Grades)>> found=[];Explore(start,start,[],ImmutableCollectionsMarshal.AsImmutableArray(new[] {start}),ImmutableArray<decimal?>.Empty,0,outgoing,detectors,settings,found);foreach(var pair in found.OrderBy(pair=>pair.Key)){var paths=pair.Value;if(paths.Count==1){var path=paths[0];var edgeGrade=NativeCalibrationGradePath.FromDirected(path.Grades).Identity;var blockGrade=BlockGrades(designations,path.Nodes,path.Edges,path.Grades);string grade=blockGrade.Grades.Length>127?NativeDynamicCalibrationZone.UnknownGrade:NativeCalibrationGradePath.FromDirected(blockGrade.Grades).Identity;b.Add(new NativeDynamicCalibrationZone(start,pair.Key,path.Edges,path.Nodes,path.Distance,NativeDynamicCalibrationZone.ComposeBlockKey(start,pair.Key,blockGrade.Blocks,grade),null,grade){BlockIds=blockGrade.Blocks,LegacyKey=NativeDynamicCalibrationZone.ComposeKey(start,pair.Key,path.Edges,edgeGrade),LegacyGrade=edgeGrade});continue;}b.Add(new NativeDynamicCalibrationZone(start,pair.Key,[],[],0,NativeDynamicCalibrationZone.ComposeBlockKey(start,pair.Key,[],NativeDynamicCalibrationZone.UnknownGrade),"dynamic_calibration_path_ambiguous",NativeDynamicCalibrationZone.UnknownGrade){LegacyKey=NativeDynamicCalibrationZone.ComposeKey(start,pair.Key,[],NativeDynamicCalibrationZone.UnknownGrade)});}}return b.ToImmutable();}
    /// <summary>
    /// Node i sits between edge i-1 and edge i, so nodes always has one more entry than edges. A
    /// block with a designated grade takes its directed grade along the outgoing edge first and
    /// falls back to the incoming edge. Otherwise the adjacent edge grades must all be present and
    /// equal. For example, 1.5 and 1.5 give 1.5, but 1.5 and null give null.
    /// </summary>
    internal static (ImmutableArray<Guid> Blocks,ImmutableArray<decimal?> Grades) BlockGrades(BlockDesignations designations,ImmutableArray<Guid> nodes,ImmutableArray<Guid> edges,ImmutableArray<decimal?> edgeGrades)
    {ImmutableArray<Guid>.Builder blocks=ImmutableArray.CreateBuilder<Guid>();ImmutableArray<decimal?>.Builder grades=ImmutableArray.CreateBuilder<decimal?>();for(int index=0;index<nodes.Length;index++){Guid node=nodes[index];if(!designations.IsBlock(node))continue;blocks.Add(node);bool outgoing=index<edges.Length;bool incoming=index>0;if(designations.Grade(node).Present){decimal? directed=outgoing?designations.DirectedGrade(node,edges[index],nodes[index+1],true):null;if(!directed.HasValue&&incoming)directed=designations.DirectedGrade(node,edges[index-1],nodes[index-1],false);grades.Add(directed);continue;}var values=new List<decimal?>(2);if(incoming)values.Add(edgeGrades[index-1]);if(outgoing)values.Add(edgeGrades[index]);grades.Add(values.Count!=0&&values.All(value=>value.HasValue)&&values.Distinct().Count()==1?values[0]:null);}return(blocks.ToImmutable(),grades.ToImmutable());}
/// <summary>
/// Requiring no diagnostic and a positive distance excludes ambiguous zones, since those are built
/// with a diagnostic and zero distance.
/// </summary>
internal static NativeDynamicCalibrationZone? Unique(ImmutableArray<NativeDynamicCalibrationZone> zones,Guid from,Guid to)=>zones.FirstOrDefault(row=>row.FromBlockId==from&&row.ToBlockId==to&&row.Diagnostic is null&&row.DistanceMm>0);
/// <summary>
/// Creates the neighbour list the first time a node is seen, then appends the directed step.
/// </summary>
private static void Add(Dictionary<Guid,List<(Guid Edge,Guid Next,double Length,decimal? DirectedGrade)>> outgoing,Guid from,Guid edge,Guid next,double length,decimal? directedGrade){if(!outgoing.TryGetValue(from,out List<(Guid Edge,Guid Next,double Length,decimal? DirectedGrade)>? values))outgoing[from]=values=[];values.Add((edge,next,length,directedGrade));}
    /// <summary>
    /// Paths stop growing at MaximumPathNodes. Skipping nodes already on the path keeps every path
    /// simple and stops it from returning to the start. Reaching a detector records the path and
    /// ends that branch without searching past it. Each target keeps at most
    /// MaximumAmbiguousExplored paths, which is enough to detect ambiguity without listing every
    /// route.
    /// </summary>
    private static void Explore(Guid start,Guid current,ImmutableArray<Guid> edges,ImmutableArray<Guid> nodes,ImmutableArray<decimal?> grades,double distance,Dictionary<Guid,List<(Guid Edge,Guid Next,double Length,decimal? DirectedGrade)>> outgoing,HashSet<Guid> detectors,NativeDynamicCalibrationSettings settings,Dictionary<Guid,List<(ImmutableArray<Guid> Edges,ImmutableArray<Guid> Nodes,double Distance,ImmutableArray<decimal?> Grades)>> found){if(nodes.Length>=settings.MaximumPathNodes||!outgoing.TryGetValue(current,out List<(Guid Edge,Guid Next,double Length,decimal? DirectedGrade)>? neighbours))return;foreach((Guid edge,Guid next,double length,decimal? directedGrade) in neighbours){if(nodes.Contains(next))continue;ImmutableArray<Guid> nextEdges=edges.Add(edge),nextNodes=nodes.Add(next);ImmutableArray<decimal?> nextGrades=grades.Add(directedGrade);double nextDistance=distance+length;if(next!=start&&detectors.Contains(next)){if(!found.TryGetValue(next,out List<(ImmutableArray<Guid> Edges,ImmutableArray<Guid> Nodes,double Distance,ImmutableArray<decimal?> Grades)>? paths))found[next]=paths=[];if(paths.Count<settings.MaximumAmbiguousExplored)paths.Add((nextEdges,nextNodes,nextDistance,nextGrades));continue;}Explore(start,next,nextEdges,nextNodes,nextGrades,nextDistance,outgoing,detectors,settings,found);}}
}
