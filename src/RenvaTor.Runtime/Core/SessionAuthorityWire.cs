/*
 * Encodes authority state as UTF-8 JSON bytes for status and mutation replies. Status writes only
 * the snapshot. Mutation first requires a successfully finished hardware write drain, then adds
 * the accept flag, the reason and, when asked for and accepted, the admission receipt. Serialize
 * always writes active, lease_generation and the expiry and id keys, writing the last three as
 * nulls when the session is inactive.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;
internal static class SessionAuthorityWire
{
 internal static byte[] Status(SessionAuthoritySnapshot snapshot)=>
 Serialize(snapshot,null,null,false);
 internal static byte[] Mutation(SessionAuthorityResult result,
 bool includeAdmissionReceipt=false)
 {
 // A pending, faulted or canceled drain throws instead of encoding.
 if(result.WriteDrain.Completion.IsCompletedSuccessfully is not true) {
  throw new InvalidOperationException("hardware_writes_not_drained");
 }
 return Serialize(result.Snapshot,result.Accepted,result.Reason,
  includeAdmissionReceipt&&result.Accepted);
 }
 static byte[] Serialize
  (SessionAuthoritySnapshot snapshot,bool? accepted,string? reason,bool receipt)
 {
 using var output=new MemoryStream();try{using(var json=new Utf8JsonWriter(output)){
 json.WriteStartObject();if(accepted is not null)json.WriteBoolean("accepted",accepted.Value);
 json.WriteBoolean("active",snapshot.Active);json.WriteNumber("lease_generation",snapshot.LeaseGeneration);
 if(snapshot.Active){
  // Active snapshots must carry an expiry. It is converted to UTC first, so 12:00 at +02:00 prints
  // as 10:00:00.000Z.
  json.WriteString("expires_at_utc",snapshot.ExpiresAtUtc!.Value.ToUniversalTime().ToString(
  "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture));
  json.WriteString("layout_id",snapshot.LayoutId);json.WriteString("session_id",snapshot.SessionId);
 }else{json.WriteNull("expires_at_utc");json.WriteNull("layout_id");json.WriteNull("session_id");}
 // The reason is omitted when it is null or empty, so Status replies never carry one.
 if(!string.IsNullOrEmpty(reason))json.WriteString("reason",reason);
 // The receipt is written only with the caller's flag, an active snapshot and a passing policy
 // check.
 if(receipt&&snapshot.Active&&AdmissionReceiptPolicy.IsValid(snapshot.Receipt))
 {
  var item=snapshot.Receipt!;
  json.WriteStartObject("admission_receipt");
  json.WriteString("receipt_token",item.ReceiptToken);
  json.WriteString("package_nonce",item.PackageNonce);
  json.WriteString("encrypted_payload_sha256",item.EncryptedPayloadSha256);
  json.WriteString("layout_id",item.LayoutId);json.WriteString("session_id",item.SessionId);
  json.WriteNumber("lease_generation",item.LeaseGeneration);
  json.WriteEndObject();
 }
 // ToArray returns a separate copy, so zeroing the stream's own buffer in finally leaves the
 // result intact.
 json.WriteEndObject();}return output.ToArray();}finally{if(output.TryGetBuffer(out var buffer))
 CryptographicOperations.ZeroMemory(buffer);}
 }
}
