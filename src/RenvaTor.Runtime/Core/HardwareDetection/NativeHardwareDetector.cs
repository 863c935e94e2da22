/*
 * Finds command stations and interfaces that are attached by USB serial or reachable on the local
 * network, and keeps one shared device list for callers to poll. A full scan runs its first layer,
 * USB identification, on the caller's thread. It then hands the network layers and the serial
 * probes to one background task; callers poll with Status and await that task with DrainAsync.
 * Each run captures a generation number under one lock. Any later Start, Cancel or loss of full
 * admission moves that number on, so the stale run's publishes are dropped and its probes stop. A
 * separate LocoNet inventory runs only on a port a scan reported as LOCONET, and never at the same
 * time as a scan.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// The mutable fields below are read and written under gate, apart from the assignment of worker in
/// Start. Probe work runs on thread-pool tasks and reports back through that lock.
/// </summary>
public sealed class NativeHardwareDetector
{
    private readonly ISerialDeviceEnumerator enumerator;
    private readonly IHardwareDetectionNetwork network;
    private readonly IHardwareDetectionSerial serial;
    /// <summary>
    /// This is called again at every decision point (Start, Status, MayWrite, the inventory
    /// runner's predicate), so a change in its verdict takes effect in the middle of a scan.
    /// </summary>
    private readonly Func<HardwareDetectionVerdict> admission;
    /// <summary>
    /// Falls back to HardwareDetectionTiming.Default when the constructor receives null.
    /// </summary>
    private readonly HardwareDetectionTiming timing;
    /// <summary>
    /// Guards devices, generation, scanning and all inventory fields, so that readers see them
    /// change together.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Results of the current run. Publish removes duplicates by ConnectionPath and caps the list
    /// at 256. A new full or passive run clears it, but Cancel does not, so a cancelled run's
    /// findings stay visible.
    /// </summary>
    private readonly List<HardwareDetectionDevice> devices = [];
    /// <summary>
    /// Starts as a completed task, so DrainAsync returns at once if no full scan has ever started.
    /// </summary>
    private Task worker = Task.CompletedTask;
    /// <summary>
    /// Layers 2 and 4 try these in order, and each of their loops stops at the first host that
    /// answers.
    /// </summary>
    private static readonly string[] ProbeHosts = ["127.0.0.1", "192.168.0.1", "192.168.1.1"];
    private static readonly string[] DccExHosts = ["192.168.4.1"];
    /// <summary>
    /// A run is live only while scanning is true and generation still equals the value it captured.
    /// For example, Start captures run 5, Cancel raises generation to 6, and a late Publish(5, ...)
    /// is then ignored.
    /// </summary>
    private long generation;
    private bool scanning;
    /// <summary>
    /// True from StartLocoNetInventory until RunLocoNetInventoryAsync stores its outcome. While it
    /// is true, Start and a second inventory are refused.
    /// </summary>
    private bool inventorying;
    private LocoNetInventoryResult? inventoryOutcome;
    /// <summary>
    /// This is kept after the task completes, so DrainLocoNetInventoryAsync can still hand back the
    /// finished task.
    /// </summary>
    private Task<LocoNetInventoryResult>? inventoryRun;
    /// <summary>
    /// Cancel cancels this source. The run clears the field only if it still refers to that run's
    /// own source.
    /// </summary>
    private CancellationTokenSource? inventoryStop;
    /// <summary>
    /// Passed through to the inventory runner. It stays null when the detector is built through the
    /// public constructor.
    /// </summary>
    private readonly RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming? inventoryTiming;

    /// <summary>
    /// Forwards with no inventory timing, so the inventory runner receives null for it.
    /// </summary>
    public NativeHardwareDetector(
        ISerialDeviceEnumerator enumerator,
        IHardwareDetectionNetwork network,
        IHardwareDetectionSerial serial,
        Func<HardwareDetectionVerdict> admission,
        HardwareDetectionTiming? timing = null)
        : this(enumerator, network, serial, admission, timing, null)
    {
    }

    /// <summary>
    /// Lets code inside the assembly also supply inventory timing.
    /// </summary>
    internal NativeHardwareDetector(
        ISerialDeviceEnumerator enumerator,
        IHardwareDetectionNetwork network,
        IHardwareDetectionSerial serial,
        Func<HardwareDetectionVerdict> admission,
        HardwareDetectionTiming? timing,
        RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming? inventoryTiming)
    {
        this.inventoryTiming = inventoryTiming;
        this.enumerator = enumerator;
        this.network = network;
        this.serial = serial;
        this.admission = admission;
        this.timing = timing ?? HardwareDetectionTiming.Default;
    }

    /// <summary>
    /// Asks the delegate every time; no verdict is cached.
    /// </summary>
    public HardwareDetectionVerdict QueryAdmission()
    {
        return admission();
    }

    public HardwareDetectionResult Start()
    {
        return Start(null);
    }

    /// <summary>
    /// These are the values the system argument of Start accepts. The match is ordinal, so case
    /// matters.
    /// </summary>
    public static IReadOnlyList<string> SearchableSystems =>
        HardwareDetectionProtocol.SearchableSystems;

    /// <summary>
    /// A null system means a plain scan. A named system replaces the USB-derived probe queue with a
    /// probe of every searchable port for that system.
    /// </summary>
    public HardwareDetectionResult Start(string? system)
    {
        // An unknown system is refused before admission is consulted, and no state changes.
        if (system is not null && !SearchableSystems.Contains(system, StringComparer.Ordinal))
        {
            return new HardwareDetectionResult(false, null, "hardware_detection_system_invalid");
        }
        // The verdict is taken outside the lock, because the delegate is external code.
        var verdict = admission();
        lock (gate)
        {
            // A scan already in progress is not restarted; the caller gets the current snapshot
            // instead.
            if (scanning)
            {
                return Observe(verdict);
            }
            if (inventorying)
            {
                return new HardwareDetectionResult(false, null, "loconet_inventory_busy");
            }
        }
        switch (verdict.Admission)
        {
            // Passive mode runs only USB identification, synchronously. Raising generation makes
            // any earlier run's late publishes fall away. Setting scanning to false also ends such
            // a run's loops.
            case HardwareDetectionAdmission.PassiveUsbOnly:
                var passive = DetectUsbDevices();
                lock (gate)
                {
                    devices.Clear();
                    devices.AddRange(passive);
                    generation++;
                    scanning = false;
                }
                RuntimeTrace.Write($"hardware detection passive only: reason={verdict.Reason ?? "-"} usb devices={passive.Count}");
                return Observe(verdict);
            case HardwareDetectionAdmission.Full:
                long run;
                lock (gate)
                {
                    // Checked again because the lock was released while the verdict was being
                    // switched on, so an inventory may have started in the meantime.
                    if (inventorying)
                    {
                        return new HardwareDetectionResult(false, null, "loconet_inventory_busy");
                    }
                    // For example, generation 3 becomes 4, and 4 is the token every layer of this
                    // run checks.
                    run = ++generation;
                    scanning = true;
                    devices.Clear();
                }
                RuntimeTrace.Write("hardware detection started: five-layer scan admitted");
                // Layer 1 publishes USB matches as it goes, so the snapshot returned below already
                // contains them.
                var queued = RunLayer1(run, system);
                // Another Start or a Cancel during layer 1 made this run stale, so the background
                // layers are not started.
                if (!IsRunActive(run))
                {
                    return Observe(admission());
                }
                // Layers 2 to 5 run on the thread pool, and Finish clears scanning when they end.
                worker = Task.Run(() => RunActiveLayersAsync(run, queued));
                // Admission is asked again so that the snapshot reflects the mode as it stands
                // after layer 1.
                return Observe(admission());
            // Any other admission value is refused, and no state changes.
            default:
                RuntimeTrace.Write("hardware detection refused: " + (verdict.Reason ?? "-"));
                return new HardwareDetectionResult(
                    false,
                    null,
                    verdict.Reason ?? "hardware_detector_unavailable");
        }
    }

    /// <summary>
    /// Its only effects are the admission call and a copy of the device list.
    /// </summary>
    public HardwareDetectionResult Status()
    {
        return Observe(admission());
    }

    /// <summary>
    /// Raises generation even when no scan is running, so any run still in flight becomes stale. It
    /// also cancels a running inventory. The device list is left as it is.
    /// </summary>
    public HardwareDetectionResult Cancel()
    {
        CancellationTokenSource? stop;
        lock (gate)
        {
            generation++;
            scanning = false;
            stop = inventoryStop;
        }
        // The source was captured under the lock, but the inventory run may dispose of it before
        // this point, which is why ObjectDisposedException is ignored.
        try
        {
            stop?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        RuntimeTrace.Write("hardware detection cancelled");
        return Observe(admission());
    }

    /// <summary>
    /// Two locked sections sit around the admission call, which runs outside the lock. The busy
    /// test is therefore repeated, because a scan or inventory may have started in between.
    /// </summary>
    public LocoNetInventoryResult StartLocoNetInventory(string port)
    {
        lock (gate)
        {
            if (scanning || inventorying)
            {
                return InventoryRefused("loconet_inventory_busy");
            }
            // Only a port that detection reported as LocoNet may be inventoried.
            if (!devices.Any(device => device.ConnectionPath == port
                && device.ProtocolId == "LOCONET"))
            {
                return InventoryRefused("loconet_inventory_port_unknown");
            }
        }
        // The inventory sends frames to the port, so it needs full admission just as active probes
        // do.
        var verdict = admission();
        if (verdict.Admission != HardwareDetectionAdmission.Full)
        {
            return InventoryRefused(verdict.Reason ?? "hardware_detector_unavailable");
        }
        lock (gate)
        {
            if (scanning || inventorying)
            {
                return InventoryRefused("loconet_inventory_busy");
            }
            // The flag, the source and the task are all set in one locked section.
            // ObserveLocoNetInventory therefore never sees a started run while the flag is still
            // false.
            inventorying = true;
            inventoryOutcome = null;
            var stop = new CancellationTokenSource();
            inventoryStop = stop;
            inventoryRun = Task.Run(() => RunLocoNetInventoryAsync(port, stop));
        }
        // These are the same two true flags that ObserveLocoNetInventory reports while a run is in
        // progress.
        return new LocoNetInventoryResult(true, true, null, null);
    }

    /// <summary>
    /// While a run is in progress, this reports it as running. Afterwards it reports the stored
    /// outcome. If no inventory has ever run, it reports loconet_inventory_none.
    /// </summary>
    public LocoNetInventoryResult ObserveLocoNetInventory()
    {
        lock (gate)
        {
            return inventorying
                ? new LocoNetInventoryResult(true, true, null, null)
                : inventoryOutcome ?? InventoryRefused("loconet_inventory_none");
        }
    }

    /// <summary>
    /// The cancellation token only stops this wait, because WaitAsync throws while the inventory
    /// task keeps running. Only Cancel stops the inventory itself.
    /// </summary>
    public async Task<LocoNetInventoryResult> InventoryLocoNetAsync(
        string port, CancellationToken cancellation = default)
    {
        var started = StartLocoNetInventory(port);
        if (!started.Success)
        {
            return started;
        }
        return await DrainLocoNetInventoryAsync().WaitAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the latest inventory task even after it has finished, so a late caller still gets
    /// its outcome. If none ever ran, it returns a completed refusal.
    /// </summary>
    public Task<LocoNetInventoryResult> DrainLocoNetInventoryAsync()
    {
        lock (gate)
        {
            return inventoryRun
                ?? Task.FromResult(InventoryRefused("loconet_inventory_none"));
        }
    }

    /// <summary>
    /// Opens the port, runs the inventory runner and turns every ending into an outcome. It then
    /// publishes that outcome and clears the busy flag.
    /// </summary>
    private async Task<LocoNetInventoryResult> RunLocoNetInventoryAsync(
        string port, CancellationTokenSource stop)
    {
        LocoNetInventoryResult outcome;
        try
        {
            RuntimeTrace.Write($"hardware detection loconet inventory started on {RuntimeTrace.Bounded(port)}");
            // The port is opened at the same 57,600 baud that ProbeLocoNetAsync uses. await using
            // closes the port on every path, including exceptions.
            await using var opened = await OpenAsync(port, 57_600).ConfigureAwait(false);
            if (opened.Port is null)
            {
                outcome = InventoryRefused("loconet_inventory_port_unavailable");
            }
            else
            {
                // The predicate asks admission again each time it is called, so the runner can
                // stop when full admission is withdrawn.
                var runner = new RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryRunner(
                    opened.Port,
                    () => admission().Admission == HardwareDetectionAdmission.Full,
                    inventoryTiming);
                var (report, reason) = await runner.RunAsync(Guid.Empty, port, stop.Token)
                    .ConfigureAwait(false);
                RuntimeTrace.Write("hardware detection loconet inventory "
                    + (report is null ? $"stopped {reason}" : "done")
                    + (report is null ? string.Empty :
                        $": devices={report.Devices.Length} locomotives={report.Locomotives.Length}"
                        + $" inputs={report.Sensors.Count}"));
                // A null report becomes a refusal, carrying the runner's reason or
                // loconet_inventory_interrupted.
                outcome = report is null
                    ? InventoryRefused(reason ?? "loconet_inventory_interrupted")
                    : new LocoNetInventoryResult(
                        true,
                        false,
                        RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryWire.From(report, port),
                        null);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // This runs only when this run's own source was cancelled, which Cancel does. Any
            // other cancellation falls to the general handler and reports
            // loconet_inventory_failed.
            RuntimeTrace.Write("hardware detection loconet inventory cancelled");
            outcome = InventoryRefused("loconet_inventory_cancelled");
        }
        catch (Exception exception)
        {
            // Only the exception's type name is traced.
            RuntimeTrace.Write($"hardware detection loconet inventory failed: {exception.GetType().Name}");
            outcome = InventoryRefused("loconet_inventory_failed");
        }
        // The outcome is stored and the flag cleared in one section, so observers see either the
        // running state or the final outcome, never neither.
        lock (gate)
        {
            inventoryOutcome = outcome;
            inventorying = false;
            if (ReferenceEquals(inventoryStop, stop))
            {
                inventoryStop = null;
            }
        }
        // The source is disposed only after it has left inventoryStop, so a later Cancel cannot
        // reach it. A Cancel that captured it earlier gets ObjectDisposedException, which Cancel
        // catches.
        stop.Dispose();
        return outcome;
    }

    /// <summary>
    /// Marks the result as neither successful nor running, and carries the reason.
    /// </summary>
    private static LocoNetInventoryResult InventoryRefused(string reason)
    {
        return new LocoNetInventoryResult(false, false, null, reason);
    }

    /// <summary>
    /// Returns the task of the latest full scan. Passive runs never replace it.
    /// </summary>
    public Task DrainAsync()
    {
        lock (gate)
        {
            return worker;
        }
    }

    /// <summary>
    /// Reads USB identities without touching detector state, and passive mode uses it. If
    /// enumeration fails, the result is an empty list.
    /// </summary>
    public IReadOnlyList<HardwareDetectionDevice> DetectUsbDevices()
    {
        var result = new List<HardwareDetectionDevice>();
        foreach (var usb in Enumerate())
        {
            var match = Identify(usb);
            if (match is not null)
            {
                result.Add(match);
            }
        }
        return result;
    }

    /// <summary>
    /// An exact VID/PID entry in the database selects the id-based lookup. Otherwise the
    /// product-name lookup is used, and it may return null.
    /// </summary>
    private HardwareDetectionDevice? Identify(UsbSerialDevice usb)
    {
        var exact = UsbHardwareIdentification.Database.Any(entry =>
            entry.Vid == usb.VendorId && entry.Pid == usb.ProductId);
        return exact
            ? UsbHardwareIdentification.IdentifyUsbDevice(
                usb.VendorId, usb.ProductId, usb.PortName, usb.Product, usb.SerialNumber)
            : UsbHardwareIdentification.TryIdentifyByProductName(
                usb.Product, usb.PortName, usb.VendorId, usb.ProductId, usb.SerialNumber);
    }

    /// <summary>
    /// Any exception from the enumerator is traced and turned into an empty list, so a scan goes on
    /// without USB results.
    /// </summary>
    private IReadOnlyList<UsbSerialDevice> Enumerate()
    {
        try
        {
            return enumerator.EnumerateUsbDevices();
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("hardware detection could not enumerate USB serial devices: "
                + exception.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// Publishes USB identities for this run and builds the queue of serial probes for layer 5.
    /// When a system is named, it returns a separate queue of searchable ports instead.
    /// </summary>
    private List<(string Port, string Protocol)> RunLayer1(long run, string? system)
    {
        var queued = new List<(string Port, string Protocol)>();
        foreach (var usb in Enumerate())
        {
            // The partial queue returned here is discarded, because Start checks IsRunActive again
            // before it starts layer 5.
            if (!IsRunActive(run))
            {
                return queued;
            }
            var exact = UsbHardwareIdentification.Database.Any(entry =>
                entry.Vid == usb.VendorId && entry.Pid == usb.ProductId);
            var identified = exact
                ? UsbHardwareIdentification.IdentifyUsbDevice(
                    usb.VendorId, usb.ProductId, usb.PortName, usb.Product, usb.SerialNumber)
                : UsbHardwareIdentification.TryIdentifyByProductName(
                    usb.Product, usb.PortName, usb.VendorId, usb.ProductId, usb.SerialNumber);
            if (identified is null && usb.VendorId != 0)
            {
                identified = UsbHardwareIdentification.IdentifyUsbDevice(
                    usb.VendorId, usb.ProductId, usb.PortName, usb.Product, usb.SerialNumber);
                Publish(run, identified);
                SchedulePreferred(usb.PortName, usb.VendorId, usb.ProductId, usb.Product, queued);
            }
            else if (identified is not null)
            {
                Publish(run, identified);
                // Only matches below 0.8 confidence get an active probe. For example, 0.7 is
                // queued and 0.8 is not. An empty connection path cannot be opened, so it is
                // skipped.
                if (identified.Confidence < 0.8 && identified.ConnectionPath.Length > 0)
                {
                    SchedulePreferred(
                        identified.ConnectionPath, usb.VendorId, usb.ProductId, usb.Product, queued);
                }
            }
        }
        // A person who asked for a specific system gets every searchable port probed for it, even when
        // no USB identity matched. The ports already named with confidence by USB identification are
        // not probed again.
        if (system is not null)
        {
            IReadOnlyList<string> named;
            lock (gate)
            {
                // The devices list was cleared at Start, so these are the ports that layer 1 named
                // at 0.8 or more in this run.
                named = [.. devices.Where(row => row.Confidence >= 0.8).Select(row => row.ConnectionPath)];
            }
            var searched = new List<(string Port, string Protocol)>();
            foreach (var port in EnumeratePorts())
            {
                // The comparison ignores case, so "COM3" and "com3" count as the same port.
                if (named.Contains(port, StringComparer.OrdinalIgnoreCase) || !IsSearchablePort(port))
                {
                    continue;
                }
                if (!searched.Any(row => string.Equals(row.Port, port, StringComparison.OrdinalIgnoreCase)))
                {
                    // Each port carries the requested system as its protocol, so
                    // ProbeSerialPortAsync picks that system's probe. A system with no probe in
                    // that switch is only traced in layer 5.
                    searched.Add((port, system));
                }
            }
            // In system mode, the USB-derived queue is discarded entirely.
            return searched;
        }
        return queued;
    }

    /// <summary>
    /// For example, "COM3" passes, while a name containing "bluetooth" in any case fails. An empty
    /// name also fails.
    /// </summary>
    internal static bool IsSearchablePort(string port)
    {
        // Bluetooth and on-board debug serial ports never answer a decoder command set and only ever
        // cost an open/close and a read window apiece during a system search.
        return port.Length > 0
            && !port.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
            && !port.Contains("debug-console", StringComparison.OrdinalIgnoreCase)
            && !port.Contains("wlan-debug", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If the enumerator fails, this returns an empty list, and a system search then queues no
    /// ports.
    /// </summary>
    private IReadOnlyList<string> EnumeratePorts()
    {
        try
        {
            return enumerator.EnumeratePorts();
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("hardware detection could not enumerate serial ports: "
                + exception.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// The layers run in a fixed order. An exception in one of them skips the rest, while Finish
    /// still runs.
    /// </summary>
    private async Task RunActiveLayersAsync(long run, List<(string Port, string Protocol)> queued)
    {
        try
        {
            await RunLayer2Async(run).ConfigureAwait(false);
            await RunDnsSdLayerAsync(run).ConfigureAwait(false);
            await RunLayer3Async(run).ConfigureAwait(false);
            await RunLayer4Async(run).ConfigureAwait(false);
            await RunLayer5Async(run, queued).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("hardware detection layer failed: "
                + exception.GetType().Name + ": " + RuntimeTrace.Bounded(exception.Message));
        }
        finally
        {
            Finish(run);
        }
    }

    /// <summary>
    /// Tries a TCP connect to port 12021 on each host. The first host that accepts is published at
    /// confidence 0.7, and the loop stops there.
    /// </summary>
    private async Task RunLayer2Async(long run)
    {
        foreach (var host in ProbeHosts)
        {
            if (!MayWrite(run))
            {
                return;
            }
            // Safely turns a connect exception into false, so one failing host does not end the
            // layer.
            var open = await Safely(network.TryConnectAsync(host, 12021, timing.TcpConnect, CancellationToken.None), false)
                .ConfigureAwait(false);
            if (open)
            {
                Publish(run, new HardwareDetectionDevice(
                    "OpenLCB/LCC Node", "LCC", host + ":12021",
                    0.7, 2, "", 0, 0, 0, ""));
                break;
            }
        }
    }

    /// <summary>
    /// Browses the local network for WiThrottle announcements during timing.DnsSdWindow and
    /// classifies each announcing server. Browse failures yield no services.
    /// </summary>
    private async Task RunDnsSdLayerAsync(long run)
    {
        if (!MayWrite(run))
        {
            return;
        }
        var services = await Safely(
            network.BrowseAsync("_withrottle._tcp.local", timing.DnsSdWindow, CancellationToken.None),
            Array.Empty<DnsSdService>()).ConfigureAwait(false);
        foreach (var service in services)
        {
            if (!MayWrite(run))
            {
                return;
            }
            var address = service.Address;
            // The invariant culture keeps the port number free of local digit formatting.
            var withrottleEndpoint = string.Create(
                CultureInfo.InvariantCulture, $"{service.Address}:{service.Port}");
            // A WiThrottle server may be a DCC-EX station in network mode or JMRI: the DCC-EX status
            // probe is tried first, then JMRI's JSON server; a server that answers neither keeps its
            // announcement.
            var dccExNetwork = await ProbeDccExNetworkAsync(run, address, service.Port).ConfigureAwait(false);
            if (dccExNetwork is not null)
            {
                // The probe reports layer 4, so both the layer and the text are rewritten to show
                // where the device came from.
                var additionalInfo = service.Instance + ": " + dccExNetwork.AdditionalInfo;
                Publish(
                    run,
                    dccExNetwork with { DetectionLayer = 2, AdditionalInfo = additionalInfo });
                continue;
            }
            if (!MayWrite(run))
            {
                return;
            }
            // This connect test is all the check there is. Any server accepting on 12080 is
            // reported as JMRI at confidence 0.8.
            var jmri = await Safely(
                network.TryConnectAsync(address, 12080, timing.TcpConnect, CancellationToken.None),
                false).ConfigureAwait(false);
            if (jmri)
            {
                Publish(run, new HardwareDetectionDevice(
                    "JMRI (" + service.Instance + ")", "JMRI",
                    address + ":12080", 0.8, 2,
                    "WiThrottle server " + withrottleEndpoint + "; JMRI JSON server on 12080", 0, 0, 0, ""));
                continue;
            }
            // A WiThrottle announcement narrows what the network is; it is never reported as a
            // command station this scan could not confirm.
            Publish(
                run,
                new HardwareDetectionDevice(
                    service.Instance + " (WiThrottle server)", "", withrottleEndpoint, 0.5, 2,
                    "Found on the network as a WiThrottle server. RenvaTor drives a "
                    + "command station through its own connection (LocoNet, NCE, DCC-EX, JMRI "
                    + "and others), not through WiThrottle.",
                    0, 0, 0, ""));
        }
    }

    /// <summary>
    /// Sends a text status request to the given endpoint and accepts the reply only if it contains
    /// one of two case-sensitive markers. Accepted replies give a confidence-1.0 device at layer 4.
    /// </summary>
    private async Task<HardwareDetectionDevice?> ProbeDccExNetworkAsync(long run, string host, int port)
    {
        if (!MayWrite(run))
        {
            return null;
        }
        // DCC-EX answers "<s>" with its status line over the network too.
        var status = await Safely(
            network.ExchangeTextAsync(host, port, "<s>\n", timing.TcpExchange, CancellationToken.None),
            null).ConfigureAwait(false);
        // A failed exchange comes back from Safely as null, and so does a reply with neither
        // marker.
        if (status is null || (!status.Contains("DCC-EX", StringComparison.Ordinal)
            && !status.Contains("iDCC", StringComparison.Ordinal)))
        {
            return null;
        }
        // The trimmed reply is kept as the device text and cut to 80 characters. For example, a
        // 120-character line keeps its first 80.
        var trimmed = status.Trim();
        return new HardwareDetectionDevice(
            "DCC-EX CommandStation (WiFi)", "DCC_EX", host + ":" + port, 1.0, 4,
            trimmed.Length > 80 ? trimmed.Substring(0, 80) : trimmed, 0, 0, 0, "");
    }

    /// <summary>
    /// Sends one UDP broadcast to port 21105, and every address that answers within the window is
    /// published at confidence 1.0.
    /// </summary>
    private async Task RunLayer3Async(long run)
    {
        if (!MayWrite(run))
        {
            return;
        }
        var addresses = await Safely(
            network.BroadcastAsync(21105, new byte[] { 0x04, 0x00, 0x10, 0x00 }, 4, timing.BroadcastWindow,
                CancellationToken.None), Array.Empty<string>()).ConfigureAwait(false);
        foreach (var address in addresses)
        {
            if (!IsRunActive(run))
            {
                return;
            }
            Publish(run, new HardwareDetectionDevice(
                "Roco Z21", "Z21", address + ":21105", 1.0, 3, "", 0, 0, 0, ""));
        }
    }

    /// <summary>
    /// Runs three TCP checks in turn: the fixed access-point host, a local server on 12080, and two
    /// exchanges against ProbeHosts.
    /// </summary>
    private async Task RunLayer4Async(long run)
    {
        // DCC-EX's classic WiFi link: an access point at 192.168.4.1 that is probed directly.
        foreach (var host in DccExHosts)
        {
            // The probe checks MayWrite itself, so after a cancel this returns null without
            // sending anything.
            var exchanged = await ProbeDccExNetworkAsync(run, host, 2560).ConfigureAwait(false);
            if (exchanged is not null)
            {
                Publish(run, exchanged);
            }
        }
        // MayWrite is evaluated first, so once the run ends no connection is attempted.
        if (MayWrite(run) && await Safely(network.TryConnectAsync("127.0.0.1", 12080, timing.TcpConnect, CancellationToken.None), false).ConfigureAwait(false))
        {
            // A local JMRI server is itself a detection result.
            Publish(run, new HardwareDetectionDevice(
                "JMRI WebSocket Server", "JMRI", "127.0.0.1:12080",
                0.8, 4, "", 0, 0, 0, ""));
        }
        foreach (var host in ProbeHosts)
        {
            if (!MayWrite(run))
            {
                return;
            }
            // The reply must contain the marker, ignoring case, and the first host that gives such
            // a reply wins. Unlike the status probe, the text is cut to 80 characters without
            // trimming.
            var ecosInfo = await Safely(network.ExchangeTextAsync(host, 15471, "get(1, info)\n", timing.TcpExchange, CancellationToken.None), null).ConfigureAwait(false);
            if (ecosInfo is not null && ecosInfo.Contains("ECoS", StringComparison.OrdinalIgnoreCase))
            {
                Publish(run, new HardwareDetectionDevice(
                    "ESU ECoS", "ESU", host + ":15471", 1.0, 4,
                    ecosInfo.Length > 80 ? ecosInfo.Substring(0, 80) : ecosInfo, 0, 0, 0, ""));
                break;
            }
        }
        foreach (var host in ProbeHosts)
        {
            if (!MayWrite(run))
            {
                return;
            }
            // Any non-null reply to this fixed 13-byte request counts as a match, and its contents
            // are not inspected.
            var cs2 = new byte[] { 0x00, 0x60, 0x47, 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var response = await Safely(network.ExchangeBinaryAsync(host, 15731, cs2, 13, timing.TcpExchange, CancellationToken.None), null).ConfigureAwait(false);
            if (response is not null)
            {
                Publish(run, new HardwareDetectionDevice(
                    "Märklin CS2/CS3", "MAERKLIN", host + ":15731", 1.0, 4,
                    "", 0, 0, 0, ""));
                break;
            }
        }
    }

    /// <summary>
    /// Probes the queued serial ports one at a time. The probes report zero USB ids, so the
    /// matching USB entry's vendor, product and serial number are copied onto each result.
    /// </summary>
    private async Task RunLayer5Async(long run, List<(string Port, string Protocol)> queued)
    {
        if (queued.Count == 0)
        {
            return;
        }
        // USB devices are enumerated once, before the loop, and each port name is matched against
        // them ignoring case.
        var usbDevices = Enumerate();
        foreach (var item in queued)
        {
            var port = item.Port;
            var preferred = item.Protocol;
            if (!MayWrite(run))
            {
                return;
            }
            var response = await ProbeSerialPortAsync(run, port, preferred).ConfigureAwait(false);
            if (response is null)
            {
                RuntimeTrace.Write("hardware detection found no known protocol on " + RuntimeTrace.Bounded(port));
                continue;
            }
            var usb = usbDevices.FirstOrDefault(row => string.Equals(row.PortName, port, StringComparison.OrdinalIgnoreCase));
            if (usb is not null)
            {
                response = response with
                {
                    UsbVendorId = usb.VendorId,
                    UsbProductId = usb.ProductId,
                    UsbSerialNumber = usb.SerialNumber
                };
            }
            Publish(run, response);
        }
    }

    /// <summary>
    /// A confirmed protocol and its _CANDIDATE form share one probe. Any other value, including
    /// UNRESOLVED_USB and the empty string, gets no probe.
    /// </summary>
    private Task<HardwareDetectionDevice?> ProbeSerialPortAsync(long run, string port, string preferred)
    {
        return preferred switch
        {
            "LOCONET" or "LOCONET_CANDIDATE" => ProbeLocoNetAsync(run, port),
            "NCE" or "NCE_CANDIDATE" => ProbeNceAsync(run, port),
            "DCC_EX" or "DCC_EX_CANDIDATE" => ProbeDccExAsync(run, port),
            _ => Refused(port, preferred)
        };
    }

    /// <summary>
    /// Writes nothing to the port. It only traces which of the two cases applied and returns null.
    /// </summary>
    private static Task<HardwareDetectionDevice?> Refused(string port, string preferred)
    {
        RuntimeTrace.Write(string.IsNullOrEmpty(preferred) || preferred == "UNRESOLVED_USB"
            ? "hardware detection skipped an active probe on " + RuntimeTrace.Bounded(port)
                + ": no USB evidence selected a safe candidate"
            : "hardware detection has no active probe for USB-selected protocol "
                + RuntimeTrace.Bounded(preferred) + " on " + RuntimeTrace.Bounded(port));
        return Task.FromResult<HardwareDetectionDevice?>(null);
    }

    /// <summary>
    /// Opens the port at 115,200 baud and waits timing.DccExBoot. It then flushes old input, sends
    /// one status request and reads a single line. The run is checked before the wait ends and
    /// before the write.
    /// </summary>
    private async Task<HardwareDetectionDevice?> ProbeDccExAsync(long run, string port)
    {
        await using var opened = await OpenAsync(port, 115_200).ConfigureAwait(false);
        var channel = opened.Port;
        if (channel is null)
        {
            return null;
        }
        if (!await WaitAsync(run, timing.DccExBoot).ConfigureAwait(false))
        {
            return null;
        }
        channel.FlushRead();
        if (!MayWrite(run) || !await channel.WriteAsync(Encoding.ASCII.GetBytes("<s>\n"), CancellationToken.None).ConfigureAwait(false))
        {
            return null;
        }
        var line = await channel.ReadLineAsync(timing.SerialLineRead, CancellationToken.None).ConfigureAwait(false);
        return line is not null && (line.Contains("DCC-EX", StringComparison.Ordinal) || line.Contains("iDCC", StringComparison.Ordinal))
            ? new HardwareDetectionDevice(
                "DCC-EX CommandStation", "DCC_EX", port, 1.0, 5, line, 0, 0, 115_200, "")
            : null;
    }

    /// <summary>
    /// Opens the port at 9,600 baud, sends one byte between two settle waits, and expects a
    /// three-byte reply that is formatted as a version.
    /// </summary>
    private async Task<HardwareDetectionDevice?> ProbeNceAsync(long run, string port)
    {
        await using var opened = await OpenAsync(port, 9_600).ConfigureAwait(false);
        var channel = opened.Port;
        if (channel is null)
        {
            return null;
        }
        if (!await WaitAsync(run, timing.ProbeSettle).ConfigureAwait(false))
        {
            return null;
        }
        channel.FlushRead();
        if (!MayWrite(run) || !await channel.WriteAsync(new byte[] { 0xAA }, CancellationToken.None).ConfigureAwait(false))
        {
            return null;
        }
        if (!await WaitAsync(run, timing.ProbeSettle).ConfigureAwait(false))
        {
            return null;
        }
        var response = new byte[3];
        var read = await channel.ReadAsync(response, CancellationToken.None).ConfigureAwait(false);
        // The first byte must be between 1 and 19 and the second below 100. For example, 7, 2, 1
        // becomes "v7.2.1", while 0 or 25 as the first byte rejects the reply. All three bytes
        // must arrive in the single read.
        if (read < 3 || response[0] == 0 || response[0] >= 20 || response[1] >= 100)
        {
            return null;
        }
        var version = string.Create(CultureInfo.InvariantCulture, $"v{response[0]}.{response[1]}.{response[2]}");
        return new HardwareDetectionDevice(
            "NCE Command Station", "NCE", port, 1.0, 5, version, 0, 0, 9_600, "");
    }

    /// <summary>
    /// Sends two frames, each after a flush and a settle, then collects replies until the traffic
    /// confirms LocoNet or the drain deadline passes.
    /// </summary>
    private async Task<HardwareDetectionDevice?> ProbeLocoNetAsync(long run, string port)
    {
        await using var opened = await OpenAsync(port, 57_600).ConfigureAwait(false);
        var channel = opened.Port;
        if (channel is null)
        {
            return null;
        }
        if (!await WaitAsync(run, timing.ProbeSettle).ConfigureAwait(false))
        {
            return null;
        }
        channel.FlushRead();
        if (!MayWrite(run) || !await channel.WriteAsync(LocoNetDetectionFrames.Pr3ModeSet.ToArray(), CancellationToken.None).ConfigureAwait(false))
        {
            return null;
        }
        if (!await WaitAsync(run, timing.ModeSetSettle).ConfigureAwait(false))
        {
            return null;
        }
        channel.FlushRead();
        if (!MayWrite(run) || !await channel.WriteAsync(LocoNetDetectionFrames.SystemSlotProbe.ToArray(), CancellationToken.None).ConfigureAwait(false))
        {
            return null;
        }
        var traffic = new List<byte>();
        var sawValidFrame = false;
        var deadline = DateTimeOffset.UtcNow + timing.LocoNetDrain;
        // Each pass checks MayWrite, so losing admission or a cancel ends the drain early.
        while (MayWrite(run))
        {
            var buffer = new byte[256];
            var read = await channel.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            // A negative count is treated as the port having ended.
            if (read < 0)
            {
                break;
            }
            if (read > 0)
            {
                traffic.AddRange(buffer.AsSpan(0, read));
            }
            // Each pass validates the whole buffer gathered so far, so a frame split across reads
            // is still seen. The valid-frame flag stays set once any pass finds a frame.
            sawValidFrame |= LocoNetDetectionFrames.ValidateTraffic(CollectionsMarshal.AsSpan(traffic), out var confirmed);
            if (confirmed)
            {
                return new HardwareDetectionDevice(
                    "Digitrax LocoNet", "LOCONET", port, 1.0, 5, "", 0, 0, 57_600, "");
            }
            // The loop stops at the deadline. When a read returned nothing, it pauses for one
            // DrainSlice and stops if the run ends during that pause.
            if (DateTimeOffset.UtcNow >= deadline || (read <= 0 && !await WaitAsync(run, timing.DrainSlice).ConfigureAwait(false)))
            {
                break;
            }
        }
        // Valid frames without confirmation give a "possible" device at confidence 0.7.
        return sawValidFrame
            ? new HardwareDetectionDevice(
                "Possible LocoNet Device", "LOCONET", port, 0.7, 5, "", 0, 0, 57_600, "")
            : null;
    }

    /// <summary>
    /// An open failure is traced and returned as an empty OpenedPort, so probes test Port for null
    /// instead of catching.
    /// </summary>
    private async Task<OpenedPort> OpenAsync(string port, int baud)
    {
        try
        {
            return new OpenedPort(await serial.OpenAsync(port, baud, CancellationToken.None).ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("hardware detection could not open " + RuntimeTrace.Bounded(port)
                + ": " + exception.GetType().Name);
            return new OpenedPort(null);
        }
    }

    /// <summary>
    /// Lets await using close a port that was opened, and do nothing when the open failed.
    /// </summary>
    private readonly record struct OpenedPort(IHardwareDetectionSerialPort? Port) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            return Port?.DisposeAsync() ?? ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Any exception from the awaited task, cancellation included, becomes the fallback value and a
    /// trace line.
    /// </summary>
    private static async Task<T> Safely<T>(Task<T> work, T fallback)
    {
        try
        {
            return await work.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            RuntimeTrace.Write("hardware detection probe failed: " + exception.GetType().Name
                + ": " + RuntimeTrace.Bounded(exception.Message));
            return fallback;
        }
    }

    /// <summary>
    /// Sleeps in DrainSlice chunks and checks the run before each chunk, so a cancel cuts the wait
    /// within one slice. For example, 250 ms with a 100 ms slice gives delays of 100, 100 and 50
    /// ms. A zero or negative total only reports whether the run is active.
    /// </summary>
    private async Task<bool> WaitAsync(long run, TimeSpan total)
    {
        if (total <= TimeSpan.Zero)
        {
            return IsRunActive(run);
        }
        var remaining = total;
        while (remaining > TimeSpan.Zero)
        {
            if (!IsRunActive(run))
            {
                return false;
            }
            // A zero or negative DrainSlice makes the whole remaining time one delay.
            var slice = remaining < timing.DrainSlice || timing.DrainSlice <= TimeSpan.Zero ? remaining : timing.DrainSlice;
            await Task.Delay(slice).ConfigureAwait(false);
            remaining -= slice;
        }
        return IsRunActive(run);
    }

    private bool IsRunActive(long run)
    {
        lock (gate)
        {
            return scanning && generation == run;
        }
    }

    /// <summary>
    /// Called before each outbound probe. It ends the run itself when admission is no longer full.
    /// </summary>
    private bool MayWrite(long run)
    {
        if (!IsRunActive(run))
        {
            return false;
        }
        if (admission().Admission == HardwareDetectionAdmission.Full)
        {
            return true;
        }
        RuntimeTrace.Write("hardware detection cancelled mid-scan: the engine no longer admits active probes");
        lock (gate)
        {
            // Only the current run is ended, so a stale run losing admission cannot stop a newer
            // one.
            if (generation == run)
            {
                generation++;
                scanning = false;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops publishes from stale runs and allows one entry per ConnectionPath, compared
    /// case-sensitively. A higher confidence replaces the entry; an equal or lower one is
    /// discarded. At 256 entries, new paths are ignored but replacements still happen.
    /// </summary>
    private void Publish(long run, HardwareDetectionDevice device)
    {
        lock (gate)
        {
            if (generation != run)
            {
                return;
            }
            for (var index = 0; index < devices.Count; index++)
            {
                if (devices[index].ConnectionPath != device.ConnectionPath)
                {
                    continue;
                }
                // One endpoint is never two stations, and a confirmation outranks a suggestion.
                if (device.Confidence > devices[index].Confidence)
                {
                    devices[index] = device;
                }
                return;
            }
            if (devices.Count >= 256)
            {
                return;
            }
            devices.Add(device);
        }
        // Only newly added devices reach this trace, because replacements return inside the loop.
        // Network devices print 0000:0000.
        RuntimeTrace.Write(string.Create(CultureInfo.InvariantCulture,
            $"hardware detection found {RuntimeTrace.Bounded(device.ConnectionPath)} {device.UsbVendorId:X4}:{device.UsbProductId:X4} protocol={RuntimeTrace.Bounded(device.ProtocolId)} layer={device.DetectionLayer}"));
    }

    /// <summary>
    /// Ends the run only if it is still the current one and still scanning, so a cancelled or
    /// superseded run leaves state alone.
    /// </summary>
    private void Finish(long run)
    {
        int count;
        lock (gate)
        {
            if (generation != run || !scanning)
            {
                return;
            }
            scanning = false;
            count = devices.Count;
        }
        RuntimeTrace.Write($"hardware detection complete: {count} device(s)");
    }

    /// <summary>
    /// A verdict without a mode becomes a failure result. Otherwise the device list is copied under
    /// the lock, and the fresh array belongs to the snapshot, so later publishes do not change it.
    /// </summary>
    private HardwareDetectionResult Observe(HardwareDetectionVerdict verdict)
    {
        var mode = verdict.Mode;
        if (mode is null)
        {
            return new HardwareDetectionResult(
                false,
                null,
                verdict.Reason ?? "hardware_detector_unavailable");
        }
        ImmutableArray<HardwareDetectionDevice> snapshotDevices;
        bool snapshotScanning;
        lock (gate)
        {
            snapshotDevices = ImmutableCollectionsMarshal.AsImmutableArray(devices.ToArray());
            snapshotScanning = scanning;
        }
        return new HardwareDetectionResult(
            true,
            new HardwareDetectionSnapshot(snapshotDevices, snapshotScanning, mode, verdict.Reason),
            null);
    }
    /// <summary>
    /// Skips an empty path and a port that is already queued, comparing exactly. If USB evidence
    /// names no protocol, the port is queued as UNRESOLVED_USB, which layer 5 does not probe.
    /// </summary>
    private static void SchedulePreferred(
        string port, int vid, int pid, string product,
        List<(string Port, string Protocol)> queued)
    {
        if (port.Length == 0 || queued.Any(row => row.Port == port))
        {
            return;
        }
        var preferred = UsbHardwareIdentification.GetPreferredSerialProbeProtocol(vid, pid, product);
        queued.Add((port, preferred.Length == 0 ? "UNRESOLVED_USB" : preferred));
    }
}
