/*
 * Loads one embedded JSON template for a single rulebook, checks it once during type
 * initialization, and turns it into an in-memory rule catalog. Compile builds book, rule, manifest
 * and binding records from the cached template and serializes each to UTF-8 JSON under a fixed
 * path. It then hands those files to the catalog reader. CompileParameters binds a rule only when
 * it carries no AppliesToJson and at most an empty object or null as action parameters.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core;
internal static class NativeDirectTurnoutDefaults
{
    /// <summary>Exact owner and grammar of the one book the pure direct route compiles.</summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        actionPrefix: "turnout.",
        triggerType: "BeforeDirectTurnout",
        supportedActions: ["authorize"],
        refusalPrefix: "direct_turnout_rule_",
        parameterCompiler: CompileParameters);

    internal const string SourceId = "direct-turnout-workflow";

    /// <summary>
    /// Disallow makes deserializing the template throw JsonException when the resource has a
    /// property the records lack.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static readonly Guid SwitchDetectorRuleId = new("00000000-0000-0000-0000-00000000e404");

    internal static Guid BookId => Definition.BookId;

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Json and Hook, which Load
    /// reads. If Load throws, the type initializer fails and every later use of this class fails
    /// with it.
    /// </summary>
    private static readonly Template Definition = Load();

    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        // Any non-empty AppliesToJson is refused, even "{}", unlike ActionParamsJson below.
        if (!string.IsNullOrEmpty(row.AppliesToJson))
            return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));

        if (!string.IsNullOrWhiteSpace(row.ActionParamsJson))
        {
            try
            {
                // Nesting deeper than 8 throws JsonException, which the catch turns into a
                // refusal.
                using var parameters = JsonDocument.Parse(row.ActionParamsJson!, new JsonDocumentOptions { MaxDepth = 8 });
                var root = parameters.RootElement;
                // Accepts the JSON null literal or an object with no properties. For example,
                // "[]", "0" and {"a":1} are all refused.
                if (root.ValueKind != JsonValueKind.Null &&
                    (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Any()))
                {
                    return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
                }
            }
            catch (JsonException)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
            }
        }

        // This action has no authorized request parameters. Only null or {} is valid.
        return NativeOperatingRuleParameterCompilation.Bound(
            new NativeOperatingRuleParameterBinding(context => context));
    }

    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        var template = Definition;
        // Apart from the fixed second Guid and the null tenth argument, everything comes from the
        // template, so the book is the same for any organization or layout.
        var book = new NativeRulebook(
            template.BookId,
            new Guid("00000000-0000-0000-0000-000000000001"),
            template.Book.Name,
            template.Book.Edition,
            template.Book.Citation,
            template.Book.Era,
            template.Book.Jurisdiction,
            template.Book.AspectParadigm,
            template.Book.EffectiveFrom,
            null,
            template.Book.Status);
        var rules = template.Rules.Select(row => new NativeRule(
            row.Id,
            template.BookId,
            row.RuleNumber,
            row.Name,
            null,
            row.TriggerType,
            row.ActionType,
            null,
            null,
            row.Priority,
            row.IsActive,
            row.ConditionExpressionText,
            null,
            null,
            null,
            null)).ToArray();
        // Dictionary.Add throws on a repeated path, and rule paths stay unique only because Load
        // rejects duplicate rule ids.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        // The rule count is rules.Length, for example 3 for a three-rule template, while the other
        // manifest values are fixed.
        Write("rules/manifest.json", new NativeRuleManifest(
            1,
            template.GeneratedAt,
            1,
            1,
            rules.Length,
            1,
            0,
            false,
            null),
            files);
        Write($"rules/system_rulebooks/{book.Id:D}.json", book, files);
        foreach (var rule in rules) Write($"rules/system_rules/{rule.Id:D}.json", rule, files);
        // A single binding ties the caller's layout to the book under the template's binding id.
        Write("rules/layout_bindings.json", new[]
        {
            new NativeRuleBinding(template.BindingId, layout, book.Id, 0, null, null, null)
        }, files);
        Write("rules/operating_sessions.json", Array.Empty<NativeRuleSession>(), files);
        Write("rules/overrides.json", Array.Empty<NativeRuleOverride>(), files);
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);
    }

    private static void Write<T>(string path, T value, IDictionary<string, ReadOnlyMemory<byte>> files)
        => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    private static Template Load()
    {
        var assembly = typeof(NativeDirectTurnoutDefaults).Assembly;
        // Matching by suffix ignores the namespace prefix of the resource name, and Single throws
        // when no resource or more than one resource matches.
        var resourceName = assembly.GetManifestResourceNames()
            .Single(row => row.EndsWith(".Rules.NativeDirectTurnoutDefaults.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("direct_turnout_rule_default_invalid");
        // Only resources of 1 to 65536 bytes are parsed.
        if (stream.Length <= 0 || stream.Length > 65536) throw new InvalidDataException("direct_turnout_rule_default_invalid");
        var template = JsonSerializer.Deserialize<Template>(stream, Json);
        // Each rule needs a unique non-empty id, a condition, the hook's trigger type and
        // turnout.authorize, which is the hook's prefix plus its one supported action.
        if (template is null ||
            template.Version != 2 ||
            template.BookId == Guid.Empty ||
            template.BindingId == Guid.Empty ||
            template.Book is null ||
            string.IsNullOrWhiteSpace(template.Book.Name) ||
            string.IsNullOrWhiteSpace(template.Book.Edition) ||
            string.IsNullOrWhiteSpace(template.Book.Citation) ||
            template.Rules is null ||
            template.Rules.Length == 0 ||
            template.Rules.Select(row => row.Id).Distinct().Count() != template.Rules.Length ||
            template.Rules.Any(row => row.Id == Guid.Empty ||
                string.IsNullOrWhiteSpace(row.ConditionExpressionText) ||
                row.TriggerType != Hook.TriggerType ||
                row.ActionType != "turnout.authorize"))
        {
            throw new InvalidDataException("direct_turnout_rule_default_invalid");
        }
        return template;
    }
    private sealed record Template(int Version, Guid BookId, Guid BindingId, DateTime GeneratedAt, TemplateBook Book,
        TemplateRule[] Rules);
    private sealed record TemplateBook(string Name, string Edition, string Citation, string Era, string Jurisdiction,
        string AspectParadigm, DateOnly EffectiveFrom, string Status);
    private sealed record TemplateRule(Guid Id, string RuleNumber, string Name, string TriggerType, string ActionType,
        int Priority, bool IsActive, string ConditionExpressionText);
}
