/*
 * Holds a fixed catalog of hardware driver records and a lookup by driver code. Each record pairs
 * a code with the text a connection form shows (label, example address placeholder and hint) and
 * seven capability flags. Find scans the catalog in order and returns the first record whose code
 * matches case-insensitively, or null for any code not listed. Nothing in the catalog changes
 * after type initialisation, so every caller reads the same records.
 */
using System.Collections.Generic;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Hardware drivers supported by the engine. <c>Code</c> mirrors what the
/// real engine expects in <c>hardware_connections</c>.
/// </summary>
public sealed record HardwareDriver(
    string Code,
    string Label,
    string Placeholder,
    string Hint,
    bool CanTrackPower,
    bool CanLocoControl,
    bool CanTurnoutControl,
    bool CanDetection,
    bool CanSignalControl,
    bool CanRailCom,
    bool CanProgramming);

/// <summary>
/// Stateless apart from the static Drivers list, so it is usable from any thread without locking.
/// </summary>
public static class HardwareDriverCatalog
{
    /// <summary>
    /// Built once when the class is first touched, and the getter hands back that same list on
    /// every access. It has fifteen entries and no two codes are equal even ignoring case, so
    /// Find's first-match rule never has to pick between duplicates. Adding an entry whose code
    /// differs only in case from an existing one would leave the later entry unreachable through
    /// Find.
    /// </summary>
    public static IReadOnlyList<HardwareDriver> Drivers { get; } =
    [
        new HardwareDriver(
            "Z21",
            "Roco z21 / Fleischmann z21 / DR5000",
            "192.168.1.50",
            "IP address of the z21/DR5000 (UDP port 21105)",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: true,
            CanProgramming: true),

        new HardwareDriver(
            "DCC_EX",
            "DCC-EX (Arduino / ESP32)",
            "COM3",
            "Serial/COM port or IP:port of the DCC-EX Arduino",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: false,
            CanSignalControl: true,
            CanRailCom: false,
            CanProgramming: true),

        new HardwareDriver(
            "LOCONET",
            "Digitrax LocoNet control (PR3/PR4/LocoBuffer)",
            "COM3",
            "Serial/COM port of the PR3, PR4, or LocoNet USB interface",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: true,
            CanRailCom: false,
            CanProgramming: true),

        new HardwareDriver(
            "LOCONET_BDL",
            "Digitrax LocoNet feedback (PR3/PR4/BDL, receive-only)",
            "COM3",
            "Serial/COM port of the receive-only PR3, PR4, or LocoNet USB interface",
            CanTrackPower: false,
            CanLocoControl: false,
            CanTurnoutControl: false,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "NCE",
            "NCE (PowerHouse / PowerCab)",
            "COM3",
            "Serial/COM port of the NCE USB Interface",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: true),

        new HardwareDriver(
            "XPRESSNET",
            "Lenz / XpressNet (LI-USB / Atlas / Hornby)",
            "COM3",
            "Serial/COM port of the LI-USB XpressNet interface",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: false,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: true),

        new HardwareDriver(
            "ESU",
            "ESU ECoS (Ethernet)",
            "192.168.1.100",
            "IP address of the ECoS (TCP port 15471)",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: true,
            CanProgramming: true),

        new HardwareDriver(
            "MAERKLIN",
            "Märklin CS2/CS3 (Ethernet)",
            "192.168.1.200",
            "IP address of the CS2/CS3 (TCP port 15731)",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "LCC",
            "TCS CS-105 / LCC/OpenLCB (TCP)",
            "192.168.1.75:12021",
            "IP:port of the LCC/OpenLCB TCP gateway (default 12021)",
            CanTrackPower: false,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: true,
            CanRailCom: false,
            CanProgramming: true),

        new HardwareDriver(
            "EASYDCC",
            "CVP EasyDCC (Serial)",
            "COM3",
            "Serial/COM port of the CVP EasyDCC station (9600 baud)",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: false,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "CBUS",
            "MERG CBUS (CAN over TCP)",
            "192.168.1.60:5550",
            "IP:port of the MERG CBUS TCP gateway (default 5550)",
            CanTrackPower: false,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: true,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "SELECTRIX",
            "Selectrix / Rautenhaus (Serial)",
            "COM3",
            "Serial/COM port of the Rautenhaus RMX/SX interface (9600 baud)",
            CanTrackPower: false,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "WITHROTTLE",
            "WiThrottle server (phone throttles)",
            "0.0.0.0:12090",
            // The interface is where to bind the TCP listener: 0.0.0.0 accepts every
            // network the machine is on, 127.0.0.1 accepts only this machine.
            "Interface and port this computer listens on for phone throttles (Engine Driver, WiThrottle). Use 0.0.0.0 to accept phones on every network this machine is on. Default port 12090.",
            CanTrackPower: false,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: false,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "JMRI",
            "JMRI Bridge (WebSocket)",
            "ws://localhost:12080/json/",
            "WebSocket URL of the JMRI JSON server",
            CanTrackPower: true,
            CanLocoControl: true,
            CanTurnoutControl: true,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),

        new HardwareDriver(
            "HSI88",
            "S88 / HSI-88 Feedback Bus (Serial)",
            "COM3",
            "Serial/COM port of the HSI-88 or s88 USB interface",
            CanTrackPower: false,
            CanLocoControl: false,
            CanTurnoutControl: false,
            CanDetection: true,
            CanSignalControl: false,
            CanRailCom: false,
            CanProgramming: false),
    ];

    /// <summary>
    /// Returns null both for a blank code and for a code not in the catalog, so a caller cannot
    /// tell those two cases apart from the result.
    /// </summary>
    public static HardwareDriver? Find(string? code)
    {
        // Null, empty and whitespace-only codes are rejected before the scan. The input is not
        // trimmed, so " Z21" with a leading space passes this check but then matches no driver and
        // ends as null at the bottom.
        if (string.IsNullOrWhiteSpace(code))
        {
            // A row saved with no driver chosen, such as an empty code, lands here rather than
            // matching anything.
            return null;
        }

        // A linear scan is enough for fifteen entries, and it keeps list order meaningful: the
        // earliest matching record wins.
        foreach (var driver in Drivers)
        {
            // Whole-string ordinal comparison ignoring case: "dcc_ex" finds the DCC_EX record,
            // while "LOCONET" finds only LOCONET and never LOCONET_BDL, because a prefix is not a
            // match.
            if (string.Equals(driver.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the shared catalog instance itself; since HardwareDriver is a record
                // with init-only members, callers cannot alter it.
                return driver;
            }
        }

        // Reached when the code is non-blank but matches no catalog entry, for example a misspelt
        // code or one for a driver this catalog does not list.
        return null;
    }
}
