using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The single rule the Save gate and the worker runtime share for what onto-the-wire listening
/// endpoint a <c>WITHROTTLE</c> connection has.
/// </summary>
/// <remarks>
/// <para>
/// The endpoint is one connection-string value shaped like <c>host:port</c>, parsed to a bind
/// interface and a port by this one rule, so the Save gate and the worker runtime can never decide
/// differently from the same value.
/// </para>
/// <para>
/// Parsing takes the last colon on it, and an IPv6 address bracketed as in <c>[::]:12090</c> keeps its
/// colons. A host with no port falls back to the default port, and an empty value means every
/// interface on the default port.
/// </para>
/// </remarks>
public static class WiThrottleEndpointRule
{
    /// <summary>The driver type of the listener.</summary>
    public const string DriverType = "WITHROTTLE";

    /// <summary>The refusal token a listener with no listening endpoint raises.</summary>
    public const string RefusalToken = "withrottle_listen_endpoint_invalid";

    /// <summary>The sub-token for a listening endpoint with no host part before the colon.</summary>
    public const string MissingInterfaceToken = "withrottle_listen_interface_missing";

    /// <summary>The sub-token for a listening endpoint whose port is not a number from 1 to 65535.</summary>
    public const string InvalidPortToken = "withrottle_listen_port_invalid";

    /// <summary>
    /// The sub-token for a listening interface that is set but is not an IP address to bind.
    /// </summary>
    public const string InvalidInterfaceToken = "withrottle_listen_interface_invalid";

    /// <summary>The bind interface that accepts the phone from any network card on this machine.</summary>
    public const string AllInterfaces = "0.0.0.0";

    /// <summary>The loopback interface, which never leaves this machine.</summary>
    public const string Loopback = "127.0.0.1";

    /// <summary>The IPv6 any-address form as a hostname, the one set of brackets the shape permits (RFC 2732).</summary>
    public const string AllIPv6InterfacesBracketed = "[::]";

    /// <summary>The port used when the value gives none.</summary>
    public const int DefaultPort = 12090;

