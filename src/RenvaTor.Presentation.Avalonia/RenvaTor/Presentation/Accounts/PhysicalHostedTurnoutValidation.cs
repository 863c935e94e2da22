/*
 * Validates hosted-turnout panel snapshots and the results of read, grant and revoke requests
 * against them. ValidSnapshot checks a panel on its own. Matches first requires the request to be
 * valid for its path, then checks that the returned panel echoes the request's startup
 * expectations and the previous panel's identity. For grant or revoke it finds the request's
 * client through Live and checks its end state with Granted or Withdrawn. Turnout lists are
 * compared with SamePoint rather than by plain string equality.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using P = RenvaTor.Runtime.Contracts.PhysicalHostedTurnoutProtocol;
namespace RenvaTor.Presentation.Accounts;
public static class PhysicalHostedTurnoutValidation{
 static bool Reason(string? reason)=>reason==null||PhysicalStartupValidation.ValidReason(reason);
 static bool Hu(string?value)=>value!=null&&value.Length is>0 and<=512&&!value.Any(char.IsControl);
 /// <summary>
 /// Accepts 1 to 500 valid identities with no two that SamePoint treats as the same point; each id
 /// is compared with every earlier one.
 /// </summary>
 static bool TurnoutSet(ImmutableArray<string>?ids)=>ids is {IsDefault:false}value&&value.Length is>0 and<=500&&value.All(id=>PhysicalDispatchProtocol.ValidIdentity(id,true))&&Enumerable.Range(0,value.Length).All(index=>!value.Take(index).Any(prior=>PhysicalDispatchValidation.SamePoint(prior,value[index])));
 /// <summary>
 /// Granted clients must carry a nonempty GrantId and ActorId and a valid turnout set, while other
 /// statuses carry none of the three. A pending request id and resource id appear together or not
 /// at all, and the capacity reason is only allowed when there are no clients.
 /// </summary>
 public static bool ValidSnapshot(PhysicalHostedTurnoutSnapshot?value)
  =>value is not null&&value.OrganizationId!=default&&value.MountId!=default&&value.LayoutId!=default&&value.RuntimeId!=default&&value.SessionId!=default&&value.CatalogRevision>0&&value.DefinitionRevision>0&&value.Revision>0&&!value.Clients.IsDefault&&value.Clients.Length<=500
  &&value.CatalogReason is null or"physical_hosted_turnout_catalog_capacity"&&(value.CatalogReason is null||value.Clients.IsEmpty)
  &&!value.Clients.Any(row=>row is null||row.ClientId==default||row.SourceId==default||row.ConnectionId==default||!Hu(row.Hu)||row.Status is not("none"or"granted"or"closed"or"suspended")||row.Status=="granted"==(row.GrantId is null||row.GrantId==Guid.Empty)||row.Status=="granted"==(row.ActorId is null||row.ActorId==Guid.Empty)||!Reason(row.Reason)||row.Status=="granted"!=TurnoutSet(row.AllowedTurnoutIds)||(row.Status!="granted"&&(row.GrantId!=null||row.ActorId!=null||row.AllowedTurnoutIds!=null)||row.PendingRequestId.HasValue==(row.PendingResourceId==null)||row.PendingRequestId==Guid.Empty||row.PendingResourceId!=null&&!PhysicalDispatchProtocol.ValidIdentity(row.PendingResourceId,true)))
  &&value.Clients.Select(row=>row.ClientId).Distinct().Count()==value.Clients.Length;
 /// <summary>
 /// A missing panel passes only for a failed result. A successful grant or revoke also needs the
 /// revision past ExpectedRevision. With a previous panel it also needs the same client at the same
 /// source and connection, plus either a grant id differing from the earlier one or, for revoke, an
 /// earlier grant equal to the revoked one that no client still holds. Any other successful path
 /// fails.
 /// </summary>
 public static bool Matches(PhysicalHostedTurnoutResult result,PhysicalHostedTurnoutRequest request,string path,Guid?actor=null,PhysicalHostedTurnoutSnapshot?previous=null)
  =>P.ValidRequest(request,path)&&result is not null&&(result.Success?result.ErrorMessage is null:PhysicalStartupValidation.ValidReason(result.ErrorMessage))
  &&(result.Panel is not {} panel?!result.Success:ValidSnapshot(panel)&&panel.MountId==request.Startup.MountId&&panel.LayoutId==request.Startup.LayoutId&&panel.RuntimeId==request.Startup.ExpectedRuntimeId&&panel.SessionId==request.Startup.ExpectedSessionId&&panel.CatalogRevision==request.Startup.ExpectedCatalogRevision&&panel.DefinitionRevision==request.Startup.ExpectedDefinitionRevision
  &&(previous is null||panel.OrganizationId==previous.OrganizationId&&panel.SessionId==previous.SessionId&&panel.RuntimeId==previous.RuntimeId&&panel.MountId==previous.MountId&&panel.LayoutId==previous.LayoutId)
  &&(!result.Success||path=="/api/v1/organization-files/physical-hosted-turnouts/read"||(panel.Revision>request.ExpectedRevision&&Live(panel,request.ClientId) is {} live&&(previous is null||Live(previous,request.ClientId) is {} before&&before.SourceId==live.SourceId&&before.ConnectionId==live.ConnectionId
  &&(path=="/api/v1/organization-files/physical-hosted-turnouts/grant"?Granted(live,request,actor)&&live.GrantId!=before.GrantId:(path=="/api/v1/organization-files/physical-hosted-turnouts/revoke"&&before.GrantId==request.GrantId&&Withdrawn(live,request.GrantId)&&panel.Clients.All(row=>row.GrantId!=request.GrantId))))
  &&(path=="/api/v1/organization-files/physical-hosted-turnouts/grant"?Granted(live,request,actor):path=="/api/v1/organization-files/physical-hosted-turnouts/revoke"&&Withdrawn(live,request.GrantId)&&panel.Clients.All(row=>row.GrantId!=request.GrantId)))));
 /// <summary>
 /// Live yields null for a missing or empty client id. Granted also requires the recorded actor to
 /// equal the expected one when given, and Withdrawn requires a nonempty grant id and a client
 /// cleared of grant, actor and turnouts.
 /// </summary>
 static PhysicalHostedTurnoutClient?Live(PhysicalHostedTurnoutSnapshot panel,Guid?clientId)=>clientId is not {}id||id==Guid.Empty?null:panel.Clients.FirstOrDefault(row=>row.ClientId==id);static bool Granted(PhysicalHostedTurnoutClient live,PhysicalHostedTurnoutRequest request,Guid?actor)
  =>live.Status=="granted"&&live.GrantId is {}id&&id!=default&&live.ActorId is {}recordedActor&&recordedActor!=default&&(actor is not {}expected||recordedActor==expected)&&live.SourceId!=default
  &&SameAllowed(live.AllowedTurnoutIds,request.TurnoutIds);static bool Withdrawn(PhysicalHostedTurnoutClient live,Guid?grantId)=>grantId is {}id&&id!=Guid.Empty&&live.GrantId!=id&&live.Status!="granted"&&live.GrantId==null&&live.ActorId==null&&live.AllowedTurnoutIds==null;
 /// <summary>
 /// Besides equal lengths, each side must cover the other under SamePoint, so the order of ids does
 /// not matter.
 /// </summary>
 static bool SameAllowed(ImmutableArray<string>? actual,string[] expected)=>TurnoutSet(actual)&&expected is {Length:>0}requested&&actual!.Value.Length==requested.Length&&requested.All(id=>actual.Value.Any(row=>PhysicalDispatchValidation.SamePoint(row,id)))&&actual.Value.All(row=>requested.Any(id=>PhysicalDispatchValidation.SamePoint(row,id)));}
