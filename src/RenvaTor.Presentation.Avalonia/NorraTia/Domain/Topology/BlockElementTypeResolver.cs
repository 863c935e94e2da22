using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.Topology;

/// <summary>
/// Resolution from a block edge's authored <see cref="OperationalTrackClass"/> to the
/// canonical substrate role of the topology <c>BlockElement</c> projection, together with the
/// role precedence and the within-role ranking derived from the same class.
///
/// <para>Every declared class maps to exactly one of the five canonical roles
/// (<see cref="CanonicalRoles"/>):
/// <list type="bullet">
/// <item><description><c>Main</c> and <c>Staging</c> → Mainline.</description></item>
/// <item><description><c>Branch</c> → Branch.</description></item>
/// <item><description><c>Siding</c> and <c>Runaround</c> → Siding.</description></item>
/// <item><description><c>Yard</c>, <c>Lead</c> and <c>Maintenance</c> → Yard.</description></item>
/// <item><description><c>Industry</c> and <c>Interchange</c> → Industrial.</description></item>
/// </list>
/// A value outside the declared members projects to <see cref="DefaultRole"/>.</para>
/// </summary>
public static class BlockElementTypeResolver
{
    /// <summary>
    /// The substrate's own default territory anchor: a block with no resolvable
    /// <c>OperationalTrackClass</c> stays mainline.
    /// </summary>
    public const string DefaultRole = "Mainline";

    /// <summary>
    /// Projects an authored <see cref="OperationalTrackClass"/> to the substrate's canonical
    /// <c>blockRole</c>. A value with no declared class projects to <see cref="DefaultRole"/>.
    /// </summary>
    public static string ProjectTrackClass(OperationalTrackClass trackClass) => trackClass switch
    {
        OperationalTrackClass.Main        => DefaultRole,   // main-line running
        OperationalTrackClass.Branch      => "Branch",      // branch (route deviation)
        OperationalTrackClass.Siding      => "Siding",      // station/passing siding
        OperationalTrackClass.Yard        => "Yard",        // yard complex
        OperationalTrackClass.Industry    => "Industrial",  // industrial spur/warehouse
        OperationalTrackClass.Lead        => "Yard",        // industrial-area lead: yard territory
        OperationalTrackClass.Staging     => DefaultRole,   // staging feeds the main line
        OperationalTrackClass.Interchange => "Industrial",  // interchange/exchange track; industrial territory
        OperationalTrackClass.Runaround   => "Siding",      // runaround track; auxiliary-route vocabulary
        OperationalTrackClass.Maintenance => "Yard",        // yard vocabulary
        _ => DefaultRole,
    };

