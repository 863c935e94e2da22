/*
 * Loads an embedded JSON template of civil-speed rules once, when the type is first used, and
 * compiles it into an in-memory rule catalog on request. Load checks the template's shape and
 * sends each rule's parameters through NativeCivilSpeedParameterCompiler.Read, so a bad resource
 * fails type initialization rather than any later Compile call. Compile serializes a rulebook, a
 * manifest, one file per rule, a single layout binding and empty session and override lists to
 * camel-case UTF-8 JSON under fixed paths. It then hands that path-to-bytes map to
 * NativeRulebookCatalog.ReadEmbedded.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal static class NativeCivilSpeedDefaults
{
    internal const string SourceId = "product-civil-speed";
    internal static readonly Guid ProductOrganization = new("00000000-0000-0000-0000-000000000001");
    internal static Guid BookId => Definition.BookId;
    /// <summary>
    /// Disallowing unmapped members makes any unknown property in the resource fail
    /// deserialization; Put reuses these options, so the written files also use camel-case names.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    private static readonly Template Definition=Load();
    internal static NativeRulebookCatalog Compile(Guid organization,Guid layout)
    {
        var book=new NativeRulebook(Definition.BookId,ProductOrganization,Definition.Name,Definition.Version.ToString(CultureInfo.InvariantCulture),Definition.Citation,"Modern","Global","RouteBased",DateOnly.MinValue,null,"Published");
        var files=new Dictionary<string,ReadOnlyMemory<byte>>();
        // The manifest's rule count is taken from the template, so it matches the number of rule
        // files written below.
        Put("rules/manifest.json",new NativeRuleManifest(1,new(2026,9,21,0,0,0,DateTimeKind.Utc),1,1,Definition.Rules.Length,1,0,false,null),files);
        Put($"rules/system_rulebooks/{book.Id:D}.json",book,files);
        foreach(var row in Definition.Rules){
            // Action parameters are copied as raw JSON text, exactly as Load validated them.
            var rule=new NativeRule(row.Id,book.Id,row.RuleNumber,row.Name,null,row.TriggerType,row.ActionType,null,null,0,true,row.ConditionExpressionText,row.ActionParams.GetRawText(),null,null,null);
            Put($"rules/system_rules/{rule.Id:D}.json",rule,files);
        }
        // The binding ID comes from the template, so every Compile call produces the same binding
        // for a given layout.
        Put("rules/layout_bindings.json",new[]{new NativeRuleBinding(Definition.BindingId,layout,book.Id,0,null,null,null)},files);
        Put("rules/operating_sessions.json",Array.Empty<NativeRuleSession>(),files);
        Put("rules/overrides.json",Array.Empty<NativeRuleOverride>(),files);
        return NativeRulebookCatalog.ReadEmbedded(organization,layout,files);
    }
    private static Template Load()
    {
        var assembly=typeof(NativeCivilSpeedDefaults).Assembly;
        // Single throws if no resource name, or more than one, ends with this suffix.
        var name=assembly.GetManifestResourceNames().Single(name=>name.EndsWith(".Rules.NativeCivilSpeedDefaults.json",StringComparison.Ordinal));
        using var stream=assembly.GetManifestResourceStream(name)??throw new InvalidDataException("civil_speed_default_invalid");
        if(stream.Length is <=0 or >65_536)throw new InvalidDataException("civil_speed_default_invalid");
        var value=JsonSerializer.Deserialize<Template>(stream,Json);
        // For example, two rows sharing an ID give a distinct count of 1 against a length of 2,
        // and the template is rejected.
        if(value is not {Version:3}||value.BookId==Guid.Empty||value.BindingId==Guid.Empty||string.IsNullOrWhiteSpace(value.Name)||string.IsNullOrWhiteSpace(value.Citation)
            ||value.Rules is not {Length:>0 and <=64}||value.Rules.Select(row=>row.Id).Distinct().Count()!=value.Rules.Length
            ||value.Rules.Any(row=>row.Id==Guid.Empty||string.IsNullOrWhiteSpace(row.RuleNumber)||string.IsNullOrWhiteSpace(row.Name)||string.IsNullOrWhiteSpace(row.ConditionExpressionText)))
            throw new InvalidDataException("civil_speed_default_invalid");
        // The parsed result is discarded; the call is made only so unsupported triggers, actions
        // or parameters throw here.
        foreach(var row in value.Rules)NativeCivilSpeedParameterCompiler.Read(row.TriggerType,row.ActionType,row.ActionParams.GetRawText());
        return value;
    }
    /// <summary>
    /// Dictionary.Add throws on a repeated path; Load's unique-ID check keeps the per-rule paths
    /// distinct.
    /// </summary>
    private static void Put<T>(string path,T value,Dictionary<string,ReadOnlyMemory<byte>> files)=>files.Add(path,JsonSerializer.SerializeToUtf8Bytes(value,Json));
    private sealed record Template(int Version,Guid BookId,Guid BindingId,string Name,string Citation,Row[] Rules);
    private sealed record Row(Guid Id,string RuleNumber,string Name,string TriggerType,string ActionType,string ConditionExpressionText,JsonElement ActionParams);
}
