/*
 * Maps a reason code for a micro-node that is not online to the sentence shown under its row in
 * the micro-node table. MicroNodeRowViewModel.From calls it only for enabled nodes that are
 * offline, and it passes the runtime's reason code through unchanged.
 */
namespace NorraTia.App.ViewModels;

/// <summary>
/// The operator's plain-English sentence for a micro-node that is not online.
/// </summary>
public static class MicroNodeWords
{
    /// <summary>
    /// A null reason gives null, so the row shows no sentence at all. A code not listed here still
    /// appears after "Micro-node status: ", so a reason without its own wording is shown as its raw
    /// code rather than dropped.
    /// </summary>
    public static string? Sentence(string? reason) => reason switch
    {
        null => null,
        "micro_node_none_declared" => "This layout declares no micro-nodes.",
        "micro_node_layout_not_attached" => "Open a layout to use its micro-nodes.",
        "micro_node_session_inactive" => "Micro-nodes connect when an operating session starts.",
        "micro_node_listeners_stopped" => "Micro-node listening is stopped on this computer.",
        "micro_node_broker_not_placed" => "No computer is assigned to host the micro-nodes yet.",
        "micro_node_broker_placed_elsewhere" => "Another computer in this layout's mesh hosts the micro-nodes.",
        "micro_node_failover_hard_stop" => "Micro-nodes stopped after a failover. Start a new session to reconnect them.",
        "micro_node_pairing_pin_unavailable" => "The pairing PIN could not be read, so no micro-node can connect.",
        "micro_node_listener_start_failed" => "A micro-node listener could not start. Another program may be using its port.",
        "micro_node_serial_open_failed" => "Its serial port could not be opened. Check the cable and the port name.",
        "micro_node_offline" => "Not heard from in the last 15 seconds.",
        "micro_node_certificate_not_enrolled" => "Not paired yet. Pair it with this computer's pairing PIN.",
        "micro_node_disabled" => "Disabled in the layout.",
        "micro_node_broker_not_running" => "The micro-node broker is not running on this computer.",
        "micro_node_broker_stopped" => "The micro-node broker stopped.",
        "micro_node_external_broker_unsupported" => "An external MQTT broker is not supported. Micro-nodes connect to this computer.",
        _ => "Micro-node status: " + reason,
    };
}
