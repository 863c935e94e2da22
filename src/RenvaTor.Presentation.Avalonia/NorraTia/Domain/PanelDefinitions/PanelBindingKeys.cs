using NorraTia.Domain.Enums;

namespace NorraTia.Domain.PanelDefinitions;

/// <summary>
/// The binding-key grammar for a <see cref="PanelDefinition"/>'s section bindings.
///
/// Every section binding is exactly <c>"{role}.{suffix}"</c>. Keys are built with
/// <see cref="For"/>, and <see cref="Validate"/> checks that every binding of a definition
/// fits the grammar.
///
/// Grid bindings are exempt from the closed vocabulary: a grid section's suffix names a
/// registered grid, so the rule is "a camelCase suffix, unique within the definition" rather
/// than a closed set this class could enumerate.
/// </summary>
public static class PanelBindingKeys
{
    /// <summary>
    /// The vocabulary of declarative-state suffixes each non-grid section kind accepts.
    /// </summary>
    public static readonly IReadOnlyDictionary<PanelSectionKind, IReadOnlyList<string>> SuffixVocabulary =
        new Dictionary<PanelSectionKind, IReadOnlyList<string>>
        {
            [PanelSectionKind.KpiStrip] = new[] { "kpiSnapshot" },
            [PanelSectionKind.Briefing] = new[] { "briefing" },
            [PanelSectionKind.Initiatives] = new[] { "initiatives" },
            [PanelSectionKind.Calendar] = new[] { "calendar" },
            [PanelSectionKind.Context] = new[] { "digest" },
            [PanelSectionKind.Comparison] = new[] { "peerBenchmarking" },
            [PanelSectionKind.DecisionForm] = new[] { "decisionDetail" }
        };

    /// <summary>
    /// The full binding key for a role's section suffix — <c>"analytics.recentReports"</c>.
    /// </summary>
    public static string For(string roleKey, string suffix) => $"{roleKey}.{suffix}";

    /// <summary>
    /// Checks a parsed definition against the grammar: a section binding outside
    /// <c>{role}.</c> fails, a grid binding's suffix must be a unique camelCase identifier, and
    /// every other section's suffix must be in its <see cref="SuffixVocabulary"/>. Sections
    /// without a binding are skipped.
    /// </summary>
    public static IReadOnlyList<string> Validate(PanelDefinition definition)
    {
        // Problems are collected rather than thrown, so one call reports every bad section; an
        // empty list means the definition passed.
        List<string> problems = [];
        // Ordinal, so "myGrid" and "mygrid" count as different suffixes.
        HashSet<string> gridSuffixes = new(StringComparer.Ordinal);
        foreach (PanelSection section in definition.Sections)
        {
            // The parser lets Static and Context sections omit a binding; those have nothing to
            // check.
            if (section.Binding.Length == 0)
            {
                continue;
            }

            // Compared ordinally against Role as stored, so a binding must repeat the role exactly
            // as the definition holds it: role "analytics" needs the prefix "analytics.".
            string prefix = $"{definition.Role}.";
            if (!section.Binding.StartsWith(prefix, StringComparison.Ordinal))
            {
                problems.Add($"section '{section.Id}': binding '{section.Binding}' is not namespaced to role '{definition.Role}'");
                // One problem per section: the suffix is not checked once the namespace fails.
                continue;
            }

            // Everything after the first role prefix, so "analytics.recentReports" gives
            // "recentReports"; further dots stay in the suffix.
            string suffix = section.Binding[prefix.Length..];
            if (section.Kind == PanelSectionKind.Grid)
            {
                // A grid suffix names a registered grid: a non-empty camelCase identifier.
                if (suffix.Length == 0
                    || !char.IsAsciiLetterLower(suffix[0])
                    || !suffix.All(char.IsAsciiLetterOrDigit))
                {
                    problems.Add($"section '{section.Id}': grid binding suffix '{suffix}' must be a camelCase identifier");
                }
                else if (!gridSuffixes.Add(suffix))
                {
                    problems.Add($"section '{section.Id}': duplicate grid binding suffix '{suffix}'");
                }
            }
            else if (!SuffixVocabulary.TryGetValue(section.Kind, out IReadOnlyList<string>? allowed)
                     || !allowed.Contains(suffix, StringComparer.Ordinal))
            {
                problems.Add($"section '{section.Id}': suffix '{suffix}' is not valid for kind '{section.Kind}'");
            }
        }

        return problems;
    }
}
