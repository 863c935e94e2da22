using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public static class CrewMutationPayloadParser
{
    private static void Delta(JsonElement value)
    {
        // The delta must hold exactly these three keys. Each must be an array of at most four
        // rows, and every row must match its field list exactly.
        Fields(value, ["members", "assignments", "npc_personas"]);
        foreach (var (name,fields) in new[]{("members",CrewProjectionFields.Member),("assignments",CrewProjectionFields.Assignment),("npc_personas",CrewProjectionFields.NpcPersona)})
        { var rows=value.GetProperty(name); if(rows.ValueKind!=JsonValueKind.Array||rows.GetArrayLength()>4) Invalid(); foreach(var row in rows.EnumerateArray()) Fields(row,fields); }
    }
    /// <summary>
    /// This assumes every property is an array, so run it only after Delta has passed.
    /// </summary>
    private static bool Empty(JsonElement delta) => delta.EnumerateObject().All(p => p.Value.GetArrayLength()==0);
    private static void Fields(JsonElement value, string[] names)
    { if(value.ValueKind!=JsonValueKind.Object)Invalid(); var p=value.EnumerateObject().Select(x=>x.Name).ToArray(); if(p.Length!=names.Length||p.Distinct(StringComparer.Ordinal).Count()!=names.Length||p.Any(name=>!names.Contains(name,StringComparer.Ordinal)))Invalid(); }
    private static string Text(JsonElement value,string field)=>value.GetProperty(field).GetString()??throw new InvalidDataException("Required crew mutation text is null.");
    /// <summary>
    /// Only the canonical lowercase "D" form is accepted, so uppercase or braced forms fail the
    /// round-trip. An empty Guid is also rejected.
    /// </summary>
    private static Guid Id(JsonElement value,string field) { var s=Text(value,field); if(!Guid.TryParseExact(s,"D",out var id)||id==Guid.Empty||s!=id.ToString("D"))Invalid(); return id; }
    /// <summary>
    /// The upper bound is 2^53 - 1, the largest integer a double holds exactly.
    /// </summary>
    private static long Positive(JsonElement value,string field) { long n=SignedPackageIdentity.ExactInteger(value,field,9007199254740991L); if(n<=0)Invalid(); return n; }
    private static DateTimeOffset Date(JsonElement value,string field) { var date=value.GetProperty(field).GetDateTimeOffset().ToUniversalTime(); if(date==DateTimeOffset.MinValue)Invalid(); return date; }
    private static void Invalid() => throw new InvalidDataException("Crew mutation payload shape or identity is invalid.");
}
