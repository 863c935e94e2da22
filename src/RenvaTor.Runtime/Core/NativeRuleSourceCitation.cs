/*
 * Records the document section a rule is drawn from, requires every property when read from JSON,
 * and formats them as one citation string.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeRuleSourceCitation(
    [property: JsonRequired] Guid SectionId,
    [property: JsonRequired] Guid SectionOrganizationId,
    [property: JsonRequired] Guid DocumentId,
    [property: JsonRequired] Guid DocumentOrganizationId,
    [property: JsonRequired] string DocumentTitle,
    [property: JsonRequired] string SectionNumber,
    [property: JsonRequired] string Heading,
    [property: JsonRequired] string SourceUrl,
    [property: JsonRequired] string Jurisdiction)
{
    /// <summary>
    /// For example, title "Code", section "4.2", heading "Fees" and URL "u" give "Code, 4.2: Fees
    /// (u)"; a null property set by direct construction appears as empty text.
    /// </summary>
    internal string Citation => $"{DocumentTitle}, {SectionNumber}: {Heading} ({SourceUrl})";
}
