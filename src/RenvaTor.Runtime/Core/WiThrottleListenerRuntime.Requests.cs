using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

// The requests, split from the listener for reading only; they are still the same type, so the
// private state the split needs crosses the seam for free.
internal sealed partial class WiThrottleListenerRuntime {
    // Track power is a human operation: "PPA1" is refused and answered with the observed power
    // state, and "PPA0" asks the owner for the layout stop.
    private async Task HandlePowerAsync(ClientSession session, WiThrottleClientCommand command, HostedInboundOrigin origin) {
        var identity = session.SnapshotIdentity();
        if (identity.Item1.Length == 0) {
            RefuseToClient(session, "withrottle_device_id_required_before_control", "send HU<device id> first");
            return;
        }

        // Two means the power state is unknown, which the client cannot ask for.
        if (command.IntValue == 2) {
            RefuseToClient(session, "withrottle_power_unknown_is_not_a_request", "");
            return;
        }

        if (command.IntValue == 1) {
            RefuseToClient(session, "withrottle_power_on_needs_signed_in_operator", "power on");
            // A refused power-on is answered with the observed state so the client's power button
            // is put back.
            PublishObservedPower(session);
            return;
        }

        if (origin.Owner is null || origin.Source is null ||
            !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
            identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", "power off");
            PublishObservedPower(session);
            return;
        }

        HostedCabStopResult result;
        try {
            result = await origin.Owner.PowerOffLayoutFromHostedCabAsync(origin.Source, identity.Item2).ConfigureAwait(false);
        }
        catch (Exception) {
            result = HostedCabStopResult.Refuse("hardware_track_power_off_unconfirmed");
        }

        if (!OwnerStill(origin.Owner, origin.Source)) {
            return;
        }

        if (result.Accepted) {
            EnqueueLine(session, WiThrottleProtocol.MakeInfoLine("RenvaTor: layout power off"));
        }
        else {
            RefuseToClient(session, result.Reason ?? "hardware_track_power_off_unconfirmed", "power off");
        }

        // The observed state is published; nothing is written here that could falsely light or
        // clear the power button.
        PublishObservedPower(session);
    }

    private async Task HandleTurnoutAsync(ClientSession session, WiThrottleClientCommand command, HostedInboundOrigin origin) {
        var identity = session.SnapshotIdentity();
        if (identity.Item1.Length == 0) {
            RefuseToClient(session, "withrottle_device_id_required_before_control", "send HU<device id> first");
            return;
        }

        var throwLine = command.BoolValue;
        // With no toggle, only 2 (closed) and 4 (thrown) are accepted.
        if (!throwLine && command.IntValue != 2 && command.IntValue != 4) {
            RefuseToClient(session, "withrottle_host_action_unavailable", command.Text);
            return;
        }

        if (origin.Owner is null || origin.Source is null ||
            !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
            identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", command.Text);
            return;
        }

        // A close or source change that won the race is itself the answer.
        if (session.IsClosing || !OwnerStill(origin.Owner, origin.Source)) {
            return;
        }

        var handle = identity.Item2!;
        WiThrottleHostedCatalog? catalog;
        lock (session.Gate) {
            catalog = session.Catalog;
        }

        // Names are resolved against the catalog this client was shown, not a fresh capture.
        var turnout = ResolveTurnout(catalog?.Turnouts ?? ImmutableArray<WiThrottleTurnoutEntry>.Empty, command.Text, out var ambiguous);
        if (ambiguous) {
            RefuseToClient(session, "withrottle_turnout_name_ambiguous", command.Text);
            return;
        }

        TurnoutPosition position;
        if (throwLine) {
            if (turnout is null) {
                // A toggle may only invert a turnout whose actual object the foundation knows.
                RefuseToClient(session, "native_physical_turnout_unknown", command.Text);
                return;
            }

            // A toggle inverts the commanded position: closed becomes thrown, and anything else
            // becomes closed.
            position = turnout.Commanded == WiThrottleTurnoutWireState.Closed
                ? TurnoutPosition.Thrown
                : TurnoutPosition.Closed;
        }
        else {
            position = command.IntValue == 2 ? TurnoutPosition.Closed : TurnoutPosition.Thrown;
        }

        // An unresolved name is passed on as typed so the owner can refuse or resolve it.
        var fulfillmentName = turnout?.SystemName ?? command.Text;

        PhysicalDispatchResult result;
        try {
            result = await origin.Owner
                .CommandHostedTurnoutAsync(origin.Source, handle, fulfillmentName, position)
                .ConfigureAwait(false);
        }
        catch (Exception) {
            result = new PhysicalDispatchResult(false, null, "hosted_turnout_command_unconfirmed");
        }

        // A source change or a re-identified client while the command ran makes its answer stale.
        if (!OwnerStill(origin.Owner, origin.Source)) {
            return;
        }

        lock (session.Gate) {
            // A changed HU or binding while the command ran drops its answer.
            if (session.IsClosing || session.Hu != identity.Item1 ||
                !ReferenceEquals(session.Handle, handle) ||
                !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                !ReferenceEquals(session.BoundSource, origin.Source)) {
                return;
            }
        }

        if (!result.Success) {
            RefuseToClient(session, result.ErrorMessage ?? "hosted_turnout_command_unconfirmed", command.Text);
        }
    }

