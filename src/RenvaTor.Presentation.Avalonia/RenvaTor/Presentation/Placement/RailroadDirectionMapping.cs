using System;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Placement;

/// <summary>
/// The correspondence between a site's own railroad direction pair and the
/// screen direction this application's placement layer reasons in.
/// </summary>
public sealed record RailroadDirectionMapping(
    RailroadDirectionPair Pair,
    string ReferenceScreenDirection)
{
    /// <summary>
    /// True when the pair is a value this version recognises and the reference
    /// direction is one the site runtime vocabulary defines.
    /// </summary>
    public bool IsValid =>
        Enum.IsDefined(Pair)
        && BlockEndProtocol.IsDirection(ReferenceScreenDirection);

    /// <summary>
    /// The mapping an imported railroad direction pair implies, or <c>null</c>
    /// when the pair could not be recognised.
    /// </summary>
    public static RailroadDirectionMapping? From(RailroadDirection? direction)
    {
        if (direction is null || !direction.IsValid)
        {
            return null;
        }

        // Only these three wire spellings are mapped; any other pair string yields null even
        // though the direction passed its own validity check.
        RailroadDirectionPair? pair = direction.Pair switch
        {
            "east-west" => RailroadDirectionPair.EastWest,
            "north-south" => RailroadDirectionPair.NorthSouth,
            "up-down" => RailroadDirectionPair.UpDown,
            _ => null,
        };

        // The reference direction is copied through unchecked, so callers should still consult
        // IsValid before relying on the mapping.
        return pair is { } value
            ? new RailroadDirectionMapping(
                value,
                ReferenceScreenDirection: direction.ReferenceScreenDirection)
            : null;
    }
}
