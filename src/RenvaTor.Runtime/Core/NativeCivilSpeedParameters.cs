/*
 * Turns a rule's action-parameter JSON into NativeCivilSpeedParameters for exactly two trigger and
 * action pairs. Every rejection, whether an unsupported pair, empty or oversized input, malformed
 * JSON, an unknown or repeated property, or a value of the wrong kind, raises the same
 * InvalidDataException.
 */
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeCivilSpeedParameterCompiler
{
    internal static NativeCivilSpeedParameters Read(string trigger,string action,string json)
    {
        var allowAuthored=trigger=="BeforeCivilSpeedAdmission"&&action=="civil.limitSpeedMph";
        var allowBlock=trigger=="BlockOccupancyChanged"&&action=="EnforceSpeedLimit";
        // Because && binds tighter than ||, an unsupported pair is rejected first; the length
        // bound counts characters, not bytes.
        if(!allowAuthored&&!allowBlock||string.IsNullOrWhiteSpace(json)||json.Length>65_536)throw Invalid();
        try
        {
            using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=8});
            if(document.RootElement.ValueKind!=JsonValueKind.Object)throw Invalid();
            var names=new HashSet<string>(StringComparer.Ordinal);
            bool authored=false,useBlock=false,useTrain=false;
            decimal? maximum=null;string? reason=null,purpose=null;
            foreach(var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps both copies of a repeated name, so repeats are rejected here
                // instead of one silently winning.
                if(!names.Add(property.Name))throw Invalid();
                switch(property.Name)
                {
                    // A flag is accepted only for its own pair and only as literal true; for
                    // example "useBlockSpeedLimit": false falls through to default and throws.
                    case "useAuthoredSpeedLimit" when allowAuthored&&property.Value.ValueKind==JsonValueKind.True:authored=true;break;
                    case "useBlockSpeedLimit" when allowBlock&&property.Value.ValueKind==JsonValueKind.True:useBlock=true;break;
                    case "useTrainMaxSpeed" when allowAuthored&&property.Value.ValueKind==JsonValueKind.True:useTrain=true;break;
                    // Only numbers that fit a decimal and are zero or more are accepted; a
                    // negative value or a string reaches default and throws.
                    case "maximumSpeedMph" when property.Value.ValueKind==JsonValueKind.Number
                        &&property.Value.TryGetDecimal(out var value)&&value>=0m:maximum=value;break;
                    // Reason may be an explicit null, while purpose must always be valid text.
                    case "reason":reason=property.Value.ValueKind==JsonValueKind.Null?null:Text(property.Value);break;
                    case "purpose":purpose=Text(property.Value);break;
                    default:throw Invalid();
                }
            }
            // At least one speed source is required; {"reason":"x"} alone is rejected.
            if(!authored&&!useBlock&&!useTrain&&maximum is null)throw Invalid();
            return new(authored,useBlock,maximum,reason,purpose,useTrain);
        }
        catch(JsonException){throw Invalid();}
    }
    private static string Text(JsonElement value)
    {
        // Text must be 1 to 512 characters long, with no leading or trailing whitespace and no
        // control characters.
        if(value.ValueKind!=JsonValueKind.String||value.GetString() is not {Length:>=1 and <=512}text
            ||text!=text.Trim()||text.Any(char.IsControl))throw Invalid();
        return text;
    }
    private static InvalidDataException Invalid()=>new("civil_speed_rule_parameters_unsupported");
}

/// <summary>Strict, canonical parameters for explicit civil-speed actions.</summary>
public sealed record NativeCivilSpeedParameters(
    bool UseAuthoredSpeedLimit,
    bool UseBlockSpeedLimit,
    decimal? MaximumSpeedMph,
    string? Reason,
    string? Purpose,
    bool UseTrainMaxSpeed=false);
