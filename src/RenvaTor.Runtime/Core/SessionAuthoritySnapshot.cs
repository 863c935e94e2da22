/*
 * An immutable view of session authority state; its defaults describe an inactive session at
 * generation zero with no receipt.
 */
using System.Text.Json.Serialization;
using NorraTia.RenvaTor.Contracts;
namespace RenvaTor.Runtime.Core;
internal sealed record SessionAuthoritySnapshot(
 bool Active=false,bool OperationsSuspended=false,bool Projected=false,
 Guid SessionId=default,Guid LayoutId=default,Guid ActivationRequestId=default,
 long LeaseGeneration=0,DateTimeOffset? ExpiresAtUtc=null,
 OperateSessionAdmissionReceipt? Receipt=null)
{
 /// <summary>
 /// Kept out of JSON serialization.
 /// </summary>
 [JsonIgnore] internal NativeHardwareOperatingLease? NativeBinding { get; init; }
 /// <summary>
 /// Leaves ids, expiry and receipt out of text output.
 /// </summary>
 public override string ToString()=>
 $"SessionAuthority(Active={Active}, Projected={Projected}, Generation={LeaseGeneration})";
}
