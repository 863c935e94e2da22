/*
 * Validates one pending crew mutation's JSON against a fixed shape and turns it into a
 * ParsedCrewMutation. Its signing input combines the caller's chain context with ids read from the
 * payload. Every object checked by Fields must have exactly the listed property names, with none
 * missing and none extra. Each shape or value failure surfaces as InvalidDataException, either
 * thrown directly or wrapping the JSON, key, type and format exceptions raised by the element
 * reads.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public static class CrewMutationPayloadParser
{
    /// <summary>
    /// Exact property sets for the root, authorizer and session objects; Fields compares the set of
    /// names, not their order.
    /// </summary>
    private static readonly string[] Root = ["schema_version","mutation_id","organization_id","layout_id","operation","mutated_at_utc","authorizer","before","after","session"];
    private static readonly string[] Authorizer = ["kind","user_id","ops_session_id","lease_generation","assignment_id","crew_member_id","device_id","role"];
    private static readonly string[] Session = ["gameplay_session_id","plant_session_id","ops_session_id","organization_id","layout_id","name","era","host_role","richness","host_user_id","created_at_utc","completed_at_utc"];

    /// <summary>
    /// Reads one pending crew mutation: the payload is the snake_case form of the 004
    /// OfflineCrewAuthorityMutation (schema 2), and the chain context comes from its pending row.
    /// The returned elements are detached from the parsed document.
    /// </summary>
    public static ParsedCrewMutation Parse(string packageNonce,long authorityRevision,string chainPreviousDigest,string crewAuthorityBaseDigest,string exactPayloadJson)
    {
        // The size limit is on UTF-16 length, not UTF-8 bytes, and is checked before any parsing.
        if(string.IsNullOrWhiteSpace(exactPayloadJson)||exactPayloadJson.Length>524_288)Invalid();
        try
        {
            // Nesting deeper than 16 throws JsonException, which the catch below rewraps.
            using var document=JsonDocument.Parse(exactPayloadJson,new JsonDocumentOptions{MaxDepth=16});
            var root=document.RootElement; Fields(root,Root);
            // The version must be positive and equal to the current schema version exactly, so
            // both older and newer payloads fail.
            if(Positive(root,"schema_version")!=NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewAuthorityMutation.CurrentSchemaVersion)Invalid();
            Guid mutation=Id(root,"mutation_id"),organization=Id(root,"organization_id"),layout=Id(root,"layout_id");
            var operation=Text(root,"operation"); if(!NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewAuthorityMutation.IsKnownOperation(operation))Invalid();
            var mutatedAt=Date(root,"mutated_at_utc");
            var authorizer=root.GetProperty("authorizer"); Fields(authorizer,Authorizer);
            // Only the layout-host and crew-assignment kinds pass, using ordinal string equality.
            var kind=Text(authorizer,"kind"); if(kind is not (NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewMutationAuthorizer.LayoutHost or NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewMutationAuthorizer.CrewAssignment))Invalid();
            Guid user=Id(authorizer,"user_id"),opsSession=Id(authorizer,"ops_session_id"); long lease=Positive(authorizer,"lease_generation");
            // These three ids may be null; when present, each must still be a canonical, non-empty
            // GUID.
            foreach(var field in new[]{"assignment_id","crew_member_id","device_id"}) if(authorizer.GetProperty(field).ValueKind!=JsonValueKind.Null) Id(authorizer,field);
            // A crew-assignment caller acts through its assignment, so it must name one.
            if(kind==NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewMutationAuthorizer.CrewAssignment&&authorizer.GetProperty("assignment_id").ValueKind==JsonValueKind.Null)Invalid();
            if(string.IsNullOrWhiteSpace(Text(authorizer,"role")))Invalid();
            // Both deltas are checked before the operation is known, so even a complete-session
            // mutation must carry all three arrays, though they may be empty.
            var before=root.GetProperty("before"); var after=root.GetProperty("after"); Delta(before); Delta(after);
            var session=root.GetProperty("session");
            if(operation==NorraTia.Application.Services.RenvaTor.Rspkg.OfflineCrewAuthorityMutation.CompleteSession)
            {
                // Only the session-terminal operation carries the session snapshot, and it must be
                // the session the authorizer acted in.
                Fields(session,Session);
                foreach(var field in new[]{"gameplay_session_id","plant_session_id","host_user_id"})Id(session,field);
                // A mismatch in any one of the ops session, organization or layout rejects the
                // payload.
                if(Id(session,"ops_session_id")!=opsSession||Id(session,"organization_id")!=organization||Id(session,"layout_id")!=layout)Invalid();
                // These values must be non-null strings but may be empty, unlike role.
                foreach(var field in new[]{"name","era","host_role","richness"})Text(session,field);
                // Completion may equal creation but not precede it; both values have already been
                // converted to UTC.
                if(Date(session,"completed_at_utc")<Date(session,"created_at_utc"))Invalid();
            }
            else
            {
                // Any other operation must change some authority row and carries no session.
                if(session.ValueKind!=JsonValueKind.Null||(Empty(before)&&Empty(after)))Invalid();
            }
            // The caller-supplied nonce, revision and digests come first; the exact payload text
            // is kept unmodified alongside the parsed ids.
            var input=new CrewMutationSigningInput(packageNonce,organization,layout,opsSession,lease,mutation,operation,authorityRevision,chainPreviousDigest,crewAuthorityBaseDigest,kind,user,exactPayloadJson);
            // Cloning is required because the using declaration disposes the document when this
            // block exits.
            return new ParsedCrewMutation(input,mutatedAt,authorizer.Clone(),before.Clone(),after.Clone(),session.Clone());
        }
        catch(Exception exception) when(exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // InvalidDataException from Invalid or Text is outside the filter, so it propagates
            // unwrapped with the same message.
            throw new InvalidDataException("Crew mutation payload shape or identity is invalid.",exception);
        }
    }

    /// <summary>
    /// Each delta must have exactly the three named arrays, each with at most four rows. Every row
    /// must match its projection's field set; row values are not type-checked here.
    /// </summary>
    private static void Delta(JsonElement value)
    {
        Fields(value, ["members", "assignments", "npc_personas"]);
        foreach (var (name,fields) in new[]{("members",CrewProjectionFields.Member),("assignments",CrewProjectionFields.Assignment),("npc_personas",CrewProjectionFields.NpcPersona)})
        { var rows=value.GetProperty(name); if(rows.ValueKind!=JsonValueKind.Array||rows.GetArrayLength()>4) Invalid(); foreach(var row in rows.EnumerateArray()) Fields(row,fields); }
    }
    /// <summary>
    /// This is true when every array is empty. It is safe only after Delta has confirmed that all
    /// three properties are arrays; otherwise GetArrayLength would throw.
    /// </summary>
    private static bool Empty(JsonElement delta) => delta.EnumerateObject().All(p => p.Value.GetArrayLength()==0);
    /// <summary>
    /// The Distinct count catches a repeated property name. For example, expected [a,b] against
    /// actual [a,a] has two names but one distinct name, so it fails.
    /// </summary>
    private static void Fields(JsonElement value, string[] names)
    { if(value.ValueKind!=JsonValueKind.Object)Invalid(); var p=value.EnumerateObject().Select(x=>x.Name).ToArray(); if(p.Length!=names.Length||p.Distinct(StringComparer.Ordinal).Count()!=names.Length||p.Any(name=>!names.Contains(name,StringComparer.Ordinal)))Invalid(); }
    /// <summary>
    /// A number or other non-string value makes GetString throw InvalidOperationException, which
    /// the catch in Parse rewraps.
    /// </summary>
    private static string Text(JsonElement value,string field)=>value.GetProperty(field).GetString()??throw new InvalidDataException("Required crew mutation text is null.");
    /// <summary>
    /// The round-trip check accepts only the lowercase hyphenated form. An uppercase GUID parses
    /// under "D", but ToString yields lowercase, so the strings differ and it fails. The empty GUID
    /// is also rejected.
    /// </summary>
    private static Guid Id(JsonElement value,string field) { var s=Text(value,field); if(!Guid.TryParseExact(s,"D",out var id)||id==Guid.Empty||s!=id.ToString("D"))Invalid(); return id; }
    /// <summary>
    /// ExactInteger enforces the given upper cap; zero and negative values are then rejected.
    /// </summary>
    private static long Positive(JsonElement value,string field) { long n=SignedPackageIdentity.ExactInteger(value,field,9007199254740991L); if(n<=0)Invalid(); return n; }
    /// <summary>
    /// Any offset is normalized to UTC. A non-string throws InvalidOperationException and
    /// unparseable text throws FormatException, and both are rewrapped.
    /// </summary>
    private static DateTimeOffset Date(JsonElement value,string field) { var date=value.GetProperty(field).GetDateTimeOffset().ToUniversalTime(); if(date==DateTimeOffset.MinValue)Invalid(); return date; }
    private static void Invalid() => throw new InvalidDataException("Crew mutation payload shape or identity is invalid.");
}
