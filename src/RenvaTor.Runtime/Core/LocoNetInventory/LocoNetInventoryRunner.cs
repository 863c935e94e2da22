using RenvaTor.Runtime.Core.HardwareDetection;

namespace RenvaTor.Runtime.Core.LocoNetInventory;

/// <summary>
/// Runs one inventory: asks its read-only questions over the bus, listens for the answers and
/// collects them into a report.
/// </summary>
internal sealed class LocoNetInventoryRunner(
    ILocoNetInventoryBus bus,
    Func<bool> mayWrite,
    LocoNetInventoryTiming? timing = null,
    Func<bool>? readSlotTable = null)
{
    /// <summary>
    /// With no callback, the slot table is always read.
    /// </summary>
    private readonly Func<bool> readSlotTable = readSlotTable ?? (() => true);
    private readonly LocoNetInventoryTiming timing = timing ?? LocoNetInventoryTiming.Default;
    private readonly LocoNetFrameDecoder decoder = new();
    private readonly LocoNetInventoryCollector collector = new();

    /// <summary>
    /// Runs against the open port of a live LocoNet session. Every request goes out through
    /// the session's port.
    /// </summary>
    internal LocoNetInventoryRunner(
        IHardwareDetectionSerialPort port,
        Func<bool> mayWrite,
        LocoNetInventoryTiming? timing = null)
        : this(new SerialLocoNetInventoryBus(port, timing ?? LocoNetInventoryTiming.Default), mayWrite, timing)
    {
    }

    internal async Task<(LocoNetInventoryReport? Report, string? Error)> RunAsync(
        Guid connectionId,
        string name,
        CancellationToken cancellation)
    {
        // Clears stale input before the mode-set, so the first listen window holds only replies to
        // this run.
        bus.Flush();
        // Consent is checked before the first write; when consent is withdrawn or the mode-set
        // fails to go out, nothing else is sent.
        if (!mayWrite() || !await bus.SetModeAsync(cancellation).ConfigureAwait(false))
            return Stopped();
        // Waits for the interface to settle into LocoNet mode before the first slot read.
        await Listen(timing.ModeSetSettle, cancellation);

        // The system slot answer is accepted only as a 14-byte slot reply whose slot number is 0.
        var system = await ReadSlot(
            LocoNetInventoryQueries.SystemSlot,
            static frame => frame is [0xE7, _, 0, ..] && frame.Length == 14,
            cancellation);
        if (!system.Delivered)
            return Stopped();

        // Slot 127 holds the configuration, so only a 14-byte reply that carries slot number 127
        // counts as its answer.
        var config = await ReadSlot(
            LocoNetInventoryQueries.ConfigurationSlot,
            static frame => frame is [0xE7, _, 127, ..] && frame.Length == 14,
            cancellation);
        if (!config.Delivered)
            return Stopped();

        if (!await Ask(LocoNetInventoryQueries.IplIdentify, cancellation))
            return Stopped();
        await Listen(timing.IplListen, cancellation);

        // A station that did not answer the slot 0 read leaves no slot table to read
        var table = !system.Answered
            ? LocoNetSlotTableRead.NoCommandStation
            : !readSlotTable()
            ? LocoNetSlotTableRead.NotWhileRunning
            : LocoNetSlotTableRead.Read;
        // Only a station that answered slot 0, and that the callback allows, has its slots read
        // one by one; otherwise the reason is kept for the report.
        if (table == LocoNetSlotTableRead.Read)
        {
            var read = await ReadSlots(cancellation);
            // A null result means a slot read could not be sent, so the whole run stops and gives
            // no partial report.
            if (read is not { } completed)
                return Stopped();
            table = completed;
        }

        if (!await Ask(LocoNetInventoryQueries.Sv2Discover, cancellation))
            return Stopped();
        await Listen(timing.Sv2Listen, cancellation);

        // Consent is checked again right before the 1017-1020 sweep
        if (!mayWrite() || !await bus.InterrogateAsync(window => Listen(window, cancellation), cancellation))
            return Stopped();
        await Listen(timing.InterrogateListen, cancellation);

        // The report is built only from frames the collector saw during the listen windows.
        return (collector.Report(connectionId, name, table), null);
    }

    private static (LocoNetInventoryReport? Report, string? Error) Stopped() =>
        (null, "loconet_inventory_interrupted");

    /// <summary>
    /// Reads the slot table one slot at a time, in the expanded form when the station answers it
    /// and in the legacy form otherwise. Returns null once a read could not be sent.
    /// </summary>
    private async Task<LocoNetSlotTableRead?> ReadSlots(CancellationToken cancellation)
    {
        var expanded = await ReadSlot(
            LocoNetInventoryQueries.ExpandedSlot(1),
            static frame => frame is [0xE6, ..] && frame.Length == 21,
            cancellation);
        if (!expanded.Delivered)
            return null;

        // The expanded form covers slots 1 to 432, keeping only those IsExpandedSlot accepts; the
        // legacy form covers slots 1 to 111.
        foreach (var slot in expanded.Answered
            ? Enumerable.Range(1, 432).Where(LocoNetSlotReceiver.IsExpandedSlot)
            : Enumerable.Range(1, 111))
        {
            // Checked before each slot, so the table read halts between slots rather than partway
            // through a single read.
            if (!readSlotTable())
                return LocoNetSlotTableRead.NotWhileRunning;
            var query = expanded.Answered
                ? LocoNetInventoryQueries.ExpandedSlot(slot)
                : LocoNetInventoryQueries.LegacySlot(slot);
            if (!(await ReadSlot(query, frame => Answers(frame, slot, expanded.Answered), cancellation)).Delivered)
                return null;
        }
        return LocoNetSlotTableRead.Read;
    }

    /// <summary>
    /// An expanded reply carries its slot number in 9 bits, the low 2 bits of the high byte above 7
    /// from the low byte; high 0x01 and low 0x05 give slot 133.
    /// </summary>
    private static bool Answers(byte[] frame, int slot, bool expanded) =>
        expanded
            ? frame is [0xE6, _, var high, var low, ..] && frame.Length == 21 && ((high & 0x03) << 7 | low) == slot
            : frame is [0xE7, _, var number, ..] && frame.Length == 14 && number == slot;

    /// <summary>Sends one read-only question, or sends nothing once the operator has withdrawn the consent.</summary>
    private async Task<bool> Ask(byte[] query, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Consent comes first, so a withdrawn consent sends nothing and reports false without
        // touching the bus.
        return mayWrite() && await bus.AskAsync(query, cancellation).ConfigureAwait(false);
    }

    /// <summary>Sends one slot read and tells whether it went out and whether an answer arrived within the window.</summary>
    private async Task<(bool Delivered, bool Answered)> ReadSlot(
        byte[] query,
        Func<byte[], bool> answer,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A send that did not go out is reported as not delivered and not answered, and the caller
        // stops.
        if (!mayWrite() || !await bus.ReadSlotAsync(query, cancellation).ConfigureAwait(false))
            return (false, false);
        try
        {
            return (true, await Listen(timing.SlotReply, cancellation, answer));
        }
        finally
        {
            // Ended however the wait ended
            bus.EndSlotRead(query);
        }
    }

    /// <summary>
    /// Listens for <paramref name="window"/>, feeding anything that arrives into the report.
    /// Returns as soon as a frame that <paramref name="until"/> accepts arrives, so a station that has
    /// already spoken does not cost the rest of its window.
    /// </summary>
    private async Task<bool> Listen(TimeSpan window, CancellationToken cancellation, Func<byte[], bool>? until = null)
    {
        var deadline = DateTimeOffset.UtcNow + window;
        // The same buffer is reused for each read; the decoder keeps any partial frame between
        // pushes.
        var buffer = new byte[512];
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var read = await bus.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            // -1 means the serial port is gone, so waiting the rest of a window out reads nothing
            if (read < 0)
                return false;
            var answered = false;
            if (read > 0)
                foreach (var frame in decoder.Push(buffer.AsSpan(0, read)))
                {
                    collector.Observe(frame);
                    // Every frame is observed even after a match, so replies from other devices in
                    // the same read still reach the report.
                    answered |= until?.Invoke(frame) == true;
                }
            // Returns at the deadline even while data keeps arriving, so a busy bus cannot stretch
            // a window indefinitely.
            if (answered || DateTimeOffset.UtcNow >= deadline)
                return answered;
            // Delays only after an empty read, so data that keeps coming in is drained without
            // pausing.
            if (read == 0)
                await Task.Delay(timing.Slice, cancellation).ConfigureAwait(false);
        }
    }

}
