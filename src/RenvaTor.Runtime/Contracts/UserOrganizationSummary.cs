using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One organization the signed-in managing user belongs to, for the switcher.
/// </summary>
/// <remarks>
/// Each row shows the organization's name, the user's role there, and the plan that role pays for.
/// </remarks>
public sealed record UserOrganizationSummary(
    Guid OrganizationId,
    string Name,
    string Role,
    string Plan,
    bool IsHome,
    bool IsPrimary,
    string? Type = null)
{
    /// <summary>The organization's kind and the role in one line, for switcher rows and admin cards.</summary>
    [JsonIgnore]
    public string Detail => string.Join(" · ", new[] { Type, Role }.Where(part => !string.IsNullOrWhiteSpace(part)))!;

    /// <summary>Whether an admin card has anything to show under the organization's name.</summary>
    [JsonIgnore]
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Whether this row carries the plan the user pays for this role, for switcher rows that show it.</summary>
    [JsonIgnore]
    public bool HasPlan => !string.IsNullOrWhiteSpace(Plan);

    /// <summary>The plan as the switcher shows it, prefixed so a row reads "Plan: Basic" rather than a bare word.</summary>
    [JsonIgnore]
    public string PlanText => HasPlan ? $"Plan: {Plan}" : string.Empty;
}