    /// <summary>Whether <paramref name="driverType"/> is the WiThrottle listener driver type.</summary>
    public static bool IsListener(string? driverType)
        => string.Equals(driverType?.Trim(), DriverType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The refusal sentence for a listener whose endpoint is not a usable <c>interface:port</c> host.
    /// Null when <paramref name="driverType"/> is not a WiThrottle listener or the endpoint is usable.
    /// </summary>
    public static string? Refuse(string? driverType, string? connectionString)
    {
        if (IsListener(driverType) && !TryParse(connectionString, out _, out _, out string refusalToken))
            return Describe(refusalToken);
        return null;
    }

    /// <summary>
    /// The refusal sentence for a listening interface that is set but cannot be a bind address, or null
    /// when the interface is empty, a plain IPv4 address, or an IPv6 address. A bracketed IPv4 address
    /// refuses as well.
    /// </summary>
    public static string? RefuseBindInterface(string? host)
    {
        string bind_interface = (host ?? "").Trim();
        if (bind_interface.Length == 0) return null;

        // The length check keeps a lone "[" from reaching the [1..^1] slice, which would throw on
        // a one-character string.
        bool bracketed = bind_interface.Length > 1 && bind_interface[0] == '[' && bind_interface[^1] == ']';
        string address = bracketed ? bind_interface[1..^1].Trim() : bind_interface;
        if (IsIPv4DottedQuad(address))
            return bracketed ? Describe(InvalidInterfaceToken) : null;

        // IPAddress.TryParse also accepts IPv4 shorthand such as "10" or "1.2". Those parse as
        // InterNetwork and are refused, so IPv4 passes only through the strict dotted-quad check.
        return IPAddress.TryParse(address, out IPAddress? parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6
            ? null
            : Describe(InvalidInterfaceToken);
    }

    /// <summary>
    /// Splits <paramref name="connectionString"/> into the bind interface and the port, taking the last
    /// colon on it (the colon after the closing bracket for a bracketed IPv6 host). Returns false with a
    /// refusal token when the value has no usable listening endpoint.
    /// </summary>
    public static bool TryParse(string? connectionString, out string bindInterface, out int port, out string refusalToken)
    {
        bindInterface = AllInterfaces;
        port = DefaultPort;
        refusalToken = "";

        string value = (connectionString ?? "").Trim();
        if (value.Length == 0)
            return true;

        string host;
        string portText;
        bool bracketed = value[0] == '[';
        bool portGiven;

        if (bracketed)
        {
            int close = value.IndexOf(']');
            if (close < 0)
            {
                refusalToken = InvalidInterfaceToken;
                return false;
            }
            host = value.Substring(1, close - 1).Trim();
            string rest = value.Substring(close + 1).Trim();
            // Text after the closing bracket must start with a colon, so "[::]12090" is refused as
            // a port rather than an interface.
            if (rest.Length != 0 && rest[0] != ':')
            {
                refusalToken = InvalidPortToken;
                return false;
            }
            // "[::]" alone uses the default port, but "[::]:" counts as a given port and fails as
            // empty.
            portGiven = rest.Length != 0;
            portText = portGiven ? rest.Substring(1).Trim() : "";
            if (host.Length == 0)
            {
                refusalToken = InvalidInterfaceToken;
                return false;
            }
        }
        else
        {
            // The last colon is taken, so an unbracketed IPv6 such as "::1" splits inside the
            // address and its host then fails the dotted-quad check. That is why IPv6 has to be
            // bracketed.
            int colon   = value.LastIndexOf(':');
            portGiven = colon >= 0;
            host     = portGiven ? value.Substring(0, colon).Trim() : value;
            portText = portGiven ? value.Substring(colon + 1).Trim() : "";
            if (host.Length == 0)
            {
                refusalToken = MissingInterfaceToken;
                return false;
            }
        }

        // NumberStyles.None rejects signs, spaces and separators. The port is checked before the
        // host, so "foo:abc" reports the port.
        if (portGiven && (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
            port < 1 || port > 65535))
        {
            // int.TryParse has already overwritten port, for example with 70000, so the default is
            // put back.
            port = DefaultPort;
            refusalToken = InvalidPortToken;
            return false;
        }

        if (!IsBindInterface(host, bracketed))
        {
            // A bare number such as "12090" reads as a port typed without an interface, so it gets
            // the missing-interface message.
            refusalToken = !bracketed && !portGiven && host.All(char.IsAsciiDigit)
                ? MissingInterfaceToken
                : InvalidInterfaceToken;
            return false;
        }

        // A bracketed host is stored without its brackets, so "[::]:12090" gives "::" and 12090.
        bindInterface = host;
        return true;
    }

    /// <summary>The operator-facing sentence a refused listening endpoint shows.</summary>
    public static string Describe(string refusalToken) => refusalToken switch
    {
        MissingInterfaceToken =>
            "This connection has no listening interface. Enter the interface and the port, for example " +
            $"{AllInterfaces}:{DefaultPort.ToString(CultureInfo.InvariantCulture)} to accept phones on every network this machine is on.",
        InvalidPortToken =>
            "This connection has no usable listening port. Enter the interface and a port from 1 to 65535, " +
            $"for example {AllInterfaces}:{DefaultPort.ToString(CultureInfo.InvariantCulture)}.",
        InvalidInterfaceToken =>
            $"This connection's listening interface is not an IP address. Enter an IP address and the port, " +
            $"for example {AllInterfaces}:{DefaultPort.ToString(CultureInfo.InvariantCulture)} to accept " +
            $"phones on every network this machine is on, or 127.0.0.1:" +
            $"{DefaultPort.ToString(CultureInfo.InvariantCulture)} for this machine only. A name is not an " +
            "interface, and an IPv6 address goes in square brackets, for example [::]:" +
            DefaultPort.ToString(CultureInfo.InvariantCulture) + ".",
        _ =>
            "This connection has no listening endpoint. Enter the interface and the port, for example " +
            $"{AllInterfaces}:{DefaultPort.ToString(CultureInfo.InvariantCulture)}.",
    };

    private static bool IsBindInterface(string host, bool bracketed)
    {
        if (!bracketed)
            return IsIPv4DottedQuad(host);

        return IPAddress.TryParse(host, out IPAddress? brackets) && brackets.AddressFamily == AddressFamily.InterNetworkV6;
    }

    private static bool IsIPv4DottedQuad(string host)
    {
        string[] octets = host.Split('.');
        if (octets.Length != 4)
            return false;
        foreach (string octet in octets)
        {
            // Rejects empty octets such as "1..2.3" and over-long ones such as "0001".
            if (octet.Length is > 3 or 0)
                return false;
            // A leading zero is refused so each octet has exactly one spelling, for example "10"
            // and never "010".
            if (octet.Length > 1 && octet[0] == '0')
                return false;
            if (!octet.All(char.IsAsciiDigit))
                return false;
            // Digits alone still allow "256", so the range is checked here.
            if (!int.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                || value > 255)
                return false;
        }
        return true;
    }
}
