/*
 * Builds a read-only catalog of automation modules from a JSON array and offers lookup by module
 * id. Read checks the array and its size, then hands each row to ReadModule. ReadModule checks the
 * exact field set, a unique id, the name, the inputs via ReadInputs, and a scope parameter that
 * must name a string-typed input. It parses the behavior tree last, threading one node counter
 * through every module. Every validation failure throws InvalidDataException carrying a reason
 * code. Modules keeps source order, while a frozen dictionary serves id lookups.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationModuleCatalog
{
    internal const int MaximumModules = 128;
    internal const int MaximumInputsPerModule = 32;
    /// <summary>
    /// This limit applies to identifiers (input names and the scope parameter); module display
    /// names are capped separately at 1024 characters.
    /// </summary>
    internal const int MaximumNameLength = 128;

    /// <summary>
    /// Shared catalog with no modules; TryGet on it always returns false.
    /// </summary>
    internal static NativeAutomationModuleCatalog Empty { get; } = new(
        ImmutableArray<NativeAutomationModuleDefinition>.Empty,
        FrozenDictionary<Guid, NativeAutomationModuleDefinition>.Empty);

    private readonly FrozenDictionary<Guid, NativeAutomationModuleDefinition> byId;

    internal ImmutableArray<NativeAutomationModuleDefinition> Modules { get; }

    private NativeAutomationModuleCatalog(
            ImmutableArray<NativeAutomationModuleDefinition> modules,
            FrozenDictionary<Guid, NativeAutomationModuleDefinition> byId)
    {
        Modules = modules;
        this.byId = byId;
    }

    /// <summary>
    /// On a miss this returns false and module is null despite the non-null type; NotNullWhen tells
    /// callers to use it only on true.
    /// </summary>
    internal bool TryGet(Guid id, [NotNullWhen(true)] out NativeAutomationModuleDefinition module)
    {
        return byId.TryGetValue(id, out module!);
    }

    internal static NativeAutomationModuleCatalog Read(
        JsonElement modules,
        ref int totalSerializedNodes,
        int schemaVersion = 3)
    {
        if (modules.ValueKind != JsonValueKind.Array)
        {
            throw Invalid("automation_module_modules_invalid");
        }
        // The count is checked before any row is read, so an array of 129 modules fails without
        // parsing any module.
        if (modules.GetArrayLength() > MaximumModules)
        {
            throw Invalid("automation_module_limit_exceeded");
        }

        // Duplicate ids are rejected here with a reason code before dictionary.Add, which would
        // otherwise throw its own ArgumentException.
        var identities = new HashSet<Guid>();
        var builder = ImmutableArray.CreateBuilder<NativeAutomationModuleDefinition>(modules.GetArrayLength());
        var dictionary = new Dictionary<Guid, NativeAutomationModuleDefinition>();
        foreach (var row in RuntimeDefinitionJson.Rows(modules))
        {
            var module = ReadModule(row, identities, ref totalSerializedNodes, schemaVersion);
            builder.Add(module);
            dictionary.Add(module.Id, module);
        }
        return new NativeAutomationModuleCatalog(builder.ToImmutable(), dictionary.ToFrozenDictionary());
    }

    private static NativeAutomationModuleDefinition ReadModule(
        JsonElement row,
        HashSet<Guid> identities,
        ref int totalSerializedNodes,
        int schemaVersion)
    {
        // All five fields must be present and no others, with names matched ignoring case.
        RequireObjectFields(row, "id", "name", "inputs", "scopeParameter", "behaviorTreeJson");
        var id = RuntimeDefinitionJson.Id(row, "id");
        if (!identities.Add(id))
        {
            throw Invalid("automation_module_duplicate_id");
        }
        var name = RequiredName(row, "name");
        var inputs = ReadInputs(RuntimeDefinitionJson.Field(row, "inputs"));
        var scopeParameter = RuntimeDefinitionJson.Text(row, "scopeParameter", "", false);
        if (!IsIdentifier(scopeParameter))
        {
            throw Invalid("automation_module_scope_invalid");
        }
        // The match ignores case, but the stored scope name is the input's own spelling:
        // scopeParameter "Target" with input "target" stores "target".
        var scope = inputs.FirstOrDefault(input =>
            input.Name.Equals(scopeParameter, StringComparison.OrdinalIgnoreCase));
        // An ordinal compare to "string" is enough because input types are already canonical
        // lowercase from CanonicalType.
        if (scope is null || !scope.Type.Equals("string", StringComparison.Ordinal))
        {
            throw Invalid("automation_module_scope_invalid");
        }
        // The tree text is parsed only after the cheaper field checks have passed.
        var tree = NativeAutomationTreeNode.Read(
            RuntimeDefinitionJson.Text(row, "behaviorTreeJson", "", false),
            ref totalSerializedNodes, schemaVersion);
        return new NativeAutomationModuleDefinition(id, name, inputs, scope.Name, tree);
    }

    private static ImmutableArray<NativeAutomationModuleInput> ReadInputs(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Array)
        {
            throw Invalid("automation_module_inputs_invalid");
        }
        if (raw.GetArrayLength() > MaximumInputsPerModule)
        {
            throw Invalid("automation_module_input_limit_exceeded");
        }
        // Names are compared ignoring case, so "Value" and "value" in one module count as a
        // duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var builder = ImmutableArray.CreateBuilder<NativeAutomationModuleInput>(raw.GetArrayLength());
        foreach (var row in RuntimeDefinitionJson.Rows(raw))
        {
            RequireObjectFields(row, "name", "type");
            var name = RuntimeDefinitionJson.Text(row, "name", "", false);
            if (!IsIdentifier(name) || !names.Add(name))
            {
                throw Invalid("automation_module_input_invalid");
            }
            var kind = ParseType(RuntimeDefinitionJson.Text(row, "type", "", false));
            // The type text is normalised: "Number" parses to the Number kind and is stored as
            // "number", so Type and ValueKind always agree.
            builder.Add(new NativeAutomationModuleInput(name, CanonicalType(kind)) { ValueKind = kind });
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII characters, starting with a letter or underscore and followed by
    /// letters, digits or underscores: "_a1" passes, while "1a", "a-b" and "" fail.
    /// </summary>
    internal static bool IsIdentifier(string name)
    {
        if (name.Length is < 1 or > MaximumNameLength) return false;
        if (!char.IsAsciiLetter(name[0]) && name[0] != '_') return false;
        for (var index = 1; index < name.Length; index++)
        {
            if (!char.IsAsciiLetterOrDigit(name[index]) && name[index] != '_') return false;
        }
        return true;
    }

    /// <summary>
    /// Matching ignores case, and only these four type names are supported; any other text throws.
    /// </summary>
    internal static NativeRuleExpressionValueKind ParseType(string type)
    {
        if (type.Equals("boolean", StringComparison.OrdinalIgnoreCase)) return NativeRuleExpressionValueKind.Boolean;
        if (type.Equals("number", StringComparison.OrdinalIgnoreCase)) return NativeRuleExpressionValueKind.Number;
        if (type.Equals("string", StringComparison.OrdinalIgnoreCase)) return NativeRuleExpressionValueKind.String;
        if (type.Equals("datetime", StringComparison.OrdinalIgnoreCase)) return NativeRuleExpressionValueKind.DateTime;
        throw Invalid("automation_module_input_type_unsupported");
    }

    /// <summary>
    /// Kinds outside the four supported ones throw, so this never yields text that ParseType would
    /// refuse.
    /// </summary>
    internal static string CanonicalType(NativeRuleExpressionValueKind kind) =>
        kind switch
        {
            NativeRuleExpressionValueKind.Boolean => "boolean",
            NativeRuleExpressionValueKind.Number => "number",
            NativeRuleExpressionValueKind.String => "string",
            NativeRuleExpressionValueKind.DateTime => "datetime",
            _ => throw Invalid("automation_module_input_type_unsupported"),
        };

    /// <summary>
    /// Rejects blank text, text longer than 1024 characters, and any control character anywhere in
    /// the value.
    /// </summary>
    private static string RequiredName(JsonElement row, string field)
    {
        var value = RuntimeDefinitionJson.Text(row, field, "", false);
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 1024 ||
            value.Any(char.IsControl))
        {
            throw Invalid("automation_module_text_invalid");
        }
        return value;
    }

    /// <summary>
    /// Each property must be in the list and appear once ignoring case, and the final count check
    /// makes all listed fields required. For fields name and type, {"name":1,"Name":2} fails on the
    /// repeat, and {"name":1} fails because 1 is not 2.
    /// </summary>
    private static void RequireObjectFields(JsonElement row, params string[] fields)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_module_invalid");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in row.EnumerateObject())
        {
            if (!names.Add(
                property.Name) ||
                !((ReadOnlySpan<string>)fields).Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            {
                throw Invalid("automation_module_invalid");
            }
        }
        if (names.Count != fields.Length)
        {
            throw Invalid("automation_module_invalid");
        }
    }

    private static InvalidDataException Invalid(string reason) => new(reason);
}
