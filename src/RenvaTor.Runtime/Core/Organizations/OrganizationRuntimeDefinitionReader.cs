/*
 * Builds a layout's runtime definition from an organization's stored design. It first checks that
 * the design belongs to the expected organization and layout, then admits each artifact by exact
 * path and size. The admitted bytes go to per-area readers, whose results are folded into one
 * normalized definition. Read is the only non-private method, and the artifact dictionary it
 * builds is passed to ReadDecoders, ReadSchedules, ReadCalibrations and ReadEpisodes. Decoders,
 * schedules and calibrations follow one rule: a typed artifact wins; otherwise an imported source
 * needs a marker stating that no source is present. The trailing record pairs a mounted layout's
 * definition with its captured state.
 */
using System.Collections.Immutable; using System.Security.Cryptography; using System.Text; using System.Text.Json; using RenvaTor.Runtime.Contracts; namespace RenvaTor.Runtime.Core.Organizations; internal static class OrganizationRuntimeDefinitionReader { private static readonly UTF8Encoding StrictUtf8 = new(false, true); private static readonly string[] RuntimePaths = ["layout/layout.json","layout/hardware-map.json","layout/micro-nodes.json","layout/signal-masts.json","layout/signal-head-bindings.json","layout/interlocking-routes.json","signaling/systems.json","layout/signal-custom-rules.json","layout/turnout-control.json","layout/movable-devices.json","layout/automation-objects.json","layout/automation-rules.json","layout/automation-tables.json","causal-rules/accumulators.json","reference/episode-contexts.json","config/fast-clock.json","config/panels.json","config/hardware.json","roster/inventory.json","roster/consists.json","roster/decoders.json","roster/function-macros.json","roster/calibrations.rscal","roster/speed-profiles.json","roster/learned-materializations.json","layout/automation-schedules.json","layout/yard-routes.json","layout/places.json","layout/element-restrictions.json","layout/sounds.json","layout/turnout-sets.json","import/source.json","import/schedule-materialization.json","import/decoder-materialization.json","import/calibration-materialization.json","design/block-stop-geometry.json","native/operating-territories.json","design/industry-spots.json","design/hardware-state-compatibility.json"]; internal static LayoutRuntimeDefinition Read(OrganizationLayoutDesign design, Guid expectedOrganizationId, Guid expectedLayoutId) { ArgumentNullException.ThrowIfNull(design); if (expectedOrganizationId==Guid.Empty||expectedLayoutId==Guid.Empty||design.OrganizationId!=expectedOrganizationId||design.LayoutId!=expectedLayoutId) throw new InvalidDataException("organization_scope_mismatch"); if (design.DefinitionRevision<=0||(design.Definition.IsDefaultOrEmpty||design.Definition.Length>16777216)||design.Artifacts==null||!OrganizationFileStore.WithinArtifactCap(design.Artifacts)) throw new InvalidDataException("organization_design_payload_invalid");
        // Declared layout sounds may reference library sounds installed after project creation; startup catalog verification is the safety boundary.
        ImmutableArray<string> paths=RuntimeLayoutSoundsReader.AudioPaths(design.Artifacts.TryGetValue("layout/sounds.json",out var soundPayload)?soundPayload.AsMemory():(ReadOnlyMemory<byte>?)null);
        // The dictionary uses ordinal keys, so lookups below need the exact path. The running
        // total starts at the definition's length, so the main layout counts toward the same
        // budget as the artifacts.
        Dictionary<string,ImmutableArray<byte>> artifacts=new(StringComparer.Ordinal); long cap=design.Definition.Length;
        // A key that matches a known path or declared sound path only when case is ignored is
        // rejected, so "Layout/Places.json" fails instead of being silently skipped.
        // layout/layout.json is refused because the definition already arrives in
        // design.Definition. Each artifact may be at most 16 MiB and the total at most 128 MiB.
        // For example, a 10 MiB definition plus eight 15 MiB artifacts passes at 115 MiB after
        // seven and throws on the eighth at 130 MiB.
        foreach(var artifact in design.Artifacts){var canonical=RuntimePaths.Concat(paths).FirstOrDefault(path=>path.Equals(artifact.Key,StringComparison.OrdinalIgnoreCase)); if(canonical!=null && canonical!=artifact.Key)throw new InvalidDataException("organization_runtime_artifact_name_invalid"); if(artifact.Key=="layout/layout.json")throw new InvalidDataException("organization_runtime_definition_duplicated");if(artifact.Value.IsDefault||artifact.Value.Length>16777216)throw new InvalidDataException("organization_artifact_size_invalid");cap+=artifact.Value.Length;if(cap>134217728)throw new InvalidDataException("organization_catalog_size_limit");artifacts.Add(artifact.Key,artifact.Value);}
        // R is for required artifacts: a missing or empty entry throws with the path appended to
        // the message. It returns a fresh array copy.
        ReadOnlyMemory<byte> R(string path)=>artifacts.TryGetValue(path,out var bytes)&&!bytes.IsDefaultOrEmpty?bytes.ToArray():throw new InvalidDataException("organization_runtime_artifact_required:"+path);
        // O is for optional artifacts: it returns null only when the key is absent, so a present
        // but empty artifact yields empty memory and is left to its reader.
        ReadOnlyMemory<byte>? O(string path)=>artifacts.TryGetValue(path,out var bytes)?new ReadOnlyMemory<byte>(bytes.ToArray()):(ReadOnlyMemory<byte>?)null;
        // These five are read up front, so a missing panel, hardware or roster artifact fails
        // before any layout parsing starts.
        ReadOnlyMemory<byte> panelBytes=R("config/panels.json"),hardwareBytes=R("config/hardware.json"),inventoryBytes=R("roster/inventory.json"),consistBytes=R("roster/consists.json"),learnedBytes=R("roster/learned-materializations.json");
        // The layout reader takes the definition plus optional layout artifacts, and any of them
        // may be null.
        var layout=LayoutRuntimeDefinitionReader.Read(expectedLayoutId,design.Definition.ToArray(),O("layout/hardware-map.json"),O("layout/micro-nodes.json"),O("layout/signal-masts.json"),O("layout/interlocking-routes.json"),O("signaling/systems.json"),O("layout/signal-custom-rules.json"),O("layout/turnout-control.json"),O("layout/movable-devices.json"),O("layout/automation-objects.json"),O("config/fast-clock.json"),O("layout/signal-head-bindings.json"),O("layout/automation-rules.json"),O("layout/automation-tables.json"));
        // The strict encoder throws on invalid UTF-8 instead of substituting characters. That
        // exception is rewrapped so callers see the same InvalidDataException type as every other
        // rejection here.
        RuntimePanelDocument panel; try{panel=RuntimePanelDocumentReader.ReadNativeDocument(expectedLayoutId,StrictUtf8.GetString(panelBytes.Span));}catch(DecoderFallbackException ex){throw new InvalidDataException("organization_panel_encoding_invalid",ex);}
        // The seed is turned into a snapshot scoped to this layout, then RequireExact rejects it
        // under a hardware scope error.
        var hardware=HardwareConfigurationJson.Snapshot(expectedLayoutId,HardwareConfigurationJson.ReadSeed(hardwareBytes),true);
        HardwareConfigurationDatabase.RequireExact(hardware,"organization_hardware_scope_invalid");
        // Inventory and consists are read first, learned materializations are applied for this
        // organization and layout, and then the decoder catalog and macro bodies replace the
        // fields on the resulting roster.
        var roster=OrganizationLearnedRosterReader.Apply(learnedBytes,expectedOrganizationId,expectedLayoutId,RuntimeRosterReader.Read(inventoryBytes,consistBytes)) with {DecoderCatalog=ReadDecoders(artifacts),MacroBodies=RuntimeRosterMacroBodyReader.Read(O("roster/function-macros.json"))};
        var schedules=ReadSchedules(artifacts);
        var calibrations=ReadCalibrations(artifacts,expectedOrganizationId);
        // A yard-route error is appended to diagnostics instead of thrown, and Places and
        // ElementRestrictions are read against that updated layout. Sounds receive O so they can
        // fetch audio artifacts by path. The assembled layout then passes through
        // DetectorTimingTable.Attach, ThreeWayTurnoutDefinitions.Normalize and
        // AuthoredScheduleDirections.Resolve in that order. Virtual contact references are checked
        // on the result before it is returned. Absent territories become null and absent
        // accumulators become Absent.
        calibrations.CreateSpeedController(roster);var yard=LayoutYardRouteReader.Read(O("layout/yard-routes.json"),layout);if(yard.Error!=null)layout=layout with{Diagnostics=[..layout.Diagnostics,yard.Error]}; var normalized=AuthoredScheduleDirections.Resolve(ThreeWayTurnoutDefinitions.Normalize(DetectorTimingTable.Attach(layout with { YardRoutes=yard.Routes,Places=RuntimePlacesReader.Read(O("layout/places.json"),layout),ElementRestrictions=ElementRestrictionReader.Read(O("layout/element-restrictions.json"),layout with{PanelDocument=panel}),Sounds=RuntimeLayoutSoundsReader.Read(O("layout/sounds.json"),O),TurnoutSets=RuntimeTurnoutSetReader.Read(O("layout/turnout-sets.json")),PanelDocument=panel,HardwareConfiguration=hardware,Roster=roster,AuthoredSchedules=schedules,StaticCalibrations=calibrations, BlockStopGeometry=OrganizationBlockStopGeometry.Read(design,null),IndustrySpots=OrganizationIndustrySpots.Read(design), HardwareStateCompatibility=OrganizationHardwareConnections.ReadStateCompatibility(design),
                OperatingTerritories=artifacts.TryGetValue("native/operating-territories.json",out var operatingTerritoryBytes)?OperatingTerritoryCatalog.Read(operatingTerritoryBytes.ToArray(),expectedOrganizationId,layout,design.DefinitionRevision):null,
                EpisodeContexts=ReadEpisodes(artifacts,expectedOrganizationId,expectedLayoutId),
                Accumulators=artifacts.TryGetValue("causal-rules/accumulators.json",out var accumulatorBytes)
                    ?NativeAccumulatorCatalog.Read(accumulatorBytes.AsSpan(),expectedOrganizationId,expectedLayoutId)
                    :NativeAccumulatorCatalog.Absent})));NativeVirtualContactReferences.Require(normalized);return NativeTrainFactReferences.Hold(normalized);}
    /// <summary>
    /// With import/source.json but no typed decoders, a missing marker yields
    /// RetainedSourceRequired. The marker must be exactly
    /// {"schemaVersion":1,"sourcePresent":false}; adding a third property or setting sourcePresent
    /// to true throws.
    /// </summary>
    private static RuntimeDecoderCatalog ReadDecoders(Dictionary<string,ImmutableArray<byte>> artifacts){if(artifacts.TryGetValue("roster/decoders.json",out var decoders))return RuntimeDecoderCatalogReader.Read(decoders.ToArray());if(!artifacts.ContainsKey("import/source.json"))return RuntimeDecoderCatalog.Absent;if(!artifacts.TryGetValue("import/decoder-materialization.json",out var decoderMarker))return RuntimeDecoderCatalog.RetainedSourceRequired;var decoderDoc=RuntimeDefinitionJson.Parse(decoderMarker.ToArray(),512);if(decoderDoc.ValueKind!=JsonValueKind.Object||decoderDoc.EnumerateObject().Count()!=2||!decoderDoc.TryGetProperty("schemaVersion",out var dsv)||dsv.ValueKind!=JsonValueKind.Number||!dsv.TryGetInt32(out var ddv)||ddv!=1||!decoderDoc.TryGetProperty("sourcePresent",out var dsp)||dsp.ValueKind!=JsonValueKind.False)throw new InvalidDataException("decoder_materialization_invalid");return RuntimeDecoderCatalog.Absent;}
    private static ImmutableArray<RenvaTor.Runtime.Contracts.EpisodeAuthorityContext> ReadEpisodes(Dictionary<string,ImmutableArray<byte>> artifacts,Guid organization,Guid layout){
        // Without episode contexts the result is empty, and import/source.json is not consulted.
        if(!artifacts.TryGetValue("reference/episode-contexts.json",out var canonical))return ImmutableArray<RenvaTor.Runtime.Contracts.EpisodeAuthorityContext>.Empty;
        // Episode contexts are accepted only when an import source exists to vouch for them.
        if(!artifacts.TryGetValue("import/source.json",out var source))throw new InvalidDataException("episode_package_provenance_required");
        // The source must name this organization and layout and record a SHA-256 for the episode
        // file equal to its hex hash, compared ignoring case. A mismatch throws
        // provenance_changed, which the filter below does not catch. Missing properties, wrong
        // value kinds, bad GUIDs or malformed JSON, including those raised inside ReadPackage,
        // surface as provenance_invalid.
        try{using var provenance=JsonDocument.Parse(source.ToArray());var payloadHash=Convert.ToHexStringLower(SHA256.HashData(canonical.AsSpan()));if(provenance.RootElement.GetProperty("organizationId").GetGuid()!=organization||provenance.RootElement.GetProperty("identity").GetProperty("layoutId").GetGuid()!=layout||!provenance.RootElement.GetProperty("sourceArtifactSha256").GetProperty("reference/episode-contexts.json").GetString()!.Equals(payloadHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("episode_package_provenance_changed");return NativeEpisodeCatalog.ReadPackage(canonical.ToArray(),organization,layout);}
        catch(Exception ex) when(ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {throw new InvalidDataException("episode_package_provenance_invalid",ex);}
    }
    /// <summary>
    /// Same decision order as ReadDecoders: a typed .rscal file is read with the organization id.
    /// Otherwise, with no import source the result is Absent, an import source without a marker
    /// gives RetainedSourceRequired, and a valid marker gives Absent.
    /// </summary>
    private static RuntimeStaticCalibrationCatalog ReadCalibrations(Dictionary<string,ImmutableArray<byte>> artifacts,Guid organizationId){if(artifacts.TryGetValue("roster/calibrations.rscal",out var bytes))return RuntimeStaticCalibrationReader.Read(bytes.ToArray(),organizationId);if(!artifacts.ContainsKey("import/source.json"))return RuntimeStaticCalibrationCatalog.Absent;if(!artifacts.TryGetValue("import/calibration-materialization.json",out var marker))return RuntimeStaticCalibrationCatalog.RetainedSourceRequired;var doc=RuntimeDefinitionJson.Parse(marker.ToArray(),512);if(doc.ValueKind!=JsonValueKind.Object||doc.EnumerateObject().Count()!=2||!doc.TryGetProperty("schemaVersion",out var sv)||sv.ValueKind!=JsonValueKind.Number||!sv.TryGetInt32(out var version)||version!=1||!doc.TryGetProperty("sourcePresent",out var sp)||sp.ValueKind!=JsonValueKind.False)throw new InvalidDataException("calibration_materialization_invalid");return RuntimeStaticCalibrationCatalog.Absent;}
    private static AuthoredScheduleCatalog ReadSchedules(Dictionary<string,ImmutableArray<byte>> artifacts){if(artifacts.TryGetValue("layout/automation-schedules.json",out var typed))return AuthoredScheduleReader.Read(typed.ToArray());
        // A layout never imported has no schedules to carry, so Absent is returned.
        if(!artifacts.ContainsKey("import/source.json"))return AuthoredScheduleCatalog.Absent;
        // An import without this marker means schedules still exist only in the retained source.
        if(!artifacts.TryGetValue("import/schedule-materialization.json",out var marker))return AuthoredScheduleCatalog.RetainedSourceRequired;
        var doc=RuntimeDefinitionJson.Parse(marker.ToArray(),512);
        // The marker is accepted only as an object with exactly these two properties,
        // schemaVersion equal to the integer 1 and sourcePresent literally false.
        if(doc.ValueKind!=JsonValueKind.Object||doc.EnumerateObject().Count()!=2||
           !doc.TryGetProperty("schemaVersion",out var sv)||sv.ValueKind!=JsonValueKind.Number||!sv.TryGetInt32(out var v)||v!=1||
           !doc.TryGetProperty("sourcePresent",out var sp)||sp.ValueKind!=JsonValueKind.False)
            throw new InvalidDataException("schedule_materialization_invalid");
        return AuthoredScheduleCatalog.Absent;} }
/// <summary>
/// Besides the constructor fields, the capture carries episode, NPC crew, rulebook, accumulator and
/// source-binding state as init-only properties.
/// </summary>
internal sealed record OrganizationRuntimeLayoutCapture(Guid MountId,Guid OrganizationId,long DefinitionRevision,LayoutRuntimeDefinition Definition,OrganizationStateCheckpoint State,OrganizationImportedState? ImportedState=null){
    internal RenvaTor.Runtime.Contracts.EpisodeContextSnapshot Episode{get;init;}
    internal OrganizationNpcCrewCapture NpcCrew{get;init;}
    internal OrganizationRulebookCapture Rulebooks{get;init;}
    /// <summary>
    /// Accumulators start as Empty rather than default, so a capture created without them still
    /// holds a usable set.
    /// </summary>
    internal NativeAccumulatorPersistedSet Accumulators{get;init;}=NativeAccumulatorPersistedSet.Empty;
    internal RuntimeSourceBinding SourceBinding{get;init;}}
