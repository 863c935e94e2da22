/*
 * Checks the crew history stored in a package's SQLite state database against the package's signed
 * claims, then rebuilds the crew state that history produces. CrewSignedChainValidator opens the
 * database and checks the exporter metadata and the single base snapshot against the claims. It
 * then walks every crew pending change in sequence order, linking each one to the previous digest
 * and checking its signature, revision, scope and times. The result is a CrewSignedChainEvidence
 * record. CrewStateReplay.Reconstruct takes that record and applies each mutation's before and
 * after deltas to a copy of the base snapshot. If the history ended in a completed session, the
 * rebuilt state must hold no crew authority.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// LastDigest is the chain digest of the last accepted mutation, or the signed genesis digest when
/// there are none. TerminalOpsSessionId is set only when the final mutation completes the session.
/// </summary>
public sealed record CrewSignedChainEvidence(long BaseRevision,JsonElement BaseSnapshot,IReadOnlyList<ParsedCrewMutation> Mutations,string LastDigest,Guid? TerminalOpsSessionId);

public static partial class CrewSignedChainValidator
{
    /// <summary>
    /// The row query asks for one more row than this. Reading that extra row is what makes the loop
    /// report the history as too long.
    /// </summary>
    const int MaximumMutations=10_000;
    /// <summary>
    /// Equals 4 MiB. It caps the snapshot's stored byte length and its character count.
    /// </summary>
    const int MaximumSnapshotBytes=4_194_304;
    /// <summary>
    /// Passes no binding, so the signing key must come from BoundInstallPublicKey in the signed
    /// claims.
    /// </summary>
    public static CrewSignedChainEvidence Validate(string databasePath,RspkgPayload payload,TimeProvider? timeProvider=null)=>ValidateCore(databasePath,payload,timeProvider,null);
    /// <summary>
    /// The binding's Claims must be the same object instance as the payload's CrewAuthority, not
    /// just an equal value.
    /// </summary>
    internal static CrewSignedChainEvidence ValidateWithBinding(string databasePath,RspkgPayload payload,TimeProvider timeProvider,CrewInstallBinding binding)=>ValidateCore(databasePath,payload,timeProvider,binding);
    /// <summary>
    /// Reads the signed crew history of a package's state database: the immutable base row, every
    /// crew mutation (pending change type 10) in sequence order, each one chained to the one before
    /// it from the signed genesis digest and signed by the bound installation's Ed25519 key.
    /// Without a binding the key comes from the signed claims, so locally anchored claims need one.
    /// </summary>
    static CrewSignedChainEvidence ValidateCore(string databasePath,RspkgPayload payload,TimeProvider? timeProvider,CrewInstallBinding? binding)
    {
        ArgumentNullException.ThrowIfNull(databasePath);ArgumentNullException.ThrowIfNull(payload);
        var claims=payload.CrewAuthority??throw Invalid("Signed crew claims are required for crew history.");
        var identity=payload.Identity??throw Invalid("package_offline_identity_missing");
        if(binding is not null&&!ReferenceEquals(binding.Claims,claims))throw Invalid("Crew install binding belongs to another package.");
        // The binding's key takes precedence. Otherwise the base64 key from the claims is decoded,
        // and if neither exists the call fails.
        byte[] publicKey=binding?.PublicKey.ToArray()
            ??(claims.BoundInstallPublicKey is { } boundKey?Convert.FromBase64String(boundKey):throw Invalid("Locally anchored crew history requires the local installation."));
        // Any key that is not exactly 32 bytes is refused before the database is opened.
        if(publicKey.Length!=32)throw Invalid("Crew signing key is invalid.");
        // The clock is read once, so every row's times are compared against the same instant.
        var now=(timeProvider??TimeProvider.System).GetUtcNow();
        try
        {
            using var connection=PackageSnapshotDatabase.Open(databasePath);
            // Both of these tables are mandatory. pending_changes is optional and is checked
            // further down.
            RequireTable(connection,"schema_meta");RequireTable(connection,"offline_crew_authority_base");
            ValidateExporterMetadata(connection,claims);
            var (baseRevision,baseSnapshot)=ReadBase(connection,claims,payload.OrganizationId,identity.LayoutId);
            var mutations=new List<ParsedCrewMutation>();var mutationIds=new HashSet<Guid>();
            // The chain starts from the signed genesis digest and the base revision. long.MinValue
            // lets any positive first sequence pass the ordering check.
            string previousDigest=claims.CrewMutationGenesisDigest;long revision=baseRevision;long lastSequence=long.MinValue;
            DateTimeOffset? lastMutatedAt=null;Guid? terminal=null;
            // Without a pending_changes table the chain is empty; one that is there must be a table.
            if(ObjectType(connection,"pending_changes") is { } pendingType)
            using(var command=connection.CreateCommand())
            {
                // A view or index with this name is refused, not read.
                if(pendingType!="table")throw Invalid("Pending changes must be a real table.");
                // Rows of other change types carry no chain columns; every crew row carries them all.
                command.CommandText="SELECT 1 FROM pending_changes WHERE change_type<>$crew AND (crew_authority_revision IS NOT NULL OR chain_previous_digest IS NOT NULL OR chain_digest IS NOT NULL OR install_signature IS NOT NULL) LIMIT 1";
                command.Parameters.AddWithValue("$crew",CrewMutationChangeType);
                if(command.ExecuteScalar() is not null)throw Invalid("A non-crew pending change carries crew chain metadata.");
                // Ordering by id as well as sequence gives a fixed order, but the strict sequence
                // check still refuses equal sequences. The last column is the payload's byte
                // length, which is checked before the text is read.
                command.CommandText="SELECT id,sequence,created_at,crew_authority_revision,chain_previous_digest,chain_digest,install_signature,payload_json,length(CAST(payload_json AS BLOB)) FROM pending_changes WHERE change_type=$crew ORDER BY sequence,id LIMIT $limit";
                command.Parameters.AddWithValue("$limit",MaximumMutations+1);
                using var reader=command.ExecuteReader();
                while(reader.Read())
                {
                    // This check sits at the top of the loop. With 10,000 rows accepted, reading
                    // row 10,001 throws here.
                    if(mutations.Count==MaximumMutations)throw Invalid("Crew mutation history exceeds its limit.");
                    // Each Text call refuses a value that is NULL, is not stored as text, or is
                    // longer than its character cap.
                    var rowId=Text(reader,0,64);var sequence=Integer(reader,1);var createdAt=PendingUtc(Text(reader,2,64));
                    var rowRevision=Integer(reader,3);var chainPrevious=Text(reader,4,64);var chainDigest=Text(reader,5,64);var signature=Text(reader,6,88);
                    // Only payloads of 1 to 524,288 stored bytes are read.
                    if(reader.IsDBNull(8)||reader.GetInt64(8) is <=0 or >524_288L)throw Invalid("Crew mutation payload size is invalid.");
                    var json=Text(reader,7,524_288);
                    // Sequences are strictly increasing and revisions follow the base one by one.
                    if(sequence<=0||sequence<=lastSequence)throw Invalid("Crew mutation order is malformed or duplicated.");
                    // A CompleteSession mutation must be the last row. Any row after it throws.
                    if(terminal is not null)throw Invalid("Crew mutation follows the completed session.");
                    // With base revision 7, the first row must carry 8, the next 9, and so on.
                    if(rowRevision!=checked(revision+1))throw Invalid("Crew authority revision does not follow the chain.");
                    // Each row must name the digest that the previous row produced, or the genesis
                    // digest for the first row.
                    if(chainPrevious!=previousDigest)throw Invalid("Crew mutation chain is broken.");
                    var mutation=CrewMutationPayloadParser.Parse(identity.PackageNonce,rowRevision,chainPrevious,claims.CrewAuthorityBaseDigest,json);
                    var input=mutation.SigningInput;
                    // The row id text must parse to the mutation id that was signed. The HashSet
                    // refuses an id that appears a second time.
                    if(!MatchesGuid(rowId,input.MutationId)||!mutationIds.Add(input.MutationId))throw Invalid("Crew mutation identity differs from its pending row or repeats.");
                    if(input.OrganizationId!=payload.OrganizationId||input.LayoutId!=identity.LayoutId)throw Invalid("Crew mutation belongs to another organization or layout.");
                    // The signature covers the canonical bytes through the chain digest.
                    if(!CrewMutationSignatureVerifier.Verify(publicKey,input,chainDigest,signature))throw Invalid("Crew mutation signature or chain digest is invalid.");
                    // Neither the signed time nor the row time may lie ahead of the clock, and no row
                    // is written before its mutation is made.
                    if(mutation.MutatedAtUtc>now+TimestampTolerance||createdAt>now+TimestampTolerance||createdAt<mutation.MutatedAtUtc-TimestampTolerance)throw Invalid("Crew mutation time is out of range.");
                    // Times may step back by up to the tolerance. After a mutation at 12:00:00,
                    // one at 11:56:00 passes and one at 11:54:00 fails.
                    if(lastMutatedAt is { } last&&mutation.MutatedAtUtc<last-TimestampTolerance)throw Invalid("Crew mutation times run backwards.");
                    if(input.Operation==NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewAuthorityMutation.CompleteSession)
                    {
                        // The completed session must be the signed plant session of this package.
                        var session=mutation.Session;
                        // Richness is compared ignoring case. A missing plant_session_id or
                        // richness property counts as a mismatch.
                        if(!SnapshotGuid(session,"plant_session_id",claims.PlantSessionId)||!session.TryGetProperty("richness",out var richness)||!string.Equals(richness.GetString(),claims.SessionRichness,StringComparison.OrdinalIgnoreCase))throw Invalid("Completed session differs from the signed session claims.");
                        terminal=input.OpsSessionId;
                    }
                    // The chain state moves forward only after every check on the row has passed.
                    // The next row is therefore compared with this row's digest, revision,
                    // sequence and time.
                    mutations.Add(mutation);previousDigest=chainDigest;revision=rowRevision;lastSequence=sequence;lastMutatedAt=mutation.MutatedAtUtc;
                }
            }
            // With no pending_changes table, or no crew rows, the result has an empty mutation
            // list and the genesis digest.
            return new CrewSignedChainEvidence(baseRevision,baseSnapshot,mutations,previousDigest,terminal);
        }
        catch(SqliteException exception){throw new InvalidDataException("Package crew history could not be read.",exception);}
    }
    /// <summary>
    /// The change_type value that marks a crew mutation row in pending_changes.
    /// </summary>
    const long CrewMutationChangeType=10;
    static void RequireTable(SqliteConnection connection,string name)
    {
        // A missing object returns null and a view returns "view". Both fail this pattern.
        if(ObjectType(connection,name) is not "table")throw Invalid("Crew evidence requires the "+name+" table.");
    }
    /// <summary>
    /// NOCASE matching can find one name in two casings; that is refused as ambiguous.
    /// </summary>
    static string? ObjectType(SqliteConnection connection,string name)
    {
        // LIMIT 2 is enough to detect a second object whose name matches in another casing.
        using var command=connection.CreateCommand();command.CommandText="SELECT type FROM sqlite_master WHERE name=$name COLLATE NOCASE LIMIT 2";
        command.Parameters.AddWithValue("$name",name);
        using var reader=command.ExecuteReader();
        if(!reader.Read())return null;
        // A NULL type becomes an empty string, which then matches no expected type.
        var type=reader.IsDBNull(0)?"":reader.GetString(0);
        if(reader.Read())throw Invalid("Crew evidence objects are ambiguous.");
        return type;
    }
    /// <summary>
    /// The base is one row: its revision and the exact snapshot text whose domain digest the
    /// package signs. The snapshot must name this organization, layout and plant session.
    /// </summary>
    static (long Revision,JsonElement Snapshot) ReadBase(SqliteConnection connection,SignedCrewAuthorityClaims claims,Guid organization,Guid layout)
    {
        // LIMIT 2 lets a second row be detected. The byte length comes before the text so the size
        // is checked before the snapshot is read.
        using var command=connection.CreateCommand();command.CommandText="SELECT revision,length(CAST(snapshot_json AS BLOB)),snapshot_json FROM offline_crew_authority_base LIMIT 2";
        using var reader=command.ExecuteReader();
        if(!reader.Read())throw Invalid("Crew authority base is missing.");
        var revision=Integer(reader,0);
        if(reader.IsDBNull(1)||reader.GetInt64(1) is <=0 or >MaximumSnapshotBytes)throw Invalid("Crew authority base snapshot size is invalid.");
        var text=Text(reader,2,MaximumSnapshotBytes);
        // The duplicate check runs only after the first row has been fully validated and read.
        if(reader.Read())throw Invalid("Crew authority base is duplicated.");
        // 9,007,199,254,740,991 is 2^53 − 1, the largest integer a double holds exactly.
        // SnapshotInteger compares through double, so this cap keeps that comparison exact.
        if(revision<0||revision>9_007_199_254_740_991L)throw Invalid("Crew authority base revision is invalid.");
        var expected=Convert.FromHexString(claims.CrewAuthorityBaseDigest);
        var actual=Convert.FromHexString(NorraTia.Application.Services.RenvaTor.Rspkg.RspkgCrewAuthorityIntegrity.ComputeBaseDigest(text));
        // The digest covers the exact stored text, before any JSON parsing. FixedTimeEquals
        // returns false when the two lengths differ.
        if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected,actual))throw Invalid("Crew authority base differs from its signed digest.");
        JsonElement root;
        // Clone keeps the root element usable after the document is disposed. Nesting deeper than
        // 32 levels fails to parse.
        try{using var document=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=32});root=document.RootElement.Clone();}
        catch(JsonException exception){throw new InvalidDataException("Crew authority base is not JSON.",exception);}
        // The snapshot's own revision must equal the row's revision column, and its schema_version
        // must be 2.
        if(root.ValueKind!=JsonValueKind.Object||!SnapshotInteger(root,"schema_version",2)||!SnapshotInteger(root,"revision",revision)||!SnapshotGuid(root,"organization_id",organization)||!SnapshotGuid(root,"layout_id",layout)||!SnapshotGuid(root,"plant_session_id",claims.PlantSessionId)
            ||!root.TryGetProperty("session_richness",out var richness)||richness.ValueKind!=JsonValueKind.String||!string.Equals(richness.GetString(),claims.SessionRichness,StringComparison.OrdinalIgnoreCase))
            throw Invalid("Crew authority base names another scope or revision.");
        return (revision,root);
    }
    static void ValidateExporterMetadata(SqliteConnection connection,SignedCrewAuthorityClaims claims)
    {
        // Only three keys are wanted. LIMIT 4 lets a repeated key be read so that TryAdd can
        // refuse it.
        using var command=connection.CreateCommand();command.CommandText="SELECT key,value,length(CAST(value AS BLOB)) FROM schema_meta\nWHERE key IN ('exporting_user_id','plant_session_id','session_richness') ORDER BY key LIMIT 4";
        using var reader=command.ExecuteReader();var metadata=new Dictionary<string,string>(StringComparer.Ordinal);
        while(reader.Read())
        {
            // Each value must be 1 to 128 stored bytes. Keys are capped at 64 characters.
            if(reader.IsDBNull(2)||reader.GetInt64(2) is <=0 or >128L||!metadata.TryAdd(Text(reader,0,64),Text(reader,1,128)))throw Invalid("Crew exporter metadata is malformed or duplicated.");
        }
        // Exactly three distinct keys must be present. Here session_richness must match the claims
        // exactly, including case.
        if(metadata.Count!=3||!Guid.TryParse(metadata.GetValueOrDefault("exporting_user_id"),out var user)||user!=claims.ExportingUserId||!Guid.TryParse(metadata.GetValueOrDefault("plant_session_id"),out var session)||session!=claims.PlantSessionId||metadata.GetValueOrDefault("session_richness")!=claims.SessionRichness)throw Invalid("Crew exporter metadata differs from signed issuer claims.");
    }
    /// <summary>
    /// Numbers are compared as doubles. A value of 2.0 matches 2, while 2.5, infinities and NaN
    /// never match.
    /// </summary>
    static bool SnapshotInteger(JsonElement root,string name,long expected)=>root.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetDouble(out var number)&&double.IsFinite(number)&&Math.Truncate(number)==number&&number==expected;
    static bool SnapshotGuid(JsonElement root,string name,Guid expected)=>root.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String&&Guid.TryParse(value.GetString(),out var guid)&&guid==expected;
    /// <summary>
    /// The stored value must be an SQLite integer. A numeric text or real value is refused.
    /// </summary>
    static long Integer(SqliteDataReader reader,int ordinal)=>reader.IsDBNull(ordinal)||reader.GetFieldType(ordinal)!=typeof(long)?throw Invalid("Crew row requires integer metadata."):reader.GetInt64(ordinal);
    /// <summary>
    /// The limit counts UTF-16 characters, not bytes.
    /// </summary>
    static string Text(SqliteDataReader reader,int ordinal,int maximumCharacters)=>reader.IsDBNull(ordinal)||reader.GetFieldType(ordinal)!=typeof(string)?throw Invalid("Crew row requires text metadata."):reader.GetString(ordinal).Length>maximumCharacters?throw Invalid("Crew row field exceeds its limit."):reader.GetString(ordinal);
    static bool MatchesGuid(string text,Guid expected)=>Guid.TryParse(text,out var parsed)&&parsed==expected;
    static DateTimeOffset PendingUtc(string text)
    {
        // A 19-character value with a space at index 10, as in SQLite's "YYYY-MM-DD HH:MM:SS",
        // becomes "YYYY-MM-DDTHH:MM:SSZ".
        if(text.Length==19&&text[10]==' ')text=text[..10]+"T"+text[11..]+"Z";
        // A value of at least 19 characters with no Z and no '+' or '-' after the date part has no
        // offset. Z is appended so it is read as UTC.
        if(text.Length>=19&&text[^1]!='Z'&&!text.AsSpan(10).Contains('+')&&!text.AsSpan(10).Contains('-'))text+="Z";
        // Wrapping the text in a JSON string lets System.Text.Json parse it as ISO 8601. A result
        // of DateTimeOffset.MinValue is refused.
        return JsonSerializer.SerializeToElement(text).TryGetDateTimeOffset(out var value)&&value!=DateTimeOffset.MinValue?value:throw Invalid("Crew pending row creation time is invalid.");
    }

    static InvalidDataException Invalid(string message)=>new(message);
    /// <summary>
    /// Five minutes, used for future times, for row time before mutation time, and for times that
    /// run backwards.
    /// </summary>
    static readonly TimeSpan TimestampTolerance=TimeSpan.FromMinutes(5);
}

/// <summary>
/// Replays the evidence's mutations over its base snapshot. It trusts the order and contents that
/// CrewSignedChainValidator has already checked.
/// </summary>
internal static class CrewStateReplay
{
    internal static JsonElement Reconstruct(CrewSignedChainEvidence history)
    {
        // Comparing the snapshot with itself fails on duplicate property names, non-finite
        // numbers, or two array items with the same id. A clean snapshot always equals itself.
        if(!Equivalent(history.BaseSnapshot,history.BaseSnapshot))throw Invalid("Crew base contains ambiguous identities, duplicate properties or non-finite numbers.");
        JsonObject state=JsonNode.Parse(history.BaseSnapshot.GetRawText())as JsonObject??throw Invalid("Crew base must be an object.");
        // Within each mutation, members are applied first, then the assignments delta into
        // active_assignments, then personas. The revision is then set to the signed one.
        foreach(var item in history.Mutations){Apply(state,item,"members","members",false);Apply(state,item,"assignments","active_assignments",true);Apply(state,item,"npc_personas","npc_personas",false);state["revision"]=item.SigningInput.AuthorityRevision;}
        var result=JsonSerializer.SerializeToElement(state);
        // A completed session must leave no active assignment, no on-duty member and no working
        // persona.
        if(history.TerminalOpsSessionId is not null&&!HasZeroAuthority(result))throw Invalid("Completed session retains crew authority.");
        return result;
    }
    static void Apply(JsonObject aggregate,ParsedCrewMutation mutation,string deltaName,string aggregateName,bool assignments)
    {
        // The target must be an array of at most 4096 rows before the delta is applied.
        if(aggregate[aggregateName]is not JsonArray rows||rows.Count>4096)throw Invalid("Crew aggregate array is unavailable or oversized.");
        var before=mutation.Before.GetProperty(deltaName);var after=mutation.After.GetProperty(deltaName);
        // Each side of a delta may list at most four items.
        if(before.GetArrayLength()>4||after.GetArrayLength()>4)throw Invalid("Crew delta is oversized.");
        var removed=new HashSet<Guid>();
        foreach(var item in before.EnumerateArray())
        {
            if(!TryId(item,out var id)||!removed.Add(id))throw Invalid("Crew before identity is invalid or duplicated.");
            // Every aggregate row must carry a valid id. The single row with the before item's id
            // is located, and a second match throws.
            var index=-1;for(int i=0;i<rows.Count;i++){if(!TryId(JsonSerializer.SerializeToElement(rows[i]),out var existing))throw Invalid("Crew aggregate identity is invalid.");if(existing==id){if(index>=0)throw Invalid("Crew aggregate identity is duplicated.");index=i;}}
            // The before item must equal the current row exactly. A delta written against a
            // different state is refused, not merged.
            if(index<0||!Equivalent(JsonSerializer.SerializeToElement(rows[index]),item))throw Invalid("Crew before projection differs from reconstructed state.");
            // Removed rows are re-added from the after side only when they appear there again.
            rows.RemoveAt(index);
        }
        var added=new HashSet<Guid>();
        foreach(var item in after.EnumerateArray())
        {
            if(!TryId(item,out var id)||!added.Add(id))throw Invalid("Crew after identity is invalid or duplicated.");
            if(assignments)
            {
                if(!item.TryGetProperty("status",out var status)||status.ValueKind!=JsonValueKind.String||status.GetString() is not ("Active" or "Released"))throw Invalid("Crew assignment status is invalid.");
                // A Released assignment is dropped, not added. A before Active item paired with an
                // after Released item therefore leaves active_assignments.
                if(status.GetString()=="Released")continue;
            }
            // An after item may not reuse an id still present. Only ids removed by the before
            // side, or new ids, can be added.
            foreach(var existing in rows)if(!TryId(JsonSerializer.SerializeToElement(existing),out var existingId)||existingId==id)throw Invalid("Crew replacement collides with reconstructed state.");
            rows.Add(JsonNode.Parse(item.GetRawText()));
        }
        // The 4096 cap applies again after additions.
        if(rows.Count>4096)throw Invalid("Crew reconstructed array exceeds its limit.");
    }
    /// <summary>
    /// Compares two JSON values by structure. Property order is ignored, and numbers compare as
    /// finite doubles, so 1 equals 1.0.
    /// </summary>
    internal static bool Equivalent(JsonElement left,JsonElement right)
    {
        if(left.ValueKind!=right.ValueKind)return false;
        switch(left.ValueKind)
        {
            case JsonValueKind.Null:return true;case JsonValueKind.String:return left.GetString()==right.GetString();
            case JsonValueKind.Number:return left.TryGetDouble(out var x)&&right.TryGetDouble(out var y)&&double.IsFinite(x)&&double.IsFinite(y)&&x==y;
            case JsonValueKind.True:case JsonValueKind.False:return true;
            // A repeated property name on either side makes the values unequal.
            case JsonValueKind.Object:var map=new Dictionary<string,JsonElement>(StringComparer.Ordinal);foreach(var property in right.EnumerateObject())if(!map.TryAdd(property.Name,property.Value))return false;var seen=new HashSet<string>(StringComparer.Ordinal);
                foreach(var property in left.EnumerateObject())if(!seen.Add(property.Name)||!map.TryGetValue(property.Name,out var other)||!Equivalent(property.Value,other))return false;return seen.Count==map.Count;
            case JsonValueKind.Array:if(left.GetArrayLength()!=right.GetArrayLength())return false;var a=left.EnumerateArray().ToArray();var b=right.EnumerateArray().ToArray();
                // When every item on both sides has a valid id, the arrays are matched by id, not
                // by position. A repeated id makes them unequal.
                if(a.All(item=>TryId(item,out _))&&b.All(item=>TryId(item,out _))){var byId=new Dictionary<Guid,JsonElement>();foreach(var item in b){TryId(item,out var id);if(!byId.TryAdd(id,item))return false;}foreach(var item in a){TryId(item,out var id);if(!byId.Remove(id,out var match)||!Equivalent(item,match))return false;}return true;}
                // Arrays without ids on every item are compared position by position.
                return a.Zip(b).All(pair=>Equivalent(pair.First,pair.Second));
            // Undefined values never compare equal.
            default:return false;
        }
    }
    /// <summary>
    /// The leading assignment only sets id so the short-circuit can return. The id must be a
    /// non-empty GUID in lowercase hyphenated "D" form, so uppercase or braced text is refused.
    /// </summary>
    static bool TryId(JsonElement item,out Guid id)=>(id=Guid.Empty)==Guid.Empty&&item.ValueKind==JsonValueKind.Object&&item.TryGetProperty("id",out var value)&&value.ValueKind==JsonValueKind.String&&Guid.TryParseExact(value.GetString(),"D",out id)&&id!=Guid.Empty&&value.GetString()==id.ToString("D");
    /// <summary>
    /// Requires no active assignments. Every member must have null active_assignment_id and
    /// connected_throttle_id and a status other than OnDuty, and every persona a state other than
    /// Working.
    /// </summary>
    static bool HasZeroAuthority(JsonElement aggregate)
    {
        if(!aggregate.TryGetProperty("active_assignments",out var assignments)||assignments.ValueKind!=JsonValueKind.Array||assignments.GetArrayLength()!=0||!aggregate.TryGetProperty("members",out var members)||members.ValueKind!=JsonValueKind.Array||!aggregate.TryGetProperty("npc_personas",out var personas)||personas.ValueKind!=JsonValueKind.Array)return false;
        // A member missing any of these properties counts as still holding authority.
        foreach(var item in members.EnumerateArray())if(item.ValueKind!=JsonValueKind.Object||!item.TryGetProperty("active_assignment_id",out var assignment)||assignment.ValueKind!=JsonValueKind.Null||!item.TryGetProperty("connected_throttle_id",out var throttle)||throttle.ValueKind!=JsonValueKind.Null||!item.TryGetProperty("status",out var status)||status.ValueKind!=JsonValueKind.String||status.GetString()=="OnDuty")return false;
        foreach(var item in personas.EnumerateArray())if(item.ValueKind!=JsonValueKind.Object||!item.TryGetProperty("state",out var state)||state.ValueKind!=JsonValueKind.String||state.GetString()=="Working")return false;
        return true;
    }
    static InvalidDataException Invalid(string message)=>new(message);
}

internal sealed record CurrentMovableAuthoringIssue(Guid PanelId,Guid CellId,Guid? NodeId,string Reason);
