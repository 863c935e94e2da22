using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One titled group of lines from a LocoNet inventory answer.
/// </summary>
public sealed record LocoNetInventorySection(string Title, IReadOnlyList<string> Lines);

/// <summary>
/// What an ask-the-LocoNet panel says, separated from Avalonia so the answer can be put straight
/// into the tests.
/// </summary>
public static class LocoNetInventoryText
{
    /// <summary>
    /// The line an operator reads while a fifteen second ask runs. Shown while the ask is running:
    /// an operator does nothing for that long unless they know the answer is coming.
    /// </summary>
    public const string Running = "Asking the LocoNet. This takes about fifteen seconds on a command station with 400 slots.";

    /// <summary>
    /// What was asked, for every group the engine answered.
    /// </summary>
    public static IReadOnlyList<LocoNetInventorySection> Sections(LocoNetInventory? inventory)
    {
        if (inventory is null)
        {
            return Array.Empty<LocoNetInventorySection>();
        }

        // The order here is the order the operator reads the groups in. Slots leads with the
        // summary line, then one line for each slot notice.
        return
        [
            new LocoNetInventorySection("Devices that answered", inventory.DeviceLines),
            new LocoNetInventorySection("Command station option switches", inventory.OptionSwitches),
            new LocoNetInventorySection("Locomotive slots", [inventory.Slots, .. inventory.SlotNotices.Select(notice => notice.Text)]),
            new LocoNetInventorySection("Detector inputs", inventory.Sensors),
            new LocoNetInventorySection("LNSV2 boards", [inventory.Sv2]),
            new LocoNetInventorySection("What these questions cannot see", inventory.Limits),
            new LocoNetInventorySection("What was sent", [inventory.ReadOnly]),
        ];
    }

    /// <summary>
    /// The operator's words for the reason an ask was refused or could not finish.
    /// </summary>
    public static string DescribeRefusal(string? reason)
    {
        // Reasons are matched as exact strings, and anything unlisted or null falls to the last
        // case, which points to the engine log.
        return reason switch
        {
            "loconet_inventory_port_unknown"
                => "The last scan did not find a LocoNet on this port. Run the scan again, then ask.",
            "loconet_inventory_port_unavailable"
                => "The port could not be opened. If another program such as JMRI or DigiIPL is using the interface, close it, then ask again.",
            "loconet_inventory_busy"
                => "A scan or another inventory is already asking this LocoNet. Ask again when it has finished.",
            "loconet_inventory_interrupted"
                => "The inventory stopped because the connection changed, a hardware connection opened or an operating session started. Nothing more was sent.",
            "loconet_inventory_cancelled"
                => "The inventory was cancelled. Nothing more was sent.",
            "loconet_inventory_connection_unavailable"
                => "That LocoNet connection is not open. Connect it in Hardware Setup, then ask.",
            "hardware_connection_open"
                => "A hardware connection is open, and it holds the LocoNet. Disconnect it in Hardware Setup to ask from here, or ask from Layout Health.",
            "operating_session_active"
                => "An operating session is running. End it to ask the LocoNet from here, or ask from Layout Health.",
            "loconet_inventory_timed_out"
                => "The LocoNet was still being asked after two minutes, so the panel stopped waiting. Close this panel to stop it.",
            "hardware_runtime_changed"
                => "The layout's hardware connections changed while asking. Ask again to use the current ones.",
            "account_unpaired" or "auth_required"
                => "The layout engine did not accept the desktop session. Sign in again.",
            "account_stopping" or "account_disconnected"
                => "The layout engine is not running. Start RenvaTor again to ask.",
            _ => "The inventory could not finish. The layout engine's log names the cause.",
        };
    }
}

/// <summary>
/// The panel for asking a LocoNet what devices and locomotive numbers are on it.
///
/// <para>One ask at a time. The panel keeps the answer until the operator closes it, so reading
/// it is not rushed.</para>
/// </summary>
public sealed partial class LocoNetInventoryPanelViewModel : ViewModelBase
{
    private readonly ILocoNetConnectionInventory inventory;
    private readonly Action<Action> dispatch;
    private int attempt;

    public LocoNetInventoryPanelViewModel(ILocoNetConnectionInventory inventory, Action<Action>? dispatch = null)
    {
        this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        // With no dispatcher given, updates run inline on whatever thread finishes the ask; tests
        // rely on this.
        this.dispatch = dispatch ?? (action => action());
    }

    /// <summary>
    /// The connection being asked, for the panel to bind to. Null while closed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    [NotifyPropertyChangedFor(nameof(Title))]
    private LocoNetInventoryConnection? connection;

    /// <summary>
    /// Whether the panel is open.
    /// </summary>
    public bool IsOpen => Connection is not null;