    // Turnouts are named by their system name everywhere on the wire, but a person types the
    // user name more often. A token also matches the number in an accessory address, so a
    // protocol-only collection still answers its own addresses.
    internal static WiThrottleTurnoutEntry? ResolveTurnout(
        ImmutableArray<WiThrottleTurnoutEntry> turnouts, string text, out bool ambiguous) {
        ambiguous = false;
        // An empty or default list resolves nothing; no fallback match is attempted.
        if (turnouts.IsDefaultOrEmpty || text.Length == 0) {
            return null;
        }

        // An exact system name is the one token that always means one object.
        foreach (var entry in turnouts) {
            if (string.Equals(entry.SystemName, text, StringComparison.Ordinal)) {
                return entry;
            }
        }

        // A client may refold the system name it sent; a case-insensitive match is still that name.
        foreach (var entry in turnouts) {
            if (string.Equals(entry.SystemName, text, StringComparison.OrdinalIgnoreCase)) {
                return entry;
            }
        }

        var named = turnouts.Where(row => row.UserName.Length != 0 &&
            string.Equals(row.UserName, text, StringComparison.Ordinal)).ToArray();
        if (named.Length == 1) {
            return named[0];
        }

        if (named.Length > 1) {
            // Two objects sharing a name is a conflicting registration, not a tie to break
            // silently in the collection's favor: the command is refused and the operator
            // resolves the name in the objects.
            ambiguous = true;
            return null;
        }

        if (!TryAccessoryNumber(text, out var number)) {
            return null;
        }

        // Example: "LT12" and "12" both match a turnout whose accessory addresses contain 12.
        var byAddress = turnouts.Where(row => !row.AccessoryAddresses.IsDefaultOrEmpty &&
            row.AccessoryAddresses.Contains(number)).ToArray();
        if (byAddress.Length == 1) {
            return byAddress[0];
        }

        ambiguous = byAddress.Length > 1;
        return null;
    }

    // The accessory numbers accepted here: a bare integer, or a system name like "LT12" whose
    // short letter prefix ends in 'T'. Nothing else is guessed at, so a numeric match can never
    // outrank an explicit system name.
    private static bool TryAccessoryNumber(string text, out int number) {
        number = 0;
        var digits = text;
        if (!IsDigits(text)) {
            var letters = -1;
            // The 'T' may sit at index 1 to 3, so the prefix is one to three characters, e.g.
            // "LT12" or "ABCT7".
            for (var index = 1; index <= 3 && index < text.Length; index++) {
                if (text[index] == 'T' && index + 1 < text.Length && IsDigits(text.Substring(index + 1))) {
                    letters = index;
                    break;
                }
            }

            if (letters < 0 || !char.IsAsciiLetter(text[0])) {
                return false;
            }

            for (var index = 1; index < letters; index++) {
                if (!char.IsAsciiLetterOrDigit(text[index])) {
                    return false;
                }
            }

            digits = text[(letters + 1)..];
        }

        // At most nine digits, so the parse cannot overflow an int; zero is rejected.
        return digits.Length <= 9 && int.TryParse(digits, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out number) && number > 0;
    }

    private static bool IsDigits(string text) {
        if (text.Length == 0) {
            return false;
        }

        foreach (var character in text) {
            if (character is < '0' or > '9') {
                return false;
            }
        }

        return true;
    }
}
