/*
 * Stores micro-node certificate enrolments keyed by node id, lowercase fingerprint, organization
 * and layout, either in memory only or in a JSON file in a private directory. Open creates the
 * directory and loads the file once. Queries read the records under a lock. Enroll and Revoke
 * build a copy, write it through Persist, and swap it in only after the write succeeds. Enrolling
 * a new fingerprint revokes the node's other fingerprints in the same organization and layout.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace RenvaTor.Runtime.Core.MicroNodes;
internal sealed partial class MicroNodeTrustStore{internal const string FileName="micro-node-trust.json";private const int MaximumFileBytes=4194304;private const int MaximumRecords=4096;private readonly string? path;private readonly object gate=new();private Dictionary<string,MicroNodeTrustRecord> records=new(StringComparer.Ordinal);
 private MicroNodeTrustStore(string? path)=>this.path=path;
 internal static MicroNodeTrustStore InMemory()=>new(null);
 internal static MicroNodeTrustStore Open(string directory){
  ArgumentException.ThrowIfNullOrWhiteSpace(directory);if(!Path.IsPathFullyQualified(directory))throw new ArgumentException("micro_node_trust_absolute_root_required");
  PrivateDirectoryPublication.CreatePrivate(directory);var value=new MicroNodeTrustStore(Path.Combine(directory,FileName));value.Load();return value;
 }
 /// <summary>
 /// Only the fingerprint is lowercased, so "Node" and "node" are separate keys while "AB…" and
 /// "ab…" share one. For example, ("n1","AB…",org,layout) gives "n1|ab…|org|layout".
 /// </summary>
 private static string Key(string nodeId,string fingerprint,Guid organizationId,Guid layoutId)=>$"{nodeId}|{fingerprint.ToLowerInvariant()}|{organizationId:D}|{layoutId:D}";
 internal bool IsTrusted(string nodeId,string fingerprint,Guid organizationId,Guid layoutId,DateTimeOffset now){
  // The lookup goes through the composite key, so a mixed-case fingerprint still matches. The
  // record must be unrevoked and expire strictly after now; the organization and layout checks
  // repeat what the key already encodes.
  if(string.IsNullOrEmpty(nodeId)||fingerprint is null||fingerprint.Length!=64)return false;
  lock(gate)return records.TryGetValue(Key(nodeId,fingerprint,organizationId,layoutId),out var value)&&!value.Revoked&&value.ExpiresAtUtc>now&&value.OrganizationId==organizationId&&value.LayoutId==layoutId;
 }
 internal bool HasActiveEnrollment(string nodeId,Guid organizationId,Guid layoutId,DateTimeOffset now){
  lock(gate)return records.Values.Any(record=>record.NodeId==nodeId&&!record.Revoked&&record.ExpiresAtUtc>now&&record.OrganizationId==organizationId&&record.LayoutId==layoutId);
 }
 internal bool Enroll(
  string nodeId,
  string certificatePem,
  string fingerprint,
  DateTimeOffset expiresAtUtc,
  DateTimeOffset now,
  string activationTranscriptId,
  Guid organizationId,
  Guid layoutId)
 {
  // These checks run before the lock. The supplied fingerprint, lowercased, must equal in constant
  // time the one computed from the PEM, and the certificate must pass the self-signed leaf check
  // for the span from now to expiresAtUtc. A PEM that does not parse yields an empty string, which
  // cannot match 64 characters.
  if(string.IsNullOrEmpty(nodeId)||
     fingerprint is null||
     fingerprint.Length!=64||
     string.IsNullOrEmpty(activationTranscriptId)||
     organizationId==Guid.Empty||
     layoutId==Guid.Empty||
     expiresAtUtc<=now||
     !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(FingerprintOfPem(certificatePem)??string.Empty),Encoding.ASCII.GetBytes(fingerprint.ToLowerInvariant()))||
     !MicroNodeCertificates.IsUsableSelfSignedLeaf(certificatePem,now,expiresAtUtc))return false;
  lock(gate){
   var next=new Dictionary<string,MicroNodeTrustRecord>(records,StringComparer.Ordinal);
   // This node's other fingerprints in the same organization and layout are marked revoked, not
   // removed. Re-enrolling the same fingerprint reaches the overwrite below, which resets Revoked
   // to false.
   foreach(var (key,record) in records) if(record.NodeId==nodeId&&record.OrganizationId==organizationId&&record.LayoutId==layoutId&&!string.Equals(record.Fingerprint,fingerprint,StringComparison.OrdinalIgnoreCase))next[key]=record with{Revoked=true};
   next[Key(nodeId,fingerprint,organizationId,layoutId)]=new(nodeId,certificatePem,fingerprint.ToLowerInvariant(),now,expiresAtUtc,activationTranscriptId,organizationId,layoutId,false);
   // Nothing is ever removed, so revoked records count toward the 4096 cap. Once the cap is
   // reached, every enrolment under a new key fails.
   if(next.Count>MaximumRecords||!Persist(next))return false;records=next;return true;
  }
 }
 internal bool Revoke(string nodeId,string? fingerprint,Guid organizationId,Guid layoutId){
  // A null fingerprint revokes every live record of the node in that organization and layout. When
  // nothing changes, it returns false without writing; the trailing assignment yields true once it
  // is reached.
  lock(gate){var next=new Dictionary<string,MicroNodeTrustRecord>(records,StringComparer.Ordinal);bool changed=false;foreach(var (key,record) in records)if(record.NodeId==nodeId&&record.OrganizationId==organizationId&&record.LayoutId==layoutId&&!record.Revoked&&(fingerprint is null||string.Equals(record.Fingerprint,fingerprint,StringComparison.OrdinalIgnoreCase))){next[key]=record with{Revoked=true};changed=true;}return changed&&Persist(next)&&(records=next)!=null;}
 }
 /// <summary>
 /// Records returns a snapshot sorted by node id, then fingerprint, the same order Persist writes.
 /// FingerprintOfPem returns null for blank text, text over 16384 characters, or a certificate that
 /// fails to parse.
 /// </summary>
 internal IReadOnlyList<MicroNodeTrustRecord> Records(){lock(gate)return records.Values.OrderBy(record=>record.NodeId,StringComparer.Ordinal).ThenBy(record=>record.Fingerprint,StringComparer.Ordinal).ToArray();}internal static string? FingerprintOfPem(string certificatePem){if(string.IsNullOrWhiteSpace(certificatePem)||certificatePem.Length>16384)return null;try{using var certificate=X509Certificate2.CreateFromPem(certificatePem.AsSpan());return MicroNodeCertificates.Fingerprint(certificate);}catch(CryptographicException){return null;}catch(ArgumentException){return null;}}
 /// <summary>
 /// Reads the file Persist writes. A missing file is an empty store; a file that is too large,
 /// of another version or with a malformed record is refused rather than silently dropped, so
 /// no enrolment is lost by the next write.
 /// </summary>
 private void Load(){
  if(path is null||!File.Exists(path))return;
  byte[] bytes;
  using(var stream=WorkingStoreFiles.OpenPrivate(path,FileMode.Open)){
   if(stream.Length>MaximumFileBytes)throw new InvalidDataException("micro_node_trust_file_too_large");
   bytes=new byte[stream.Length];stream.ReadExactly(bytes);
  }
  var loaded=new Dictionary<string,MicroNodeTrustRecord>(StringComparer.Ordinal);
  try{
   var root=JsonNode.Parse(bytes) as JsonObject??throw new InvalidDataException("micro_node_trust_file_invalid");
   if(root["version"]?.GetValue<int>()!=1||root["records"] is not JsonArray array||array.Count>MaximumRecords)throw new InvalidDataException("micro_node_trust_file_invalid");
   foreach(var node in array){
    if(node is not JsonObject row)throw new InvalidDataException("micro_node_trust_file_invalid");
    // A missing field makes the null-forgiving access throw NullReferenceException, and a wrong
    // JSON type throws InvalidOperationException. The catch below turns these into
    // InvalidDataException, so Open fails instead of starting empty.
    var record=new MicroNodeTrustRecord(
     row["node_id"]!.GetValue<string>(),
     row["certificate_pem"]!.GetValue<string>(),
     row["fingerprint"]!.GetValue<string>(),
     DateTimeOffset.Parse(row["enrolled_at"]!.GetValue<string>(),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
     DateTimeOffset.Parse(row["expires_at"]!.GetValue<string>(),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
     row["activation_transcript_id"]!.GetValue<string>(),
     Guid.ParseExact(row["organization_id"]!.GetValue<string>(),"D"),
     Guid.ParseExact(row["layout_id"]!.GetValue<string>(),"D"),
     row["revoked"]!.GetValue<bool>());
    // Rows are re-keyed from their own fields, so when two rows share a key, the last one wins.
    loaded[Key(record.NodeId,record.Fingerprint,record.OrganizationId,record.LayoutId)]=record;
   }
  }
  catch(Exception error)when(error is JsonException or FormatException or InvalidOperationException or NullReferenceException){throw new InvalidDataException("micro_node_trust_file_invalid",error);}
  lock(gate)records=loaded;
 }
 private bool Persist(Dictionary<string,MicroNodeTrustRecord> next){if(path is null)return true;
  var array=new JsonArray();foreach(var record in next.Values.OrderBy(record=>record.NodeId,StringComparer.Ordinal).ThenBy(record=>record.Fingerprint,StringComparer.Ordinal))array.Add(new JsonObject{["node_id"]=record.NodeId,["certificate_pem"]=record.CertificatePem,["fingerprint"]=record.Fingerprint,["enrolled_at"]=record.EnrolledAtUtc.ToString("O",CultureInfo.InvariantCulture),["expires_at"]=record.ExpiresAtUtc.ToString("O",CultureInfo.InvariantCulture),["activation_transcript_id"]=record.ActivationTranscriptId,["organization_id"]=record.OrganizationId.ToString("D"),["layout_id"]=record.LayoutId.ToString("D"),["purpose"]="mqtt_micro_node",["revoked"]=record.Revoked});
  var bytes=JsonSerializer.SerializeToUtf8Bytes(new JsonObject{["version"]=1,["records"]=array});
  // The new content goes to a uniquely named file in the same directory, is flushed to disk, and
  // is then moved over the store file, so the store is replaced by one complete write instead of
  // being rewritten in place. The finally block deletes the pending file if the move did not
  // happen.
  var pending=Path.Combine(Path.GetDirectoryName(path)!,"micro-node-trust-pending-"+Guid.NewGuid().ToString("N"));
  try{using(var stream=WorkingStoreFiles.OpenPrivate(pending,FileMode.CreateNew)){stream.Write(bytes);stream.Flush(flushToDisk:true);WorkingStoreFiles.RequireOpenFile(stream);}File.Move(pending,path,overwrite:true);return true;}
  catch(Exception error)when(error is IOException or UnauthorizedAccessException or InvalidDataException){RuntimeTrace.Write("micro-node trust store write refused: "+error.GetType().Name);return false;}
  finally{try{if(File.Exists(pending))File.Delete(pending);}catch(IOException){}catch(UnauthorizedAccessException){}}
 }
}
