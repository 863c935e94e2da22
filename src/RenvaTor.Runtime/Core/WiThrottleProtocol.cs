/*
 * Turns raw WiThrottle text lines into WiThrottleClientCommand records, and builds the server's
 * outgoing lines from values and registry rows. ParseClientLine picks a parser from the first
 * character and hands back one immutable command. Each later parsing step returns a `with` copy
 * that adds fields or sets RefusalReason. Outgoing lines are built by plain concatenation or a
 * StringBuilder: free text always goes through EncodeFieldText and numbers through FormatInt.
 * EncodeWireSpeed and DecodeWireSpeed convert between wire speeds and the 0..128 step space. The
 * class holds no mutable state, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Native WiThrottle wire-protocol surface: client-command parsing and
/// server-line encoding.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><see cref="ParseClientLine"/> covers `HU&lt;id&gt;`, `N&lt;name&gt;`, `Q`,
/// the heartbeat forms `*`, `*+` and `*-`, `M&lt;key&gt;&lt;verb&gt;&lt;addr&gt;&lt;;&gt;&lt;action&gt;`
/// (the locomotive multi-throttle commands), `PPA[012]` (power), `PTA[2CT]&lt;name&gt;`
/// (turnouts) and `PRA2&lt;name&gt;` (routes).</description></item>
/// <item><description>Any other `*` form surfaces a typed refusal rather than a heartbeat.</description></item>
/// <item><description>Lines use <c>]\[</c> as entry delimiter, <c>}|{</c> as field delimiter
/// and <c>&lt;;&gt;</c> as command delimiter.</description></item>
/// <item><description>Speed encoding: <see cref="EncodeWireSpeed"/> and
/// <see cref="DecodeWireSpeed"/> map between the wire speed space and the
/// 128-step space.</description></item>
/// </list>
/// </remarks>
internal static class WiThrottleProtocol
{
    /// <summary>
    /// Written by MakeVersionLine as `VN2.0`.
    /// </summary>
    internal const string ProtocolVersion = "2.0";
    /// <summary>
    /// The backslash is escaped in C#, so the wire delimiter is the three characters `]\[`.
    /// EncodeFieldText removes this sequence from any free text.
    /// </summary>
    internal const string EntryDelimiter = "]\\[";
    internal const string FieldDelimiter = "}|{";
    /// <summary>
    /// Separates the loco key from the action in `M` lines and the seconds from the rate in the
    /// `PFT` line.
    /// </summary>
    internal const string CommandDelimiter = "<;>";

    /// <summary>Encodes an address as <c>L&lt;address&gt;</c> when it is above 127,
    /// otherwise as <c>S&lt;address&gt;</c>.</summary>
    internal static string EncodeAddressToken(int address)
        => (address > 127 ? "L" : "S") + address.ToString(CultureInfo.InvariantCulture);

    /// <summary>Inverse of <see cref="EncodeAddressToken"/>. The returned
    /// <paramref name="longAddress"/> is taken from the token's prefix, not from the
    /// numeric range, since a long-form token may carry a small address (e.g. `L8`).
    /// Returns false if the token's numeric part is not purely ASCII digits, so forms
    /// like `+383`, `0x1F`, or full-width digits are refused.</summary>
    internal static bool DecodeAddressToken(string token, out int address, out bool longAddress, out string refusalReason)
    {
        // All three outputs are set before any early return, so a refused token leaves address 0
        // and longAddress false. ParseMultiThrottle copies these values into its refused command.
        address = 0;
        longAddress = false;
        refusalReason = string.Empty;

        // Null and empty tokens are refused the same way.
        if (string.IsNullOrEmpty(token))
        {
            refusalReason = "withrottle_address_token_absent";
            return false;
        }

        // The prefix check is case-sensitive, so `l8` is refused.
        var prefix = token[0];
        if (prefix != 'L' && prefix != 'S')
        {
            refusalReason = "withrottle_address_token_type_invalid";
            return false;
        }

        // A bare `L` or `S` leaves an empty string here, and IsAllDigits refuses empty text, so it
        // is reported as not numeric.
        var digits = token[1..];
        if (!IsAllDigits(digits))
        {
            refusalReason = "withrottle_address_token_not_numeric";
            return false;
        }

        // Leading zeros are accepted (`S007` gives 7). A digit run larger than int.MaxValue, such
        // as `L99999999999`, is refused as out of range and does not wrap.
        if (!TryParseDigitsInRange(digits, min: 0, max: int.MaxValue, out address))
        {
            refusalReason = "withrottle_address_token_out_of_range";
            return false;
        }

        // The flag comes from the prefix alone: `L8` gives address 8 with longAddress true.
        longAddress = prefix == 'L';
        return true;
    }

    /// <summary>
    /// A null or empty line, or one whose first character matches no case, gives a command with no
    /// fields set. In that result RefusalReason is not set, so callers cannot treat it as a
    /// refusal.
    /// </summary>
    internal static WiThrottleClientCommand ParseClientLine(string line)
    {
        if (string.IsNullOrEmpty(line))
            return new WiThrottleClientCommand();

        // Arm order matters. The `line.Length == 1` heartbeat arm comes before the `line[1]`
        // checks, so those checks never index past the end. Only the second character is tested,
        // so `*+x` still counts as enable. `N` alone yields DeviceName with empty Text, while `HU`
        // alone is refused. `H` followed by anything other than `U` falls to the default arm.
        return line[0] switch
        {
            'M' => ParseMultiThrottle(line),
            'P' => ParsePanel(line),
            'N' => new WiThrottleClientCommand { Kind = WiThrottleProtocolCommandKind.DeviceName, Text = line[1..] },
            'H' when line.Length >= 2 && line[1] == 'U' => line.Length == 2
                ? Refuse("withrottle_device_id_empty")
                : new WiThrottleClientCommand { Kind = WiThrottleProtocolCommandKind.DeviceId, Text = line[2..] },
            'Q' => new WiThrottleClientCommand { Kind = WiThrottleProtocolCommandKind.Quit },
            '*' when line.Length == 1 => new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.Heartbeat,
            },
            '*' when line[1] == '+' => new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.HeartbeatEnable,
            },
            '*' when line[1] == '-' => new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.HeartbeatDisable,
            },
            '*' => Refuse("withrottle_heartbeat_form_unknown"),
            _ => new WiThrottleClientCommand(),
        };
    }

    /// <summary>
    /// Expects `M`, a throttle key, a verb, then `&lt;locoKey&gt;` optionally followed by
    /// `&lt;;&gt;` and extra text.
    /// </summary>
    private static WiThrottleClientCommand ParseMultiThrottle(string line)
    {
        // Three characters are needed before the key and verb can be indexed.
        if (line.Length < 3)
        {
            return new WiThrottleClientCommand
            {
                RefusalReason = "withrottle_multithrottle_line_truncated",
            };
        }

        // The key character is kept on the command and echoed into reply lines, so it is checked
        // before anything else.
        var throttleKey = line[1];
        if (!IsValidThrottleKey(throttleKey))
        {
            return new WiThrottleClientCommand
            {
                RefusalReason = "withrottle_throttle_key_invalid",
            };
        }

        var verb = line[2];
        // For `MT+L3<;>L3`, the key is `T`, the verb is `+`, and rest is `L3<;>L3`.
        var rest = line[3..];

        // The split is at the first `<;>` only, giving locoKey `L3` and additionalInfo `L3`.
        // Without a delimiter, all of rest is the loco key and additionalInfo stays empty.
        var commandIndex = rest.IndexOf(CommandDelimiter, StringComparison.Ordinal);
        var locoKeyText = rest;
        var additionalInfo = string.Empty;
        if (commandIndex >= 0)
        {
            locoKeyText = rest[..commandIndex];
            additionalInfo = rest[(commandIndex + CommandDelimiter.Length)..];
        }

        var command = new WiThrottleClientCommand
        {
            ThrottleKey = throttleKey,
            LocoKey = locoKeyText,
            LocoKeyIsAll = locoKeyText == "*",
        };

        // A `*` loco key means every loco on that throttle. Address decoding is skipped and
        // Address stays 0.
        if (!command.LocoKeyIsAll)
        {
            // An address refusal comes back before the verb is checked, so `MTZ` plus a bad token
            // reports the token error. ThrottleKey and LocoKey are still filled in, but Kind is
            // not set.
            if (!DecodeAddressToken(locoKeyText, out var addr, out var longAddr, out var tokenReason))
                return command with { Address = addr, LongAddress = longAddr, RefusalReason = tokenReason };
            command = command with { Address = addr, LongAddress = longAddr };
        }

        // For `+`, `-` and `S` the trailing text is kept raw in AdditionalInfo. Only `A` parses it
        // further as an action.
        return verb switch
        {
            '+' => command with { Kind = WiThrottleProtocolCommandKind.MultiThrottleAdd, AdditionalInfo = additionalInfo },
            '-' => command with { Kind = WiThrottleProtocolCommandKind.MultiThrottleRemove, AdditionalInfo = additionalInfo },
            'S' => command with { Kind = WiThrottleProtocolCommandKind.MultiThrottleSteal, AdditionalInfo = additionalInfo },
            'A' => ParseAction(additionalInfo, command with { Kind = WiThrottleProtocolCommandKind.MultiThrottleAction }),
            _ => command with { RefusalReason = "withrottle_multithrottle_verb_unknown" },
        };
    }

    /// <summary>
    /// The first character of the action picks the action type, and the rest is its operand. Each
    /// case returns a copy of the incoming command with Action and values added.
    /// </summary>
    private static WiThrottleClientCommand ParseAction(string action, WiThrottleClientCommand command)
    {
        if (action.Length == 0)
            return command with { RefusalReason = "withrottle_action_absent" };

        var op = action[0];
        var rest = action[1..];

        switch (op)
        {
            case 'V':
                {
                    // Any negative value, such as `V-1` or `V-5`, becomes IntValue -1 regardless
                    // of size. `V-` alone leaves no digits and is refused.
                    var negative = rest.StartsWith('-');
                    var digitsText = negative ? rest[1..] : rest;
                    if (!IsAllDigits(digitsText))
                        return command with { RefusalReason = "withrottle_velocity_not_numeric" };
                    if (negative)
                        return command with { Action = WiThrottleProtocolActionKind.Velocity, IntValue = -1 };
                    // The ceiling of 126 matches the top wire speed from EncodeWireSpeed, so
                    // `V127` is refused.
                    if (!TryParseDigitsInRange(digitsText, min: 0, max: 126, out var speed))
                        return command with { RefusalReason = "withrottle_velocity_out_of_range" };
                    return command with { Action = WiThrottleProtocolActionKind.Velocity, IntValue = speed };
                }
            case 'R':
                {
                    // Any nonzero number sets BoolValue true: `R1` gives true and `R0` gives
                    // false. `R` alone is refused.
                    if (!IsAllDigits(rest))
                        return command with { RefusalReason = "withrottle_direction_not_numeric" };
                    if (!TryParseDigitsInRange(rest, min: 0, max: int.MaxValue, out var dir))
                        return command with { RefusalReason = "withrottle_direction_out_of_range" };
                    return command with { Action = WiThrottleProtocolActionKind.Direction, BoolValue = dir != 0 };
                }
            case 'F':
            case 'f':
            case 'm':
                {
                    // The operand is a one-digit on/off flag followed by the function number, all
                    // digits. `F112` means on, function 12. `F05` means off, function 5. `F132` is
                    // refused because 32 exceeds 31.
                    if (rest.Length < 2 || !IsAllDigits(rest))
                        return command with { RefusalReason = "withrottle_function_operand_invalid" };
                    if (!TryParseDigitsInRange(rest[1..], min: 0, max: 31, out var functionNumber))
                        return command with { RefusalReason = "withrottle_function_number_out_of_range" };
                    // Any flag digit other than `0` counts as on, including `2`.
                    var on = rest[0] != '0';
                    var actionKind = op switch
                    {
                        'F' => WiThrottleProtocolActionKind.FunctionGroup1,
                        'f' => WiThrottleProtocolActionKind.FunctionGroup2,
                        _ => WiThrottleProtocolActionKind.FunctionMomentary,
                    };
                    return command with { Action = actionKind, BoolValue = on, IntValue = functionNumber };
                }
            // This case and the next four take no operand, and any trailing text is ignored:
            // `Xfoo` is still an emergency stop.
            case 'X':
                return command with { Action = WiThrottleProtocolActionKind.EmergencyStop };
            case 'I':
                return command with { Action = WiThrottleProtocolActionKind.Idle };
            case 'r':
                return command with { Action = WiThrottleProtocolActionKind.Release };
            case 'd':
                return command with { Action = WiThrottleProtocolActionKind.Dispatch };
            case 'Q':
                return command with { Action = WiThrottleProtocolActionKind.Quit };
            case 'q':
                // The target must be exactly one character, so `qV1` is refused as unknown.
                return rest switch
                {
                    "V" => command with { Action = WiThrottleProtocolActionKind.QuerySpeed },
                    "R" => command with { Action = WiThrottleProtocolActionKind.QueryDirection },
                    "s" => command with { Action = WiThrottleProtocolActionKind.QuerySpeedStepMode },
                    "m" => command with { Action = WiThrottleProtocolActionKind.QueryMomentary },
                    _ => command with { RefusalReason = "withrottle_query_target_unknown" },
                };
            case 's':
                {
                    // The mode accepts any non-negative int. Its range is not checked here.
                    if (!IsAllDigits(rest))
                        return command with { RefusalReason = "withrottle_speed_step_mode_not_numeric" };
                    if (!TryParseDigitsInRange(rest, min: 0, max: int.MaxValue, out var mode))
                        return command with { RefusalReason = "withrottle_speed_step_mode_out_of_range" };
                    return command with { Action = WiThrottleProtocolActionKind.SpeedStepMode, IntValue = mode };
                }
            // Both letter cases give the same action, with the raw operand passed on unparsed.
            case 'C':
            case 'c':
                return command with { Action = WiThrottleProtocolActionKind.ConsistLead, AdditionalInfo = rest };
            // An unknown action letter gives a MultiThrottleAction with Action None and no
            // RefusalReason, so callers must handle it themselves.
            default:
                return command with { Action = WiThrottleProtocolActionKind.None };
        }
    }

    /// <summary>
    /// Only three ordinal prefixes are recognised here. Any other `P` line gives a command with no
    /// fields set.
    /// </summary>
    private static WiThrottleClientCommand ParsePanel(string line)
    {
        if (line.StartsWith("PPA", StringComparison.Ordinal))
        {
            // `PPA` alone leaves no digits and is refused as not numeric. `PPA3` is refused as out
            // of range.
            var digits = line[3..];
            if (!IsAllDigits(digits))
                return Refuse("withrottle_power_state_not_numeric");
            if (!TryParseDigitsInRange(digits, min: 0, max: 2, out var state))
                return Refuse("withrottle_power_state_out_of_range");
            return new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.TrackPower,
                IntValue = state,
            };
        }

        if (line.StartsWith("PTA", StringComparison.Ordinal))
        {
            // Turnout request form: the direction byte must be `2`, `C` or `T`,
            // followed by the turnout name.
            if (line.Length < 5)
                return Refuse("withrottle_turnout_request_truncated");
            // The length check above ensures a name of at least one character, so `PTAT` is
            // refused as truncated.
            var direction = line[3];
            var directionOk = direction is '2' or 'C' or 'T';
            if (!directionOk)
                return Refuse("withrottle_turnout_action_invalid");
            var name = line[4..];
            // `T` maps to 4 and `C` to 2, the same numbers MakeTurnoutTitleLine gives Thrown and
            // Closed. `2` maps to 1, and BoolValue is true only for the `2` form.
            return new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.TurnoutAction,
                IntValue = direction is 'T' ? 4 : direction is 'C' ? 2 : 1,
                BoolValue = direction == '2',
                Text = name,
            };
        }

        if (line.StartsWith("PRA", StringComparison.Ordinal))
        {
            // Route request form: only `2<name>` (activate) is accepted; any
            // other direction byte is refused.
            if (line.Length < 5)
                return Refuse("withrottle_route_request_truncated");
            // `PRA2` alone was already refused as truncated by the length check, so a name is
            // always present here.
            if (line[3] != '2')
                return Refuse("withrottle_route_action_invalid");
            return new WiThrottleClientCommand
            {
                Kind = WiThrottleProtocolCommandKind.RouteAction,
                Text = line[4..],
            };
        }

        // Lines such as `PFT...` or `PX` end up here.
        return new WiThrottleClientCommand();
    }

    /// <summary>
    /// The result carries only the reason, with no Kind or payload set.
    /// </summary>
    private static WiThrottleClientCommand Refuse(string reason)
        => new() { RefusalReason = reason };

    /// <summary>Control characters, whitespace and lone UTF-16 surrogates are not
    /// accepted as throttle keys, because replies echo the key back on the wire.</summary>
    private static bool IsValidThrottleKey(char ch) =>
        !char.IsControl(ch) && !char.IsWhiteSpace(ch) && !char.IsSurrogate(ch);

    /// <summary>
    /// Only ASCII `0`-`9` pass, so Unicode digits that char.IsDigit would accept are refused. Empty
    /// text also fails, which the parsers rely on to catch missing operands.
    /// </summary>
    private static bool IsAllDigits(string text)
    {
        if (text.Length == 0)
            return false;

        foreach (var ch in text)
        {
            if (ch is < '0' or > '9')
                return false;
        }

        return true;
    }

    /// <summary>Parses an all-ASCII-digit string into an int without relying on
    /// <c>int.TryParse(InvariantCulture)</c>, which would otherwise accept forms
    /// that <see cref="IsAllDigits"/> rejects. Returns false as soon as the value
    /// exceeds <paramref name="max"/>, or when it falls below <paramref name="min"/>.</summary>
    private static bool TryParseDigitsInRange(string digits, int min, int max, out int value)
    {
        // Characters are not checked here, so callers run IsAllDigits first. An empty string would
        // parse as 0.
        value = 0;
        // The check after each digit keeps the value at most max*10+9, which always fits in a
        // long. With max 126, the input `300` fails at its third digit.
        long accumulator = 0;
        foreach (var ch in digits)
        {
            accumulator = (accumulator * 10) + (ch - '0');
            if (accumulator > max)
                return false;
        }

        // The minimum is only checked after the whole number is read. Every caller passes 0, so
        // this never refuses.
        if (accumulator < min)
            return false;

        value = (int)accumulator;
        return true;
    }

    internal static string MakeVersionLine() => $"VN{ProtocolVersion}";

    internal static string MakeServerTypeLine(string serverType)
        => "HT" + EncodeFieldText(serverType);

    internal static string MakeServerDescriptionLine(string description)
        => "Ht" + EncodeFieldText(description);

    /// <summary>
    /// The entry count follows `RL` with no delimiter, and each entry is then name, address and
    /// L/S. A null list writes `RL0`. Entry ("Loco", 3, false) gives `RL1]\[Loco}|{3}|{S`. The L/S
    /// here comes from the flag, not from the &gt;127 rule of EncodeAddressToken.
    /// </summary>
    internal static string MakeRosterLine(IReadOnlyList<WiThrottleRosterEntry> entries)
    {
        entries ??= Array.Empty<WiThrottleRosterEntry>();
        var sb = new StringBuilder("RL");
        sb.Append(FormatInt(entries.Count));
        foreach (var entry in entries)
        {
            sb.Append(EntryDelimiter);
            sb.Append(EncodeFieldText(entry.Name));
            sb.Append(FieldDelimiter);
            sb.Append(FormatInt(entry.Address));
            sb.Append(FieldDelimiter);
            sb.Append(entry.LongAddress ? "L" : "S");
        }

        return sb.ToString();
    }

    internal static string MakeConsistCountLine(int count)
        => "RCC" + FormatInt(count);

    /// <summary>
    /// Lead 3 short with id `C1` and one member at 4 long facing forward gives
    /// `RCD}|{3(S)}|{C1]\[4(L)}|{true`. A null Members list writes only the lead part. Addresses
    /// are numbers and not escaped, while the id is.
    /// </summary>
    internal static string MakeConsistLine(WiThrottleConsistEntry entry)
    {
        var members = entry.Members ?? Array.Empty<WiThrottleConsistMemberEntry>();
        var sb = new StringBuilder("RCD");
        sb.Append(FieldDelimiter);
        // Lead address token first, then the consist id.
        sb.Append(FormatAddressWithLength(entry.Address, entry.LongAddress));
        sb.Append(FieldDelimiter);
        sb.Append(EncodeFieldText(entry.ConsistId));
        foreach (var member in members)
        {
            sb.Append(EntryDelimiter);
            sb.Append(FormatAddressWithLength(member.Address, member.LongAddress));
            sb.Append(FieldDelimiter);
            sb.Append(member.FacingForward ? "true" : "false");
        }

        return sb.ToString();
    }

    internal static string MakePowerLine(WiThrottlePowerWireState state)
        => "PPA" + FormatInt((int)state);

    /// <summary>
    /// A null clock throws. A rate that is not above zero is written as 0. With Seconds 3600 and
    /// Rate 4 the result is `PFT3600&lt;;&gt;4.0`, and a rate of 1.23456 is rounded to `1.2346`.
    /// </summary>
    internal static string MakeFastClockLine(WiThrottleFastClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // `PFT<seconds><;><rate>`; the rate is formatted with InvariantCulture.
        return "PFT"
            + clock.Seconds.ToString(CultureInfo.InvariantCulture)
            + CommandDelimiter
            + (clock.Rate > 0 ? clock.Rate : 0).ToString("0.0###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This writes a plural/singular title pair, then one name/value pair per state:
    /// `PTT]\[Turnouts}|{Turnout]\[Closed}|{2...`.
    /// </summary>
    internal static string MakeTurnoutTitleLine()
    {
        var sb = new StringBuilder("PTT");
        AppendTitle(sb, "Turnouts", "Turnout");
        AppendNamedState(sb, "Closed", 2);
        AppendNamedState(sb, "Thrown", 4);
        AppendNamedState(sb, "Unknown", 1);
        AppendNamedState(sb, "Inconsistent", 8);
        return sb.ToString();
    }

    /// <summary>
    /// Unlike the roster line, no count is written, so an empty or null list gives just `PTL`.
    /// Names are escaped, and the state is written as its numeric value.
    /// </summary>
    internal static string MakeTurnoutListLine(IReadOnlyList<WiThrottleTurnoutEntry> entries)
    {
        entries ??= Array.Empty<WiThrottleTurnoutEntry>();
        var sb = new StringBuilder("PTL");
        foreach (var entry in entries)
        {
            sb.Append(EntryDelimiter);
            sb.Append(EncodeFieldText(entry.SystemName));
            sb.Append(FieldDelimiter);
            sb.Append(EncodeFieldText(entry.UserName));
            sb.Append(FieldDelimiter);
            sb.Append(FormatInt((int)entry.State));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Same layout as the turnout title, with the route state names.
    /// </summary>
    internal static string MakeRouteTitleLine()
    {
        var sb = new StringBuilder("PRT");
        AppendTitle(sb, "Routes", "Route");
        AppendNamedState(sb, "Active", 2);
        AppendNamedState(sb, "Inactive", 4);
        AppendNamedState(sb, "Unknown", 1);
        AppendNamedState(sb, "Inconsistent", 8);
        return sb.ToString();
    }

    internal static string MakeRouteListLine(IReadOnlyList<WiThrottleRouteEntry> entries)
    {
        // A null list gives just `PRL`. Rows left at their default report the Unknown state.
        entries ??= Array.Empty<WiThrottleRouteEntry>();
        var sb = new StringBuilder("PRL");
        foreach (var entry in entries)
        {
            sb.Append(EntryDelimiter);
            sb.Append(EncodeFieldText(entry.SystemName));
            sb.Append(FieldDelimiter);
            sb.Append(EncodeFieldText(entry.UserName));
            sb.Append(FieldDelimiter);
            sb.Append(FormatInt((int)entry.State));
        }
        return sb.ToString();
    }

    internal static string MakeWebPortLine(int port)
        => "PW" + FormatInt(port);

    /// <summary>
    /// The server-side interval line shares the `*` prefix with the client heartbeat forms but
    /// carries a number.
    /// </summary>
    internal static string MakeHeartbeatIntervalLine(int seconds)
        => "*" + FormatInt(seconds);

    internal static string MakeAlertLine(string text)
        => "HM" + EncodeFieldText(text);

    internal static string MakeInfoLine(string text)
        => "Hm" + EncodeFieldText(text);

    /// <summary>
    /// The throttle key is written unescaped. ParseMultiThrottle only admits keys that pass
    /// IsValidThrottleKey. Output looks like `MT+L3&lt;;&gt;`.
    /// </summary>
    internal static string MakeThrottleAddedLine(char throttleKey, string locoKey)
        => $"M{throttleKey}+{EncodeFieldText(locoKey)}{CommandDelimiter}";

    internal static string MakeThrottleRemovedLine(char throttleKey, string locoKey)
        => $"M{throttleKey}-{EncodeFieldText(locoKey)}{CommandDelimiter}";

    /// <summary>
    /// The encoded loco key appears twice, for example `MTSL3&lt;;&gt;L3`.
    /// </summary>
    internal static string MakeStealNeededLine(char throttleKey, string locoKey)
    {
        var encoded = EncodeFieldText(locoKey);
        return $"M{throttleKey}S{encoded}{CommandDelimiter}{encoded}";
    }

    /// <summary>
    /// Each label is preceded by the entry delimiter, and one more closes the list when it is not
    /// empty: `MTLL3&lt;;&gt;]\[Bell]\[Horn]\[`. No labels gives `MTLL3&lt;;&gt;`, and a null label
    /// becomes an empty cell.
    /// </summary>
    internal static string MakeFunctionLabelsLine(char throttleKey, string locoKey, IReadOnlyList<string> labels)
    {
        labels ??= Array.Empty<string>();
        var sb = new StringBuilder("M");
        sb.Append(throttleKey);
        sb.Append('L');
        sb.Append(EncodeFieldText(locoKey));
        sb.Append(CommandDelimiter);
        foreach (var label in labels)
        {
            sb.Append(EntryDelimiter);
            sb.Append(EncodeFieldText(label));
        }

        if (labels.Count > 0)
            sb.Append(EntryDelimiter);

        return sb.ToString();
    }

    /// <summary>
    /// The speed is written as given, for example `MTAL3&lt;;&gt;V41`, so callers convert step
    /// values with EncodeWireSpeed first.
    /// </summary>
    internal static string MakeSpeedNotification(char throttleKey, string locoKey, int wireSpeed)
        => $"M{throttleKey}A{EncodeFieldText(locoKey)}{CommandDelimiter}V{FormatInt(wireSpeed)}";

    internal static string MakeDirectionNotification(char throttleKey, string locoKey, bool forward)
        => $"M{throttleKey}A{EncodeFieldText(locoKey)}{CommandDelimiter}R{(forward ? "1" : "0")}";

    /// <summary>
    /// The layout mirrors what ParseAction reads, with the flag digit before the number: function
    /// 12 on gives `F112`.
    /// </summary>
    internal static string MakeFunctionNotification(char throttleKey, string locoKey, int function, bool on)
        => $"M{throttleKey}A{EncodeFieldText(locoKey)}{CommandDelimiter}F{(on ? "1" : "0")}{FormatInt(function)}";

    internal static string MakeMomentaryNotification(char throttleKey, string locoKey, int function, bool momentary)
        => $"M{throttleKey}A{EncodeFieldText(locoKey)}{CommandDelimiter}m{(momentary ? "1" : "0")}{FormatInt(function)}";

    internal static string MakeSpeedStepModeNotification(char throttleKey, string locoKey, int mode)
        => $"M{throttleKey}A{EncodeFieldText(locoKey)}{CommandDelimiter}s{FormatInt(mode)}";

    /// <summary>
    /// Uses the same `PTA` prefix as the client request but with a numeric state: state 4 for `LT1`
    /// gives `PTA4LT1`.
    /// </summary>
    internal static string MakeTurnoutNotification(WiThrottleTurnoutWireState state, string systemName)
        => "PTA" + FormatInt((int)state) + EncodeFieldText(systemName);

    internal static string MakeRouteNotification(WiThrottleRouteWireState state, string systemName)
        => "PRA" + FormatInt((int)state) + EncodeFieldText(systemName);

    /// <summary>
    /// The leading entry delimiter separates the title from the line prefix.
    /// </summary>
    private static void AppendTitle(StringBuilder line, string plural, string singular)
    {
        line.Append(EntryDelimiter);
        line.Append(plural);
        line.Append(FieldDelimiter);
        line.Append(singular);
    }

    private static void AppendNamedState(StringBuilder line, string name, int state)
    {
        line.Append(EntryDelimiter);
        line.Append(name);
        line.Append(FieldDelimiter);
        line.Append(FormatInt(state));
    }

    // Address followed by `(L)` for a long address or `(S)` for a short one.
    private static string FormatAddressWithLength(int address, bool longAddress)
        => FormatInt(address) + (longAddress ? "(L)" : "(S)");

    /// <summary>
    /// InvariantCulture keeps culture-specific signs or digit forms off the wire.
    /// </summary>
    private static string FormatInt(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Encodes a 0..128 speed-step value into WiThrottle's wire speed
    /// space: wireSpeed = step - 1, clamped to [0, 126].</summary>
    internal static int EncodeWireSpeed(int speed128)
    {
        // Wider arithmetic so a caller passing int.MinValue cannot wrap the subtraction.
        long diff = (long)speed128 - 1L;
        // Steps 0 and 1 both give 0, step 42 gives 41, and steps 127 and 128 both give 126.
        if (diff < 0L)
            return 0;
        if (diff > 126L)
            return 126;
        return (int)diff;
    }

    /// <summary>Decodes a wire speed into the 0..128 step space. Negative wire
    /// speeds map to 1, wire 0 maps to 0 (stopped), and wire 1..126 maps to
    /// wire + 1, clamped to [2, 128].</summary>
    internal static int DecodeWireSpeed(int wireSpeed)
    {
        // Wire -1, which ParseAction produces for any negative `V`, decodes to 1. Wire 41 decodes
        // to 42, and 126 or more decodes to 127 or 128. Decoding the result of EncodeWireSpeed
        // gives back steps 2..127 unchanged, while step 128 comes back as 127.
        if (wireSpeed < 0)
            return 1;
        if (wireSpeed == 0)
            return 0;
        // Wider arithmetic so a caller passing int.MaxValue cannot wrap the addition.
        long sum = (long)wireSpeed + 1L;
        if (sum < 2L)
            return 2;
        if (sum > 128L)
            return 128;
        return (int)sum;
    }

    /// <summary>Escapes literal delimiter content so it cannot collide with the
    /// caller's separators.</summary>
    /// <remarks>Three escape layers, in order:
    /// <list type="number">
    /// <item><description>Replaces <c>\0</c> with a space.</description></item>
    /// <item><description>Replaces CRLF / LF / CR / TAB with a space (so client text
    /// cannot smuggle in line or protocol boundaries).</description></item>
    /// <item><description>Replaces the structural delimiters (<c>]\[</c>, <c>}|{</c>,
    /// <c>&lt;;&gt;</c>) with a space so they cannot collide with the caller's
    /// separators — a label of <c>}|{</c> would otherwise split a <c>RL</c> roster cell.</description></item>
    /// </list></remarks>
    internal static string EncodeFieldText(string text)
    {
        // Null and empty text both encode as an empty string.
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        // CRLF is replaced before lone LF and CR, so `a\r\nb` becomes `a b` with one space.
        // Whitespace is replaced before delimiters, and a label `A}|{B` becomes `A B`.
        return text
            .Replace('\0', ' ')
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\t", " ", StringComparison.Ordinal)
            .Replace(EntryDelimiter, " ", StringComparison.Ordinal)
            .Replace(FieldDelimiter, " ", StringComparison.Ordinal)
            .Replace(CommandDelimiter, " ", StringComparison.Ordinal);
    }
}
