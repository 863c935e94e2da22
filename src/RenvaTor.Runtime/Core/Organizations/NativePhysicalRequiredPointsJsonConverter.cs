/*
 * Reads and writes a turnout-to-string map as a JSON object and rejects anything malformed with
 * one JsonException code. Both directions allow at most 4096 entries and values of 1 to 128
 * characters without control characters. Reading also rejects unparsable or duplicate keys, and
 * writing sorts keys ordinally so equal maps serialize identically.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed class NativePhysicalRequiredPointsJsonConverter : JsonConverter<ImmutableDictionary<TurnoutIdentity,string>>{private const int MaximumPoints=4096;
    /// <summary>
    /// Routes JSON null into Read, where it fails the StartObject check instead of producing null.
    /// </summary>
    public override bool HandleNull=>true;
    public override ImmutableDictionary<TurnoutIdentity,string> Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options){if(reader.TokenType!=JsonTokenType.StartObject)throw Invalid();var b=ImmutableDictionary.CreateBuilder<TurnoutIdentity,string>();while(reader.Read()){if(reader.TokenType==JsonTokenType.EndObject)return b.ToImmutable();
        // The count check runs before adding, so the 4097th property throws.
        if(reader.TokenType!=JsonTokenType.PropertyName||!TurnoutIdentity.TryParse(reader.GetString(),out var key)||b.Count>=MaximumPoints||!reader.Read()||reader.TokenType!=JsonTokenType.String)throw Invalid();var value=reader.GetString();if(value is null||value.Length>128||value.Length==0||value.Any(char.IsControl)||!b.TryAdd(key,value))throw Invalid();}throw Invalid();}
    public override void Write(Utf8JsonWriter writer,ImmutableDictionary<TurnoutIdentity,string> value,JsonSerializerOptions options){if(value is null||value.Count>MaximumPoints)throw Invalid();writer.WriteStartObject();foreach(var row in value.OrderBy(row=>row.Key.ToString(),StringComparer.Ordinal)){if(!row.Key.IsValid||row.Value is null||row.Value.Length>128||row.Value.Length==0||row.Value.Any(char.IsControl))throw Invalid();writer.WriteString(row.Key.ToString(),row.Value);}writer.WriteEndObject();}
    private static JsonException Invalid()=>new("native_physical_required_points_invalid");}
