/*
 * Declares immutable records for crew paperwork export: a captured document snapshot, a request
 * naming the session, job and output path, and a result.
 */
using System;
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray fields by their backing array, not element by
/// element.
/// </summary>
public sealed record CrewPaperworkDocument(int Version,System.Guid DocumentId,DateTime CapturedAtUtc,string Mode,System.Guid OrganizationId,System.Guid MountId,System.Guid LayoutId,string LayoutName,System.Guid RuntimeSessionId,System.Guid OperatingSessionId,long DefinitionRevision,long Revision,long CompletedTick,string SessionStatus,SimulationEngineerJobObservation Engineer,SimulationConductorJobObservation Conductor,SimulationYardmasterJobObservation Yardmaster,System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> ActualEquipment,System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> CatalogEquipment);
/// <summary>
/// Overwrite and Startup are optional and default to false and null.
/// </summary>
public sealed record CrewPaperworkExportRequest(string Mode,System.Guid OrganizationId,System.Guid MountId,System.Guid LayoutId,System.Guid SessionId,System.Guid EngineerJobId,string OutputPath,bool Overwrite=false,PhysicalStartupRequest? Startup=null);
public sealed record CrewPaperworkExportResult(bool Success,CrewPaperworkReceipt Receipt,string ErrorMessage);
