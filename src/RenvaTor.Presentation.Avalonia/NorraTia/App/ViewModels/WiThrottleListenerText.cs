using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Plain-language status and next steps for a WiThrottle listener connection row.
///
/// A WiThrottle row saves an address for this machine to open a listener on for phone
/// throttles, instead of an address of a device to contact, so the <c>TCP_IP</c> text
/// that reads correctly for every other transport would tell a person a machine is
/// expected to reply there when none is. Everything this type says about the link comes
/// from the connection's own evidence, with the endpoint the record saved as
/// configuration – never as an observation.
/// </summary>
public static class WiThrottleListenerText
{
    /// <summary>
    /// The connection type the engine reports for a WiThrottle row, as it appears in a
    /// log and in the engine contract.
    /// </summary>
    public const string DriverType = "WITHROTTLE";

    /// <summary>How many roster names to list before summarising the rest.</summary>
    private const int RosterNames = 8;

    /// <summary>
    /// The state of a row whose endpoint box is empty, in the same form as the other
    /// "no saved device address" sentences: present tense about the record, and no
    /// sentence addressed to having one.
    /// </summary>
    public const string NoSavedEndpointSentence =
        "This connection has no saved listening endpoint. Enter the interface and the port, "
        + "for example 0.0.0.0:12090 to accept phones on every network this machine is on, "
        + "or 127.0.0.1:12090 for this machine only.";