    /// <summary>
    /// The five canonical anchors a resolved role can be: <see cref="DefaultRole"/> plus
    /// <c>Branch</c>/<c>Siding</c>/<c>Yard</c>/<c>Industrial</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> CanonicalRoles = new HashSet<string>(
        new[] { DefaultRole, "Branch", "Siding", "Yard", "Industrial" }, StringComparer.Ordinal);

    /// <summary>
    /// The declared total order over the five canonical anchors: mainline, then branch, siding,
    /// yard and industrial. A token outside the canonical set ranks <see cref="int.MaxValue"/>,
    /// after every defined anchor, so it never outranks one.
    /// </summary>
    public static int CanonicalRolePrecedence(string canonicalRole) => canonicalRole switch
    {
        DefaultRole => 0, // the substrate's own default territory anchor
        "Branch"    => 1, // route-defining auxiliary trackage (diverging lines)
        "Siding"    => 2, // route-defining auxiliary trackage (passing sidings)
        "Yard"      => 3, // yard source territory
        "Industrial"=> 4, // industrial source territory
        _           => int.MaxValue, // off-vocabulary token: unranked, never outranks
    };

    /// <summary>
    /// Parses one authored <see cref="OperationalTrackClass"/> token to its declared enum value,
    /// case-insensitively, accepting "Industrial" as an alias of <c>Industry</c>. An empty or
    /// whitespace token is unclassed: no value.
    /// </summary>
    public static bool TryParseTrackClass(string? token, out OperationalTrackClass trackClass)
    {
        trackClass = default;
        // Null or blank means unclassed. ResolveRole skips these tokens instead of failing.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Storage tokens may use "Industrial" for the enum's declared "Industry".
        if (string.Equals(token, "Industrial", StringComparison.OrdinalIgnoreCase))
        {
            // Checked before Enum.TryParse because "Industrial" is not a member name and would
            // fail there.
            trackClass = OperationalTrackClass.Industry;
            return true;
        }

        // Matching is case-insensitive. IsDefined refuses undeclared numbers and comma-combined
        // names, so every true result is a single declared member.
        return Enum.TryParse(token, ignoreCase: true, out trackClass) && Enum.IsDefined(trackClass);
    }

    /// <summary>
    /// Full operational rank of one declared class: the projected role's
    /// <see cref="CanonicalRolePrecedence"/> as the primary key and
    /// <see cref="SecondaryKeyWithinRole"/> as the secondary key.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="trackClass"/> is not a declared member.</exception>
    public static (int RolePrecedence, int SecondaryKey) OperationalRank(OperationalTrackClass trackClass) =>
        (CanonicalRolePrecedence(ProjectTrackClass(trackClass)), SecondaryKeyWithinRole(trackClass));

    /// <summary>
    /// Within-role secondary ordering for <see cref="OperationalRank"/>: the smaller key ranks
    /// first among classes that project to the same role.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="trackClass"/> is not a declared member.</exception>
    public static int SecondaryKeyWithinRole(OperationalTrackClass trackClass) => trackClass switch
    {
        OperationalTrackClass.Main        => 0, // mainline continuity
        OperationalTrackClass.Staging     => 1, // staging feeds the mainline
        OperationalTrackClass.Branch      => 0,
        OperationalTrackClass.Siding      => 0,
        OperationalTrackClass.Runaround   => 1, // runaround trackage ranks after a siding
        OperationalTrackClass.Lead        => 0, // yard role: a lead ranks first
        OperationalTrackClass.Yard        => 1,
        OperationalTrackClass.Maintenance => 2,
        OperationalTrackClass.Interchange => 0, // industrial territory: interchange ranks first
        OperationalTrackClass.Industry    => 1,
        _ => throw new ArgumentOutOfRangeException(
            nameof(trackClass), trackClass,
            "Not a declared OperationalTrackClass. Every declared class names a secondary key here, and the theory over the enum holds that true; a value cast in from outside the enum is not ranked as something it is not."),
    };

    /// <summary>
    /// Resolves one footprint's canonical role from its edges' authored classes: among the
    /// tokens that parse, the projected role with the smallest
    /// <see cref="CanonicalRolePrecedence"/> wins; <see cref="DefaultRole"/> when none parses.
    /// </summary>
    public static string ResolveRole(IEnumerable<string?> edgeTrackClasses)
    {
        // A null sequence throws, but null entries inside it are only skipped.
        ArgumentNullException.ThrowIfNull(edgeTrackClasses);
        string? resolved = null;
        // Every projected role is canonical, with precedence 0–4, so the first parsed token always
        // beats this start value.
        int bestPrecedence = int.MaxValue;
        foreach (string? candidate in edgeTrackClasses)
        {
            // Tokens that do not parse are ignored rather than failing the whole footprint.
            if (!string.IsNullOrWhiteSpace(candidate) && TryParseTrackClass(candidate, out OperationalTrackClass trackClass))
            {
                string role = ProjectTrackClass(trackClass);
                int precedence = CanonicalRolePrecedence(role);
                // Strict less-than keeps the first token on a tie. Tied tokens always project to
                // the same role, so order cannot change the result. Example: ["Yard", "Staging",
                // "bogus"] gives Yard (3), then Staging → Mainline (0) wins, and "bogus" is
                // skipped, so the result is "Mainline".
                if (precedence < bestPrecedence)
                {
                    bestPrecedence = precedence;
                    resolved = role;
                }
            }
        }

        // No edges and only unparseable edges both give DefaultRole, so the result cannot tell
        // them apart from an explicit Main edge.
        return resolved ?? DefaultRole;
    }
}
