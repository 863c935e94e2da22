namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// The closed rules a shared crew role places on its fields.
/// </summary>
public static class CrewRoleTraits
{
    /// <summary>
    /// Whether the role names a named crew board assignment.
    /// </summary>
    /// <param name="role">The role to test.</param>
    /// <returns><c>true</c> for a role that names a board assignment.</returns>
    public static bool IsBoardAssigned(CrewRole role) => role == CrewRole.CrewCaller;

    /// <summary>
    /// Whether canonical wire text names a role through its canonical member name,
    /// ignoring letter case. A known compatibility alias is parsed by
    /// <see cref="CrewRoleExtensions.TryParseCrewRole"/> but deliberately is not a
    /// canonical member name and therefore does not qualify.
    /// </summary>
    /// <param name="roleName">The text to test.</param>
    /// <returns>
    /// <c>true</c> when the trimmed text caseless-equals a member's canonical name
    /// and that role names a crew board assignment; otherwise <c>false</c>.
    /// </returns>
    public static bool IsBoardAssigned(string? roleName)
    {
        // Null, empty or whitespace-only text never names a board-assigned role.
        if (string.IsNullOrWhiteSpace(roleName))
        {
            return false;
        }
        string text = roleName.Trim();
        // Enum.TryParse also accepts numeric text; IsDefined drops numbers that match no member.
        if (!Enum.TryParse(text, ignoreCase: true, out CrewRole parsed) || !Enum.IsDefined(parsed))
        {
            return false;
        }
        // Numeric text such as "2" can parse to a defined member but fails here, so only a
        // member's own name qualifies.
        if (!string.Equals(text, parsed.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return IsBoardAssigned(parsed);
    }
}
