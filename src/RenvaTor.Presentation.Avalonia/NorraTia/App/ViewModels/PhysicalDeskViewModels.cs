/*
 * View models for a desk settings screen: capability toggles whose user edits report back through
 * a callback, and an editor that turns typed industry-spot fields into an IndustrySpotDefinition
 * and a save request. In the editor, each state-changing setter runs the private Changed hook, and
 * so does each car-type choice. That hook marks the editor edited, refreshes the derived
 * HasChanges, IsValid, Preview and TrackDescription, and then calls the owner's callback. TrySpot
 * is the single parse-and-validate path that HasChanges, IsValid, Preview and Request all use.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed record HardwareDriverChoice(string Code, string Label, string EndpointHint);

public sealed class HardwareCapabilityChoice : ObservableObject
{
    private readonly Action<HardwareCapabilityChoice> changed;
    private bool enabled, allowed;

    public HardwareCapabilityChoice(HardwareConnectionCapabilities.Capability flag, string label, Action<HardwareCapabilityChoice> changed)
    {
        this.changed=changed; Flag=flag; Label=label;
    }

    public HardwareConnectionCapabilities.Capability Flag{get;}
    public string Label{get;}
    /// <summary>
    /// Only a real change to the value reaches the owner's callback, so setting the same value
    /// twice reports once.
    /// </summary>
    public bool Enabled{get=>enabled;set{if(SetProperty(ref enabled,value))changed(this);}}
    public bool Allowed{get=>allowed;private set=>SetProperty(ref allowed,value);}
    /// <summary>
    /// Writes the field directly, so the changed callback is not raised for updates pushed from
    /// outside. Allowed is permits OR value, so an enabled capability stays allowed and can still
    /// be switched off; for example, permits false with value true gives Allowed true.
    /// </summary>
    internal void Apply(bool value,bool permits){SetProperty(ref enabled,value);Allowed=permits|value;}
}
public sealed class IndustrySpotEditorViewModel : ObservableObject
{
    private readonly Action changed;
    private readonly IndustrySpotDefinition? original;
    private readonly Guid spotId;
    private SimulationIndustrySite? site;
    private SimulationPlacementEdge? edge;
    /// <summary>
    /// A new spot starts as a load with capacity 1 and a 1-to-1 cycle range, and with empty name,
    /// interval and commodity.
    /// </summary>
    private string name="",from="",to="",capacity="1",commodity="",operation="load",minimum="1",maximum="1";
    private bool available,edited,@remove;public
    IndustrySpotEditorViewModel(
        IndustrySpotsSnapshot catalog,
        Action changed,
        IndustrySpotDefinition? saved=null
    ){
        this.changed=changed;
        original=saved;
        // A new spot gets its id once here, so every TrySpot call during the edit produces the
        // same SpotId.
        spotId=saved?.SpotId??Guid.NewGuid();
        Sites=catalog.Sites;
        // If the saved node is absent from the catalog, or nothing was saved, the first site is
        // used; with an empty catalog, site and edge stay null.
        site=Sites.FirstOrDefault(row=>Equals(row.NodeId,saved?.IndustryNodeId))??Sites.FirstOrDefault();
        edge=site?.Edges.FirstOrDefault(row=>Equals(row.EdgeId,saved?.EdgeId))??site?.Edges.FirstOrDefault();
        if(saved is not null){
            name=saved.Name;
            from=Number(saved.FromMm);to=Number(saved.ToMm);
            capacity=Number(saved.CapacityCars);commodity=saved.Commodity;
            operation=saved.Operation;minimum=Number(saved.MinimumCycles);
            maximum=Number(saved.MaximumCycles);
        }
        // Saved car types missing from the catalog are still listed so saving keeps them; ordinal
        // Distinct drops duplicates, and only saved labels start accepted.
        CarTypes=Enumerable.Concat(
            catalog.CarTypes,
            saved?.AcceptedCarTypes??ImmutableArray<string>.Empty
        ).Distinct(StringComparer.Ordinal)
         .Select(
             label=>new IndustrySpotCarTypeChoice(
                 label,
                 saved?.AcceptedCarTypes.Contains(label)==true,
                 Changed
             )
         ).ToImmutableArray();
    }
    public ImmutableArray<SimulationIndustrySite> Sites{get;}
    public ImmutableArray<SimulationPlacementEdge> Edges=>site?.Edges??ImmutableArray<SimulationPlacementEdge>.Empty;
    public ImmutableArray<IndustrySpotCarTypeChoice> CarTypes{get;}
    public string[] Operations{get;}={"load","unload"};
    public bool Available{get=>available;internal set=>SetProperty(ref available,value);}
    public bool IsExisting=>original is not null;
    /// <summary>
    /// Stays false until some setter has run Changed, even for a new spot. After that, removal, a
    /// new spot or an unparseable form count as changes, and otherwise SameSpot decides.
    /// </summary>
    public bool HasChanges=>edited&&(
        Remove||original is null||!TrySpot(out var value)||
        !IndustrySpotsValidation.SameSpot(original,value)
    );
    /// <summary>
    /// Removing is valid only for a spot that was already saved.
    /// </summary>
    public bool IsValid=>Remove?IsExisting:TrySpot(out _);
    public bool Remove{get=>@remove;set{if(SetProperty(ref @remove,value))Changed();}}
    public SimulationIndustrySite? Site
    {
        get=>site;

        set
        {
            // The incoming value is matched by NodeId so the stored instance comes from Sites;
            // unknown nodes and reselecting the current node are ignored.
            var selected=Sites.FirstOrDefault(row=>Equals(row.NodeId,value?.NodeId));
            if(selected is null||Equals(selected.NodeId,site?.NodeId))return;

            if(SetProperty(ref site,selected))
            {
                edge=selected.Edges.FirstOrDefault();
                // The old interval belonged to the previous track, so both ends are cleared and
                // the first edge of the new site is chosen.
                from=to="";
                OnPropertyChanged(nameof(Edges));
                OnPropertyChanged(nameof(Edge));
                OnPropertyChanged(nameof(FromText));
                OnPropertyChanged(nameof(ToText));
                Changed();
            }
        }
    }
    public SimulationPlacementEdge? Edge{get=>edge;set{if(SetProperty(ref edge,value))Changed();}}
    public string Name{get=>name;set{if(SetProperty(ref name,value??""))Changed();}}
    public string FromText{get=>from;set{if(SetProperty(ref from,value??""))Changed();}}
    public string ToText{get=>to;set{if(SetProperty(ref to,value??""))Changed();}}
    public string CapacityText{get=>capacity;set{if(SetProperty(ref capacity,value??""))Changed();}}
    public string Commodity{get=>commodity;set{if(SetProperty(ref commodity,value??""))Changed();}}
    public string Operation{get=>operation;set{if(SetProperty(ref operation,value??""))Changed();}}
    public string MinimumText{get=>minimum;set{if(SetProperty(ref minimum,value??""))Changed();}}
    public string MaximumText{get=>maximum;set{if(SetProperty(ref maximum,value??""))Changed();}}
    /// <summary>
    /// The edge! is safe because TrySpot succeeds only with a non-null edge.
    /// </summary>
    public string Preview=>Remove?"Save to remove this spot from future service choices. Existing industry work keeps its original settings.":TrySpot(out var value)?$"{value.Name}: {value.FromMm:0.###} to {value.ToMm:0.###} mm on {edge!.Name}. Capacity {value.CapacityCars}; {value.Operation} {value.Commodity}; {value.MinimumCycles} to {value.MaximumCycles} operating cycles.":"Choose the industry and measured track interval, then enter a name, capacity, commodity and whole operating-cycle range.";
    public string TrackDescription=>edge is null?"Choose a measured industry track.":$"Measured track: {edge.LengthMm:0.###} mm. Coordinates follow its source-to-target direction.";
    internal bool TrySpot(out IndustrySpotDefinition value){
        value=null!;
        // Site and edge must belong to the current lists. AllowDecimalPoint rejects signs, spaces
        // and exponents, so "-5" or " 5" fails, and toMm must not pass the edge length.
        // NumberStyles.None accepts digits only, and checks such as order between the two ends are
        // left to ValidSpot.
        if(site is null||!Sites.Contains(site)||edge is null||!Edges.Contains(edge)||
         !double.TryParse(from,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var fromMm)||
         !double.TryParse(to,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var toMm)||toMm>edge.LengthMm||
         !int.TryParse(capacity,NumberStyles.None,CultureInfo.InvariantCulture,out var capacityCars)||
         !int.TryParse(minimum,NumberStyles.None,CultureInfo.InvariantCulture,out var minimumCycles)||
         !int.TryParse(maximum,NumberStyles.None,CultureInfo.InvariantCulture,out var maximumCycles))return false;
        // Name and Commodity are trimmed, but Operation is passed as typed.
        value=new IndustrySpotDefinition(spotId,site.NodeId,Name.Trim(),edge.EdgeId,fromMm,toMm,capacityCars,
            CarTypes.Where(row=>row.IsAccepted).Select(row=>row.Label).ToImmutableArray(),Operation,Commodity.Trim(),minimumCycles,maximumCycles);
        return IndustrySpotsValidation.ValidSpot(value);
    }
    internal SaveIndustrySpotRequest? Request(ReadIndustrySpotsRequest read)
    {
        // Removing a never-saved spot falls through to a normal save. A save carries the parsed
        // spot, or the method returns null if the spot is invalid; a removal carries only
        // original.SpotId. Both copy the read request's ids and expected revisions.
        if(!Remove||original is null)return TrySpot(out var value)?new(read.MountId,read.LayoutId,read.ExpectedCatalogRevision,read.ExpectedDefinitionRevision,value,null):null;return new(read.MountId,read.LayoutId,read.ExpectedCatalogRevision,read.ExpectedDefinitionRevision,null,original.SpotId);
    }
    private void Changed()
    {
        edited=true;

        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(TrackDescription));
        changed();
    }

    /// <summary>
    /// Invariant formatting matches the invariant parsing in TrySpot, so 12.5 shows as "12.5" and a
    /// capacity of 3 shows as "3".
    /// </summary>
    private static string Number(double value)=>value.ToString(CultureInfo.InvariantCulture);
}
public sealed class IndustrySpotCarTypeChoice:ObservableObject
{
    private Action changed;
    private bool isAccepted;
    public IndustrySpotCarTypeChoice(string label,bool accepted,Action changed){this.changed=changed;isAccepted=accepted;Label=label;}
    public string Label{get;}
    /// <summary>
    /// Toggling acceptance runs the editor's Changed hook, so HasChanges and Preview pick up the
    /// new car-type list.
    /// </summary>
    public bool IsAccepted{get=>isAccepted;set{if(SetProperty(ref isAccepted,value))changed();}}
}
