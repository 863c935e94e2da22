using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A rule condition that fires when a function macro Module runs. Its key is built from the Module
/// id alone, the same key the macro's occurrences target.
/// </summary>
internal sealed class NativeFunctionMacroTrigger
{
    private const string Prefix = "function-macro-module:";

    internal NativeFunctionMacroTrigger(Guid moduleId)
    {
        if (moduleId == Guid.Empty)
            throw new ArgumentException("function_macro_trigger_invalid", nameof(moduleId));
        ModuleId = moduleId;
        Key = KeyOf(moduleId);
        AuthoredJson = JsonSerializer.Serialize(new { ModuleId = moduleId });
    }

    internal Guid ModuleId { get; }
    internal string Key { get; }
    internal string AuthoredJson { get; }

    internal static string KeyOf(Guid moduleId) => $"{Prefix}{moduleId:D}";

    internal static bool IsKey(string? key) =>
        key is not null && key.StartsWith(Prefix, StringComparison.Ordinal)
        && Guid.TryParseExact(key[Prefix.Length..], "D", out _);

    internal bool Matches(NativeFunctionMacroOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        return occurrence.ModuleId == ModuleId;
    }
}
