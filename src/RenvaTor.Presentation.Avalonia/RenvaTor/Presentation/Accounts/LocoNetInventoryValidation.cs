/*
 * Checks that a LocoNet inventory result, fetched either for a bare port or for a saved
 * connection, is consistent and within size limits before it is shown. Valid and ValidConnection
 * apply the same outcome rules. A failure carries no inventory, is not running, and has a bounded
 * reason token. A success has no error message, and while running it carries no inventory. A
 * finished result's inventory goes through ValidInventoryFor, which uses Guid.Empty as the
 * connection id that port-only slot notices must carry.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;

public static class LocoNetInventoryValidation
{
    /// <summary>
    /// Caps on the device list, on each list of text lines, and on the port name's length.
    /// </summary>
    public const int MaximumDevices = 256;
    public const int MaximumLines = 256;
    public const int MaximumPortLength = 256;

    /// <summary>
    /// An inventory's ReadOnly text must equal this statement exactly, character for character; any
    /// other wording fails ValidInventoryFor.
    /// </summary>
    private const string ReadOnlyStatement =
        "RenvaTor asks this LocoNet a fixed list of read-only questions: which devices are connected, how the command station is set up, which locomotives it holds, and which detectors answer. It never sends a locomotive command, speed, function, switch command, track power or CV write. It first sends the mode-set that puts a PR3 or PR4 in LocoNet mode, which is a write to that interface, not to the layout; other interfaces pass it on as a message LocoNet devices ignore. The one question every device on the LocoNet hears is the interrogate: switch requests to addresses 1017 to 1020 with the output off, first closed and then thrown, the same sweep the command station sends at power on. A stationary decoder set to one of those addresses would receive them as ordinary switch requests.";

    public static bool Valid(LocoNetInventoryResult result, string port)
    {
        if (result is null) return false;
        if (!result.Success)
        {
            // A failed result is only valid as a plain stopped failure, with a reason that passes
            // the transport's bounded-token check.
            return !result.Running && result.Inventory is null &&
                   UserAccountHttpTransport.IsBoundedReasonToken(result.ErrorMessage);
        }
        if (result.ErrorMessage is not null) return false;
        // A running result must not yet carry an inventory; a finished one must carry one that
        // matches the requested port.
        return result.Running ? result.Inventory is null
            : ValidInventory(result.Inventory, port);
    }

    public static bool ValidConnection(
        LocoNetInventoryResult result, Guid connectionId)
    {
        // Guid.Empty is refused because it is the id the port-only path expects on slot notices,
        // so it cannot name a connection.
        if (result is null || connectionId == Guid.Empty) return false;
        if (!result.Success)
            return !result.Running && result.Inventory is null &&
                   UserAccountHttpTransport.IsBoundedReasonToken(result.ErrorMessage);
        if (result.ErrorMessage is not null) return false;
        if (result.Running) return result.Inventory is null;
        LocoNetInventory? inventory = result.Inventory;
        return inventory is not null && inventory.ConnectionId == connectionId &&
               ValidPort(inventory.Port) &&
               ValidInventoryFor(inventory, inventory.Port, connectionId);
    }

    /// <summary>
    /// A port-only inventory must have no connection id, so its slot notices must carry Guid.Empty
    /// and the port as their connection name.
    /// </summary>
    public static bool ValidInventory(LocoNetInventory? inventory, string port)
        => inventory is not null && !inventory.ConnectionId.HasValue &&
           ValidInventoryFor(inventory, port, Guid.Empty);

    private static bool ValidInventoryFor(
        LocoNetInventory inventory, string port, Guid connectionId)
    {
        if (inventory.Port != port || !ValidPort(port)) return false;
        if (inventory.ReadOnly != ReadOnlyStatement ||
            !Text(inventory.Slots) || !Text(inventory.Sv2) ||
            !Lines(inventory.DeviceLines) || !Lines(inventory.OptionSwitches) ||
            !Lines(inventory.Sensors) || !Lines(inventory.Limits)) return false;
        // Device codes must be 0 to 255 and serials 0 to 16,777,215. A device with no model passes
        // only if the model is not marked confirmed.
        if (inventory.Devices.IsDefault || inventory.Devices.Length > MaximumDevices ||
            !inventory.Devices.All(device =>
                device is not null && device.DeviceCode is >= 0 and <= 255 &&
                (device.Model is null
                    ? !device.ModelConfirmed
                    : Name(device.Model)) &&
                Name(device.Firmware) &&
                device.Serial is >= 0 and <= 16_777_215 &&
                device.Slave is null or { Length: > 0 and <= 240 } &&
                Text(device.Text))) return false;
        // Closed switches must rise strictly within 1 to 64: [3, 7, 12] passes, but [7, 3] or [3,
        // 3] fails, because Distinct().Order() yields [3, 7] or [3], which differs from the input.
        if (inventory.ClosedOptionSwitches.IsDefault ||
            inventory.ClosedOptionSwitches.Any(number => number is < 1 or > 64) ||
            !inventory.ClosedOptionSwitches.SequenceEqual(
                inventory.ClosedOptionSwitches.Distinct().Order())) return false;
        if (inventory.SlotNotices.IsDefault ||
            (inventory.SlotNotices.Length > 500 ||
             inventory.SlotNotices.Select(row => (int?)row?.SlotNumber)
                 .Distinct().Count() != inventory.SlotNotices.Length ||
             !inventory.SlotNotices.All(row =>
                row is not null && row.ConnectionId == connectionId &&
                row.ConnectionName == port &&
                row.SlotNumber is >= 1 and <= 1023 &&
                row.Address is >= 1 and <= 9983 &&
                TrainMovementProtocol.SlotNoticeKinds.Contains(row.Kind) &&
                Text(row.Text)))) return false;
        return true;
    }

    /// <summary>
    /// Length runs from 1 to 256, and a port made only of whitespace, such as " ", fails.
    /// </summary>
    public static bool ValidPort(string? port)
        => port is { Length: > 0 and <= MaximumPortLength } &&
           !string.IsNullOrWhiteSpace(port);

    private static bool Lines(ImmutableArray<string> lines)
        => !lines.IsDefault && lines.Length <= MaximumLines && lines.All(Text);
    /// <summary>
    /// A null value fails both Name (1 to 240 characters) and Text (1 to 480 characters).
    /// </summary>
    private static bool Name(string? value)
        => value is { Length: > 0 and <= 240 };
    private static bool Text(string? value)
        => value is { Length: > 0 and <= 480 };
}
