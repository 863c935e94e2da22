/*
 * Defines the physical inspection read and command endpoints with their byte limits, and the
 * request, result and snapshot records they exchange.
 */
using System.Text.Json;
namespace RenvaTor.Runtime.Contracts;
/// <summary>
/// A request needs a startup with an expected session that passes the startup read-path check, and
/// a nonempty train. Reads must carry no command. Commands must match the train and session, not be
/// "read", and pass the simulation check. Any other path fails.
/// </summary>
public static class PhysicalInspectionProtocol{public const string ReadPath="/api/v1/organization-files/physical-inspection/read";public const string CommandPath="/api/v1/organization-files/physical-inspection/command";public const int MaximumRequestBytes=65_536;public const int MaximumResponseBytes=4_456_448;public static bool ValidRequest(PhysicalInspectionRequest request,string path){PhysicalStartupRequest? startup=request?.Startup;if(startup is null||!startup.ExpectedSessionId.HasValue||!PhysicalStartupProtocol.ValidRequest(startup,"/api/v1/organization-files/physical-startup/read")||request!.TrainId==Guid.Empty)return false;if(path==ReadPath)return request.Command is null;if(path!=CommandPath||request.Command is not {} command||command.TrainId!=request.TrainId||command.SessionId!=startup.ExpectedSessionId||command.Action=="read")return false;return SimulationInspectionProtocol.ValidCommand(command);}}
public sealed record PhysicalInspectionRequest(PhysicalStartupRequest Startup,Guid TrainId,SimulationInspectionCommand? Command=null);
public sealed record PhysicalInspectionResult(bool Success,PhysicalInspectionSnapshot? Inspection,string? ErrorMessage);
public sealed record PhysicalInspectionSnapshot(PhysicalControlSnapshot Control,SimulationInspectionSnapshot Inspection);