    /// <summary>
    /// The panel's heading while it is open.
    /// </summary>
    public string Title => Connection is { } opened ? $"What's on {opened.DisplayName}?" : string.Empty;

    /// <summary>
    /// Whether the panel waits for the operator to confirm the ask.
    /// </summary>
    [ObservableProperty]
    private bool confirming;

    /// <summary>
    /// Whether an ask is running. Nothing else runs on that LocoNet until it finishes.
    /// </summary>
    [ObservableProperty]
    private bool running;

    /// <summary>The ask's answer, once it is in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInventory))]
    [NotifyPropertyChangedFor(nameof(Sections))]
    private LocoNetInventory? _inventory;

    /// <summary>A sentence that says why the panel holds no answer, in the client's own words.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? error;

    /// <summary>
    /// What the ask sends, said plainly before it starts.
    /// </summary>
    public string ReadOnly =>
        "RenvaTor asks this LocoNet a fixed list of read-only questions: which devices are "
        + "connected, how the command station is set up, which locomotives it holds, and which "
        + "detectors answer. It never sends a locomotive command, speed, function, switch command, "
        + "track power or CV write. It first sends the mode-set that puts a PR3 or PR4 in LocoNet "
        + "mode, which is a write to that interface, not to the layout; other interfaces pass it "
        + "on as a message LocoNet devices ignore. The one question every device on the LocoNet "
        + "hears is the interrogate: switch requests to addresses 1017 to 1020 with the output off, "
        + "first closed and then thrown, the same sweep the command station sends at power on. A "
        + "stationary decoder set to one of those addresses would receive them as ordinary switch "
        + "requests.";

    /// <summary>The line shown while an ask is running.</summary>
    public string RunningText => LocoNetInventoryText.Running;

    public bool HasInventory => Inventory is not null;

    public bool HasError => Error is not null;

    /// <summary>What was asked, for every group the engine answered.</summary>
    public IReadOnlyList<LocoNetInventorySection> Sections => LocoNetInventoryText.Sections(Inventory);

    /// <summary>The running ask, once one has been started. Lets a test wait for it.</summary>
    public Task? Run { get; private set; }

    /// <summary>
    /// Open the panel on a connection, always at the opening. Opening on a new connection, or
    /// reopening on the same one, shows nothing that was asked before and starts waiting at the
    /// confirmation.
    /// </summary>
    public void Open(LocoNetInventoryConnection connection)
    {
        // Bumping the attempt makes any ask still running from an earlier opening drop its answer,
        // so it cannot land in this fresh panel.
        attempt++;
        Connection = connection;
        Inventory = null;
        Error = null;
        Running = false;
        Confirming = true;
    }

    [RelayCommand]
    private Task Confirm()
    {
        // Runs only from the confirmation step, with a connection open and no ask already running,
        // so a double press starts a single ask.
        if (!Confirming || Connection is not { } connection || Running)
        {
            return Task.CompletedTask;
        }

        Confirming = false;
        Running = true;
        // The ask keeps the attempt number it began under, and only an answer whose number still
        // matches may touch the panel.
        var current = ++attempt;
        Run = RunAsync(connection.ConnectionId, current);
        return Run;
    }

    private async Task RunAsync(Guid connectionId, int current)
    {
        LocoNetInventoryResult? result;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, so the panel
            // state is changed only inside dispatch below.
            result = await inventory.InventoryAsync(connectionId).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A thrown call becomes an ordinary refusal. Its reason matches no known case, so the
            // operator sees the general could-not-finish text.
            result = new LocoNetInventoryResult(false, false, null, "loconet_inventory_failed");
        }

        dispatch(() =>
        {
            // A later Open, Confirm or Close has bumped the attempt, so this answer belongs to a
            // panel the operator has moved on from and is dropped.
            if (current != attempt)
            {
                return;
            }
            Running = false;
            // A success that carries no inventory is shown as a refusal, so the panel never sits
            // with neither an answer nor an error.
            if (result is not null && result.Success && result.Inventory is { } answered)
            {
                Inventory = answered;
                return;
            }
            Error = LocoNetInventoryText.DescribeRefusal(result?.ErrorMessage);
        });
    }

    /// <summary>
    /// Close the panel. Invalidates a running ask, so nothing that was already watching the
    /// LocoNet reaches back into a panel that is no longer open.
    /// </summary>
    [RelayCommand]
    public void Close()
    {
        // Bumped so an ask still running finds a different attempt when it finishes and leaves the
        // closed panel untouched.
        attempt++;
        Connection = null;
        Confirming = false;
        Running = false;
        Inventory = null;
        Error = null;
    }
}