    /// <summary>
    /// Whether a connection type names a WiThrottle listener, compared as the engine
    /// writes it: the token is upper case, and a row edited in a layout file by hand
    /// could carry it in another case, which must still resolve.
    /// </summary>
    public static bool IsListener(string? driverType)
        => string.Equals(driverType, DriverType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Status plus next steps for a listener row, written as 2-4 sentences.
    ///
    /// <paramref name="savedEndpoint"/> is the address the row saved as configuration,
    /// not a measurement of anything listening, so this says it back as what was asked
    /// for rather than as what is present. Returns the empty string for any other
    /// connection type, whose <c>TCP_IP</c> text is unchanged.
    /// </summary>
    public static string Describe(string? savedEndpoint, HardwareRuntimeConnection row)
    {
        // Only the row is required. A null endpoint just drops the configured sentence.
        ArgumentNullException.ThrowIfNull(row);
        if (!IsListener(row.DriverType))
        {
            // The empty string tells the caller to keep the normal TCP_IP text for this row.
            return "";
        }

        var sentences = new List<string>();
        // Null and blank differ here. Null adds nothing about configuration, while blank or
        // whitespace says there is no saved endpoint.
        if (savedEndpoint is not null)
        {
            var saved = savedEndpoint.Trim();
            sentences.Add(saved.Length == 0
                ? NoSavedEndpointSentence
                : $"Configured to listen on {saved}.");
        }

        // The report sentence is always added, so a listener row never returns an empty string.
        sentences.Add(DescribeReport(row));
        // The advertisement sentence only means anything for an open listener, so it
        // follows the listener's own state and stays silent until there is something
        // for it to say.
        if (IsOpen(row))
        {
            sentences.Add(DescribeDiscovery(row));
        }

        return string.Join(" ", sentences);
    }

    /// <summary>
    /// The connect-a-phone next step: where a throttle finds this listener, either by
    /// name on the network or by an address its user can type by hand.
    ///
    /// Returns the lines joined by <see cref="Environment.NewLine"/> so a caller
    /// can give them their own lines and title them separately; the empty string for a
    /// non-listener row, and a single sentence while the listener is not open.
    /// </summary>
    public static string ConnectAPhone(HardwareRuntimeConnection row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!IsListener(row.DriverType))
        {
            return "";
        }

        // A closed listener yields one line with no newline, because there is no address to offer.
        if (!IsOpen(row))
        {
            return "Connect a phone: the listener is closed; start it to get an address.";
        }

        var lines = new List<string> { "Connect a phone:" };
        var advertisedName = row.DiscoveryInstance;
        // The name line appears only when the listener is advertised and the name is non-empty.
        if (row.DiscoveryAdvertised && advertisedName is not null && advertisedName.Length > 0)
        {
            lines.Add($"Look for {advertisedName} in the app's server list.");
        }

        // A default ImmutableArray throws on Length, so it is treated as empty here.
        var endpoints = row.ReachableEndpoints.IsDefaultOrEmpty
            ? ImmutableArray<string>.Empty
            : row.ReachableEndpoints;
        if (endpoints.Length > 0)
        {
            // A count of 1 means only the heading is present and no name line was added, so the
            // "Or" form would read wrongly.
            lines.Add(lines.Count == 1
                ? "Type one of these into the app's manual entry:"
                : "Or type one of these into the app's manual entry:");
            lines.AddRange(endpoints);
        }
        else
        {
            lines.Add("The listener is open but this engine reported no address a phone can reach.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// One short line on which trains a connected phone can reach, from the runtime's
    /// physical-cab projection: every consist registered with this listener under a
    /// virtual address.
    ///
    /// Returns the empty string while the projection is unknown, so the empty-state
    /// sentence the caller names in its own UI is the single place that says so. An
    /// explicitly empty roster reads as a sentence of its own: none of the trains a
    /// phone knows about have been registered with this listener yet.
    /// </summary>
    public static string Roster(ImmutableArray<PhysicalCabConsist> consists)
    {
        // Default means the roster is unknown. A length of 0 means it is known to be empty. The
        // two produce different output.
        if (consists.IsDefault)
        {
            return "";
        }

        if (consists.Length == 0)
        {
            return "Phones see no trains yet: a train reaches the phone's roster "
                + "once it is registered with a virtual address.";
        }

        // Sorting by virtual address gives the same order whatever order the engine sends. OrderBy
        // keeps ties in their original order.
        var ordered = consists.OrderBy(static row => row.VirtualAddress).ToArray();
        var named = string.Join(
            ", ",
            ordered.Take(RosterNames)
                .Select(row => TrainName(row) + " at " + row.VirtualAddress.ToString(CultureInfo.InvariantCulture)));
        // With 11 consists, 8 are named and "and 3 more" follows. With 8 or fewer, more is zero or
        // negative and no tail is added.
        var more = ordered.Length - RosterNames;
        return more <= 0
            ? $"Phones see: {named}."
            : $"Phones see: {named}, and {more.ToString(CultureInfo.InvariantCulture)} more.";
    }

    /// <summary>
    /// The train's own name for a roster line, falling back to its consist id so a
    /// train that was never named still reads as something.
    /// </summary>
    private static string TrainName(PhysicalCabConsist row)
        => string.IsNullOrWhiteSpace(row.TrainName) ? row.ConsistId.ToString("D") : row.TrainName.Trim();

    /// <summary>
    /// Whether the engine reports the listener open, by its own phase token, so this
    /// never reads a driver-private field.
    /// </summary>
    private static bool IsOpen(HardwareRuntimeConnection row)
        => row.Phase == "Listening";

    /// <summary>
    /// What the engine reports about the listener itself: the endpoint it bound and how
    /// many phone throttles are connected to it.
    ///
    /// <see cref="HardwareRuntimeConnection.BoundPort"/> counts as reporting its port:
    /// a listener that reports a port and an empty address still has that port named.
    /// </summary>
    private static string DescribeReport(HardwareRuntimeConnection row)
    {
        // A closed listener gets no client count, since a count from it would mean nothing.
        if (!IsOpen(row))
        {
            return "The engine reports that the listener is not open.";
        }

        // 1 gets the singular wording. Every other count, 0 included, reads correctly as written.
        var clients = row.ConnectedClients switch
        {
            0 => "no phone throttles are connected",
            1 => "1 phone throttle is connected",
            var count => $"{count.ToString(CultureInfo.InvariantCulture)} phone throttles are connected"
        };
        return $"The engine reports it is listening on {BoundEndpoint(row)}, and {clients}.";
    }

    /// <summary>
    /// The printable endpoint of an open listener: where it actually bound, which is
    /// what a person points a phone at.
    /// </summary>
    private static string BoundEndpoint(HardwareRuntimeConnection row)
    {
        return (row.BindAddress, row.BoundPort) switch
        {
            ({ Length: > 0 }, int port) => $"{row.BindAddress}:{port.ToString(CultureInfo.InvariantCulture)}",
            ({ Length: > 0 }, _) => row.BindAddress,
            (_, int port) => "port " + port.ToString(CultureInfo.InvariantCulture),
            _ => "an endpoint it did not name"
        };
    }

    /// <summary>
    /// What the engine reports about advertising the listener on the phones' service
    /// discovery, named by the instance phones list for it whenever it is advertising.
    ///
    /// Only read from an open listener.
    /// </summary>
    private static string DescribeDiscovery(HardwareRuntimeConnection row)
    {
        // A null status means the engine sent nothing about discovery, which is different from
        // reporting that it is not advertised.
        if (row.DiscoveryStatus is null)
        {
            return "This engine reported nothing about discovery.";
        }

        // Advertised wins over withdrawn and over any reason token.
        if (row.DiscoveryAdvertised)
        {
            var publishedName = row.DiscoveryInstance;
            return publishedName is not null && publishedName.Length > 0
                ? $"Discovery is advertising it as {publishedName}."
                : "Discovery is advertised.";
        }

        // Withdrawn is checked before starting up. "Requested" and "Probing" are matched
        // case-sensitively.
        var state = row.DiscoveryWithdrawn
            ? "Discovery has been withdrawn"
            : row.DiscoveryStatus is "Requested" or "Probing"
                    ? "Discovery is starting up"
                    : "Discovery is not advertised";
        var reason = DiscoveryReason(row.DiscoveryReason);
        // Reason texts end in their own full stop, so only a bare state gets one added. For
        // example: "Discovery has been withdrawn: the advertisement was retired with the
        // listener."
        return reason.Length == 0 ? state + "." : state + ": " + reason;
    }

    /// <summary>
    /// Display words for the engine's discovery reason tokens. An unrecognised token
    /// shows its own code unchanged so a new token is never hidden, and a missing or
    /// empty one shows as empty because it is an absence.
    /// </summary>
    private static string DiscoveryReason(string? token)
    {
        // An unrecognised token comes back as "the engine reported <token>." so a new token stays
        // visible.
        return token switch
        {
            null or "" => "",
            "withrottle_discovery_disabled" => "discovery is switched off for this listener.",
            "withrottle_discovery_loopback_only" =>
                "this listener is bound to this machine only, so no phone on the network could reach it.",
            "withrottle_discovery_no_multicast_interface" =>
                "this machine has no network adapter that can carry the announcement, so type the address into the app instead.",
            "withrottle_discovery_socket_failed" =>
                "the announcement socket could not be opened on this machine, so type the address into the app instead.",
            "withrottle_discovery_collision" => "another service on this network already answers to that name.",
            "withrottle_discovery_nothing_to_withdraw" => "there was no advertisement to withdraw.",
            "withrottle_discovery_withdraw_failed" =>
                "the withdrawal did not complete, so the name may linger on the network for a while.",
            "withrottle_discovery_retired" => "the advertisement was retired with the listener.",
            _ => "the engine reported " + token + ".",
        };
    }
}
