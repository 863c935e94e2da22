/*
 * Validates and packages the built-in coupling-proof rules. A JSON template embedded in the
 * assembly is read and checked once, on first use of the defaults class, and each row's action
 * parameters are passed through the parameter compiler. Compile then serializes a rulebook, its
 * rules, a manifest, a layout binding and empty session and override lists into an in-memory file
 * map, and hands that map to the rulebook catalog reader. The parameter compiler can also be used
 * alone, turning a parameter string into typed values or a single InvalidDataException. The
 * capability class reports which trigger and action pairs need EngineVersion.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal static class NativeCouplingProofParameterCompiler
{
    /// <summary>
    /// Every refusal, malformed JSON included, surfaces as InvalidDataException with this one
    /// message, so callers cannot tell which check failed.
    /// </summary>
    internal const string Invalid = "coupling_proof_rule_parameters_invalid";
    private const int MaximumJson = 4096;

    /// <summary>
    /// Needs an object with exactly closeInMm, creepSpeedStep, stretchMm, timeoutMs and reason,
    /// each once. For example, closeInMm 0, creepSpeedStep 2, stretchMm 0.5, timeoutMs 1000 and
    /// reason "x" pass, but stretchMm 0 or any extra key is refused.
    /// </summary>
    internal static NativeCouplingProofParameters Read(string json)
    {
        // Length is counted in UTF-16 chars before parsing, so oversized text is refused without
        // being parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJson)
            throw Refused();
        try
        {
            using var document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Refused();
            var properties = new Dictionary<string, JsonElement>(
                StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
                if (!properties.TryAdd(property.Name, property.Value))
                    throw Refused();
            // Removing every required key leaves only unknown keys, so a nonzero count means extra
            // properties. The chain stops at the first missing key.
            if (!properties.Remove("closeInMm", out var closeValue) ||
                !properties.Remove("creepSpeedStep", out var creepValue) ||
                !properties.Remove("stretchMm", out var stretchValue) ||
                !properties.Remove("timeoutMs", out var timeoutValue) ||
                !properties.Remove("reason", out var reasonValue) ||
                properties.Count != 0)
                throw Refused();
            var closeIn = Number(closeValue);
            var stretch = Number(stretchValue);
            // Both upper bounds include 2000. closeIn may be 0, but stretch must be positive.
            if (closeIn is < 0 or > 2000 || stretch is <= 0 or > 2000)
                throw Refused();
            // Fractional numbers such as 2.5 are refused as well, because TryGetInt32 fails on
            // them.
            var step = Whole(creepValue, 2, 126);
            var timeout = Whole(timeoutValue, 1000, 600000);
            if (reasonValue.ValueKind != JsonValueKind.String)
                throw Refused();
            var reason = reasonValue.GetString();
            // The reason must be 1 to 512 chars, with no leading or trailing whitespace and no
            // control characters.
            if (reason is null ||
                reason.Length is < 1 or > 512 ||
                reason != reason.Trim() ||
                reason.Any(char.IsControl))
                throw Refused();
            return new(closeIn, step, stretch, timeout, reason);
        }
        catch (JsonException)
        {
            throw Refused();
        }
        catch (FormatException)
        {
            throw Refused();
        }
        catch (OverflowException)
        {
            throw Refused();
        }
    }

    private static decimal Number(JsonElement value)
    {
        // Numbers outside the decimal range, such as 1e400, fail TryGetDecimal and are refused
        // rather than rounded.
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDecimal(out var number))
            throw Refused();
        return number;
    }

    private static int Whole(JsonElement value, int minimum, int maximum)
    {
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var number) ||
            number < minimum || number > maximum)
            throw Refused();
        return number;
    }

    private static InvalidDataException Refused() => new(Invalid);
}

internal static class NativeCouplingProofCapability
{
    internal const int EngineVersion = 17;

    /// <summary>
    /// Matches on the trigger alone or on any proof. action, so trigger "Other" with action
    /// "proof.x" counts here, while CouplingProofActions.Hook would reject it.
    /// </summary>
    internal static bool Hook(string trigger, string action) =>
        trigger == CouplingProofActions.Trigger ||
        CouplingProofActions.Family(action);

    /// <summary>
    /// Returns EngineVersion as the minimum for matching pairs and 0 for every other pair.
    /// </summary>
    internal static int Minimum(string trigger, string action) =>
        !Hook(trigger, action) ? 0 : EngineVersion;
}

internal static class NativeCouplingProofDefaults
{
    /// <summary>
    /// Used both to write the catalog files and to read the template. Names are camelCase, and an
    /// unknown template property makes deserialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal const string SourceId = "product-coupling-proof";
    internal static readonly Guid ProductOrganization =
        Guid.Parse("00000000-0000-0000-0000-000000000001");
    /// <summary>
    /// Built by the static initializer, so a bad template throws on first use of the class, wrapped
    /// in TypeInitializationException, and every later use fails as well.
    /// </summary>
    private static readonly Template Definition = Load();

    internal static Guid BookId => Definition.BookId;

    /// <summary>
    /// The book always carries ProductOrganization. The organization argument reaches only
    /// ReadEmbedded, and layout goes into the single binding.
    /// </summary>
    internal static NativeRulebookCatalog Compile(
        Guid organization,
        Guid layout)
    {
        var book = new NativeRulebook(
            Definition.BookId,
            ProductOrganization,
            Definition.Name,
            Definition.Version.ToString(CultureInfo.InvariantCulture),
            Definition.Citation,
            "Modern",
            "Global",
            "RouteBased",
            DateOnly.MinValue,
            null,
            "Published");
        // Entries go in with Dictionary.Add, so a repeated path would throw. Rule paths stay
        // distinct because Load refuses duplicate rule ids.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        // The rule count is taken from the template, so it matches the number of rule files
        // written below.
        Write("rules/manifest.json", new NativeRuleManifest(
            1,
            new(2026, 10, 20, 0, 0, 0, DateTimeKind.Utc),
            1,
            1,
            Definition.Rules.Length,
            1,
            0,
            false,
            null));
        Write($"rules/system_rulebooks/{book.Id:D}.json", book);
        foreach (var row in Definition.Rules)
        {
            // Each rule carries its parameters in compacted form, the same text that Load already
            // passed through the parameter compiler.
            var rule = new NativeRule(
                row.Id,
                book.Id,
                row.RuleNumber,
                row.Name,
                null,
                row.TriggerType,
                row.ActionType,
                null,
                null,
                row.Priority,
                true,
                row.ConditionExpressionText,
                NativeMarkerPracticeDefaults.Compact(row.ActionParams),
                null,
                null,
                null);
            Write($"rules/system_rules/{rule.Id:D}.json", rule);
        }
        Write("rules/layout_bindings.json", new[]
        {
            new NativeRuleBinding(
                Definition.BindingId,
                layout,
                book.Id,
                0,
                null,
                null,
                null)
        });
        // Session and override files are written even when empty.
        Write("rules/operating_sessions.json", Array.Empty<NativeRuleSession>());
        Write("rules/overrides.json", Array.Empty<NativeRuleOverride>());
        return NativeRulebookCatalog.ReadEmbedded(
            organization,
            layout,
            files);

        void Write<T>(string path, T value) =>
            files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }

    private static Template Load()
    {
        var assembly = typeof(NativeCouplingProofDefaults).Assembly;
        // Single throws unless exactly one resource name ends with this suffix.
        var resource = assembly.GetManifestResourceNames().Single(name =>
            name.EndsWith(".Rules.NativeCouplingProofDefaults.json",
                StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource) ??
                           throw Invalid();
        // The resource must be between 1 and 65,536 bytes long.
        if (stream.Length is <= 0 or > 65_536)
            throw Invalid();
        var template = JsonSerializer.Deserialize<Template>(stream, Json);
        // Version must be 1 and ids non-empty, and the citation may be at most 256 chars. There
        // must be 1 to 64 rules with distinct non-empty ids. Each rule needs the exact
        // BeforeCouplingProof and proof.stretchTest pair, a non-negative priority, and a condition
        // that AutomationAuthoringAdmission does not refuse.
        if (template is null ||
            template.Version != 1 ||
            template.BookId == Guid.Empty ||
            template.BindingId == Guid.Empty ||
            string.IsNullOrWhiteSpace(template.Name) ||
            string.IsNullOrWhiteSpace(template.Citation) ||
            template.Citation.Length > 256 ||
            template.Rules is null ||
            template.Rules.Length is <= 0 or > 64 ||
            template.Rules.Select(row => row.Id).Distinct().Count() !=
            template.Rules.Length ||
            template.Rules.Any(row =>
                row.Id == Guid.Empty ||
                string.IsNullOrWhiteSpace(row.RuleNumber) ||
                string.IsNullOrWhiteSpace(row.Name) ||
                !CouplingProofActions.Hook(row.TriggerType, row.ActionType) ||
                row.Priority < 0 ||
                AutomationAuthoringAdmission.CouplingProofConditionRefusal(
                    row.ConditionExpressionText) is not null))
            throw Invalid();
        // The parsed values are thrown away: this loop exists only so that bad default parameters
        // fail at load and not later.
        foreach (var row in template.Rules)
            NativeCouplingProofParameterCompiler.Read(
                NativeMarkerPracticeDefaults.Compact(row.ActionParams));
        return template;
    }

    private static InvalidDataException Invalid() =>
        new("coupling_proof_rule_default_invalid");

    /// <summary>
    /// The shape of the embedded resource, whose property names are read in camelCase.
    /// </summary>
    private sealed record Template(
        int Version,
        Guid BookId,
        Guid BindingId,
        string Name,
        string Citation,
        Row[] Rules);

    private sealed record Row(
        Guid Id,
        string RuleNumber,
        string Name,
        string TriggerType,
        string ActionType,
        int Priority,
        string ConditionExpressionText,
        JsonElement ActionParams);
}
