/*
 * Runs one LocoNet connection, either as a command station or as a feedback-only listener.
 * RunAsync opens a sensor input tenure and writes the mode set. It then runs a read loop, a write
 * loop and a 10 ms maintenance loop, and all three serialise on one gate lock. Every received
 * frame passes through Receive, which feeds sensor and turnout feedback, track-power state, the
 * locomotive slot receiver and the single request/reply "dialogue" lane used by the handshake,
 * slot dialogues, ownership reads and inventory reads. Accessory intents wait in a bounded channel
 * until PumpSwitchRequests paces them out, while locomotive commands are queued and driven by
 * MaintainLocomotives. Finish ends everything once.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class LocoNetConnectionRuntime:IHardwareDriverRuntime
{
    /// <summary>
    /// MaximumQueuedCommands bounds both the accessory channel and the locomotive queue, where the
    /// active locomotive operation counts as one. MaximumPendingPulses caps the pending OFF list;
    /// Execute refuses a turnout with "turnout_pulse_capacity" once that many OFFs are pending.
    /// </summary>
    internal const int MaximumQueuedCommands=128,MaximumPendingPulses=128;

    /// <summary>
    /// Refusal reasons returned in dispatch results. The reserved-address reason is returned before
    /// queueing, and the refused reason once a request is given up. The denied reason comes from a
    /// denied immediate packet, the unconfirmed reason when the echo or read-through never came,
    /// and ReplyLaneBusy when an open dialogue holds the lane.
    /// </summary>
    internal const string TurnoutAddressReserved="loconet_turnout_address_reserved";
    internal const string SwitchRequestRefused="loconet_switch_request_refused";
    internal const string ImmediatePacketDenied="loconet_immediate_packet_denied";
    internal const string SwitchRequestUnconfirmed="loconet_switch_request_unconfirmed";
    internal const string ReplyLaneBusy="loconet_reply_lane_busy";
    /// <summary>
    /// Every mutable field below is read and written only under this lock. The three loops take it
    /// for each step, the public entry points take it for their whole body, and NativeStartupGuard
    /// holds it until it is disposed.
    /// </summary>
    private readonly object gate=new();
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly System.TimeProvider clock;
    private readonly LocoNetConnectionRole role;
    private readonly RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnObservationRelay?learn;
    /// <summary>
    /// Opened in RunAsync and null before that. Its Epoch is stamped into every fence this
    /// connection hands out, and feedback.IsCurrent on it decides whether the connection may still
    /// act.
    /// </summary>
    private SensorInputTenure?input;
    // Effective turnout settings.
    private readonly ConnectionTurnoutSettings turnouts;
    /// <summary>
    /// Cancelled only by Finish. That cancellation stops the read, write and maintenance loops and
    /// aborts the pending transport receive.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Writers use TryWrite, so a full channel refuses the intent with
    /// "hardware_command_queue_full" instead of waiting despite FullMode.Wait. Items leave it only
    /// through PumpSwitchRequests or the drain in Finish, both under gate. WriteLoop only waits and
    /// peeks.
    /// </summary>
    private readonly Channel<LocoNetAccessoryIntent>commands=Channel.CreateBounded<LocoNetAccessoryIntent>(new BoundedChannelOptions(MaximumQueuedCommands){SingleReader=false,FullMode=BoundedChannelFullMode.Wait,AllowSynchronousContinuations=false});
    /// <summary>
    /// One entry per turnout ON that is followed by an OFF. The entry is created unarmed before the
    /// ON is written, armed with a start time once the ON settles, and removed when its OFF settles
    /// or when FlushOffs runs.
    /// </summary>
    private readonly List<LocoNetPendingPulseOff>pulses=[];
    /// <summary>
    /// Completes once. A feedback-only connection completes it when connected, and a command
    /// station completes it when the capability exchange picks legacy or expanded slots. Otherwise
    /// Finish completes it with the terminal snapshot.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot>ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
    public System.Guid ConnectionId{get;}
    /// <summary>
    /// A fresh identity per instance. Track-power observations carry it, and
    /// DeviceResetPowerCurrent and LocomotiveRefusal compare against it, so a report from an
    /// earlier connection never proves power on.
    /// </summary>
    public Guid ConnectionEpoch{get;}=Guid.NewGuid();
    /// <summary>
    /// Snapshot reads through this holder under gate. StartAccessoryIntent opens a scope on it with
    /// the state captured just before an accessory write begins.
    /// </summary>
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot>outputSnapshot=new();
    /// <summary>
    /// The latest decoded power report, numbered by powerSequence, which only increases.
    /// stoppedByAnotherDevice gets a fresh id each time a two-byte power-off or idle frame arrives
    /// that was not this process's own echo.
    /// </summary>
    private TrackPowerObservation?trackPower;
    private TrackPowerStopByAnotherDevice?stoppedByAnotherDevice;
    private long powerSequence;
    private LocoNetSlotReceiver?locomotives;
    /// <summary>
    /// Last seen address, function states and known mask per slot number. ObserveLearnLocomotive
    /// diffs against it, and the map is cleared wholesale when it reaches 1024 entries.
    /// </summary>
    private readonly Dictionary<int,(int Address,uint States,uint Known)>learnFunctions=new();
    private LocoNetConnectionPhase phase;
    private LocoNetExpandedSupport expanded;
    private string?reason;
    /// <summary>
    /// The one outstanding request whose reply is awaited, compared by reference. While it is set,
    /// WritePacket lets through only safety packets, and most other producers wait or refuse with
    /// ReplyLaneBusy.
    /// </summary>
    private byte[]?dialogue;
    /// <summary>
    /// The receive start time of the last read whose frames were all handled. long.MinValue means
    /// no read has finished yet, so ReadThrough cannot take the first branch.
    /// </summary>
    private long processedReadStartedAt=long.MinValue;
    /// <summary>
    /// Whether the dialogue packet has come back over the bus. Replies are matched to a dialogue
    /// only after its echo, and a second echo of the same dialogue faults the connection.
    /// </summary>
    private bool echo;
    /// <summary>
    /// dialogueStarted and dialogueIdle drive the 30 s total and 5 s idle deadlines in MaintainAt.
    /// dialogueIdle is refreshed by the echo and by 0x81 frames.
    /// </summary>
    private long startedAt,lastClock,dialogueStarted,dialogueIdle;
    private long written,reports,turnoutReports,failedOffs,interrogatedAt,interrogations,interrogateReports;
    private DateTimeOffset?interrogatedAtUtc;
    private HardwareWriteResult?interrogateWriteRefusal;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange in RunAsync, so a second run throws.
    /// </summary>
    private int started;
    /// <summary>
    /// Frames of the stationary interrogate sweep not yet written. PumpSwitchRequests takes one per
    /// lane hold when the lane and a token allow.
    /// </summary>
    private readonly Queue<byte[]>interrogateQueue=[];
    private string interrogateCause=string.Empty;
    private bool tracedFirstAnswer;
    private bool?tracedTrackPower;
    /// <summary>
    /// Accessory intents admitted to the channel and not yet settled. It rises on a successful
    /// TryWrite and falls when an intent is refused, finishes without being held, or its held
    /// request settles. While it is nonzero, ownership reads and inventory reads wait.
    /// </summary>
    private int admittedAccessoryWork;
    private bool transportReleased;
    /// <summary>
    /// Tenures of the turnout intent currently inside Execute. HoldTurnout picks them up, and
    /// StartAccessoryIntent clears the field before and after each intent.
    /// </summary>
    private LocoNetWriteTenures?writtenTenures;
    private Task<int>?pendingReceive;
    /// <summary>
    /// receiveStartedAt is the start of the receive now outstanding. processingReadStartedAt is the
    /// start of the read whose frames Receive is handling, which ObserveImmediateAnswer and
    /// ObserveSwitchRefusal measure against.
    /// </summary>
    private long receiveStartedAt,processingReadStartedAt;

    /// <summary>
    /// While an inventory bus is open, every received frame is copied into this channel.
    /// inventoryRead is the slot query currently holding the dialogue lane on the inventory's
    /// behalf.
    /// </summary>
    private Channel<byte[]>?inventoryTap;
    private byte[]?inventoryRead;
    internal const int MaximumInventoryTap=4096;
    /// <summary>
    /// Drawn at random per instance. Slots whose throttle id equals it are treated as held by this
    /// process.
    /// </summary>
    internal int LocalThrottleId{get;}=CreateLocalThrottleId();
    private readonly Queue<LocoNetLocomotiveOperation>locomotiveCommands=[];
    private readonly Dictionary<int,LocoNetOwnedLocomotive>acquiredLocomotives=[];
    private readonly Dictionary<int,LocoNetLostLocomotive>lostLocomotives=[];
    private const int MaximumLostLocomotives=64;
    /// <summary>
    /// Addresses for which this instance queued motion or a takeover; only MayHoldCommandedMotion
    /// reads it.
    /// </summary>
    private readonly HashSet<int>commandedMotionAddresses=[];
    private LocoNetLocomotiveOperation?activeLocomotive,locomotiveDialogue;
    /// <summary>
    /// Learned from confirmation readbacks in HandleLocomotiveReply. Once a form is marked
    /// Unsupported, DispatchLocomotive refuses or avoids that form.
    /// </summary>
    private LocoNetCommandSupport individualBitSupport,groupCommandSupport,speedCommandSupport;
    /// <summary>
    /// Stop epochs are copied into each locomotive operation when it is queued. A later emergency
    /// stop, power off or observed stop bumps them, and LocomotiveRefusal then retires motion
    /// admitted before that stop.
    /// </summary>
    private long globalStopEpoch;
    private readonly Dictionary<int,long>addressStopEpochs=[];
    /// <summary>
    /// Nonzero only while WritePacket is inside transport.Send. MaintainLocomotives, ramps and the
    /// purge refresh do not start writes while it is set, and EnterNativeStartupGuard refuses to
    /// start.
    /// </summary>
    private int nativeWriteDepth;
    // Power frames this process wrote. Their echoes must not read as another commander taking the layout.
    private readonly List<(byte Opcode,long At)>ownPowerFrames=[];
    /// <summary>
    /// At most one ramp per address. A pending ramp blocks new locomotive dialogues and marks a
    /// takeover as pending.
    /// </summary>
    private readonly Dictionary<int,LocoNetTakeoverRamp>takeoverRamps=[];
    private const int MaximumOwnershipReadAttempts=3;
    private LocoNetOwnershipRead?ownershipRead;
    /// <summary>
    /// Per ownership key, the number of read attempts and whether a matching reply resolved them.
    /// pendingOwnershipReads holds keys waiting for an idle lane.
    /// </summary>
    private readonly Dictionary<int,(int Attempts,bool Resolved)>ownershipReads=[];
    private readonly Dictionary<int,(int Slot,bool Expanded)>pendingOwnershipReads=[];
    /// <summary>
    /// The single switch-lane request supervised until its echo and acceptance window settle. The
    /// lane carries turnout ONs, extended packets, signal outputs, OFFs and interrogate frames.
    /// </summary>
    private LocoNetSwitchRequest?switchInFlight;
    private long?stationQueueClearsAt;
    private (byte[] Packet,long At)?lastEndedSwitch;
    private TaskCompletionSource<HardwareWriteResult>?writtenSwitchOn;
    /// <summary>
    /// Token bucket for the switch lane. It starts full at 24, refills at 2.5 per second up to 24,
    /// and ObserveSwitchRefusal empties it whenever the station refuses any request.
    /// </summary>
    private double switchTokens=24;
    private long switchTokensAt;
    private bool switchTokensStarted;
    private long switchRefusals,switchResends,switchesRefused;
    /// <summary>
    /// When the dialogue lane first held back a queued accessory. It is reset whenever
    /// PumpSwitchRequests finds the lane free.
    /// </summary>
    private long?replyLaneHeldSince;
    /// <summary>
    /// WriteLoop awaits this task when queued work cannot go out yet. SignalLaneProgress swaps in a
    /// new source and then completes the old one.
    /// </summary>
    private TaskCompletionSource laneProgress=new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Handshake packets. They are compared by reference against dialogue, so only these exact
    /// array instances are recognised as Verify or Probe. Probe is the expanded read of slot 1.
    /// </summary>
    private static readonly byte[]ModeSet=LocoNetPackets.Complete([0xD3,0x10,0x00,0x00,0x00]);
    private static readonly byte[]Verify=LocoNetPackets.Complete([0xBB,0x00,0x00]);
    private static readonly byte[]Probe=LocoNetLocomotivePackets.Read(1,true);
    internal static readonly TimeSpan InventoryLaneWait=TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan InventorySweepWait=TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan EchoDeadline=TimeSpan.FromSeconds(5);
    /// <summary>
    /// Switch-lane timing. EchoDeadline bounds the wait for a request's echo and, doubled, how long
    /// own power frames and the last ended request are remembered. StationRailsInterval spaces
    /// accepted requests in QueueOnRails.
    /// </summary>
    internal static readonly TimeSpan ReplyLaneWait=LocoNetSwitchRequestPacing.CommandRetryBudget;
    internal static readonly TimeSpan StationRailsInterval=TimeSpan.FromSeconds(1.0/3);

    /// <summary>
    /// The clock must have a positive timestamp frequency because Elapsed and QueueOnRails convert
    /// between ticks and seconds with it. The turnout settings default to
    /// ConnectionTurnoutSettings.Default, and the clock defaults to the system clock.
    /// </summary>
    internal LocoNetConnectionRuntime(Guid connectionId,IHardwareTransport transport,SensorFeedbackStore feedback,HardwareOutputAuthority authority,LocoNetConnectionRole role=LocoNetConnectionRole.CommandStation,System.TimeProvider?clock=null,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnObservationRelay?learn=null,ConnectionTurnoutSettings?turnouts=null)
    {
        this.turnouts=turnouts??ConnectionTurnoutSettings.Default;
        if(connectionId==Guid.Empty||!Enum.IsDefined(role))throw new System.IO.InvalidDataException("LocoNet connection identity/role is invalid.");
        ConnectionId=connectionId;
        this.transport=transport;
        this.feedback=feedback;
        this.authority=authority;
        this.role=role;
        this.learn=learn;
        this.clock=clock??System.TimeProvider.System;
        if(this.clock.TimestampFrequency<=0)throw new System.IO.InvalidDataException("LocoNet clock is invalid.");
    }

    /// <summary>
    /// StatusRequest is supported in both roles, None never, and every other operation only on a
    /// command-station connection.
    /// </summary>
    public bool Supports(HardwareDriverOperation operation)=>operation switch{HardwareDriverOperation.None=>false,HardwareDriverOperation.StatusRequest=>true,_=>role==LocoNetConnectionRole.CommandStation};
    // A command-station connection holds back its ready result until the capability exchange has
    // spoken: an expanded address must never be sent before the exchange has chosen a protocol.
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)=>role==LocoNetConnectionRole.CommandStation&&snapshot.Phase==LocoNetConnectionPhase.Connected&&snapshot.ExpandedSupport is not(LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly);

    /// <summary>
    /// Refusals are checked in order: address, top-slot range 1 to 1023, readiness, fence identity
    /// and input epoch, cancellation, authority, then queue capacity. An accepted unlink is queued
    /// with the current stop epochs, and MaintainLocomotives may start its address dialogue before
    /// this returns.
    /// </summary>
    public Task<LocoNetConsistUnlinkResult>UnlinkConsistAsync(int address,int? topSlot,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)
    {
        LocoNetLocomotiveOperation command;
        lock(gate)
        {
            var failure=!LocoNetSlotReceiver.IsLocoAddress(address)?"invalid_locomotive_address":topSlot is < 1 or > 1023?"loconet_consist_top_invalid":!LocomotiveReady?"connection_not_actuating":fence is null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch?"connection_tenure_mismatch":cancellation.IsCancellationRequested?"hardware_command_cancelled":!authority.IsCurrent(fence.Authority)?"hardware_authority_stale":locomotiveCommands.Count+(activeLocomotive is null?0:1)>=MaximumQueuedCommands?"hardware_command_queue_full":null;
            if(failure is not null)return Task.FromResult(LocoNetConsistUnlinkResult.Refuse(failure,false));
            // Value 0 and flag true leave the speed fields unused. Unlink routes the address-stage
            // reply to UnlinkAddressed, and UnlinkTop, when given, must still match the slot's
            // upstream link.
            command=new(false,address,0,true,fence,cancellation,globalStopEpoch,addressStopEpochs.GetValueOrDefault(address)){Unlink=true,UnlinkTop=topSlot};
            locomotiveCommands.Enqueue(command);
            MaintainLocomotives();
        }
        return UnlinkResultAsync(command);
    }
    /// <summary>
    /// Runs on the address-stage reply. The slot must still be linked upstream, and the top the
    /// caller expected must equal the one reported. The unlink packet then names this slot and that
    /// top, in the family the address dialogue used.
    /// </summary>
    private void UnlinkAddressed(LocoNetLocomotiveOperation command,LocoNetSlotSnapshot slot)
    {
        if(!slot.UpConsisted||slot.UpstreamSlot is not{}top){FinishLocomotive(command,"loconet_consist_not_linked");return;}
        if(command.UnlinkTop is{}expected&&expected!=top){FinishLocomotive(command,"loconet_consist_top_changed");return;}
        command.SlotNumber=slot.SlotNumber;
        command.UnlinkTop=top;
        StartLocomotiveDialogue(command,LocoNetCommandStage.Unlink,LocoNetLocomotivePackets.Unlink(slot.SlotNumber,top,command.ExpandedAcquisition));
    }
    /// <summary>
    /// If the readback still shows the slot linked, the unlink was not taken. Otherwise the speed
    /// left in the unlinked slot is recorded, and the former top slot is read back to report what
    /// it now holds.
    /// </summary>
    private void UnlinkAnswered(LocoNetLocomotiveOperation command,LocoNetSlotSnapshot slot)
    {
        if(slot.UpConsisted){FinishLocomotive(command,"loconet_consist_unlink_not_taken");return;}
        command.SpeedAfterUnlink=slot.LastKnownMotion?.Speed128??0;
        StartLocomotiveDialogue(command,LocoNetCommandStage.UnlinkTopReadback,LocoNetLocomotivePackets.Read(command.UnlinkTop!.Value,command.ExpandedAcquisition));
    }
    /// <summary>
    /// TopAddress stays null when the top slot reads free or has no address. A leftover speed of 0
    /// or 1 counts as stopped; 2 or more finishes the unlink with
    /// "loconet_consist_unlink_speed_left", and that result carries the values read.
    /// </summary>
    private void UnlinkTopRead(LocoNetLocomotiveOperation command,LocoNetSlotSnapshot slot)
    {
        command.TopAddress=slot.SlotStatus!="free"&&slot.Address>0?slot.Address:null;
        command.TopStatus=slot.Status;
        FinishLocomotive(command,command.SpeedAfterUnlink>1?"loconet_consist_unlink_speed_left":null);
    }
    /// <summary>
    /// Waits for the operation to finish and then reports the slot, the top slot (0 when unknown),
    /// the top's address and the speed left, whatever the outcome.
    /// </summary>
    internal static async Task<LocoNetConsistUnlinkResult>UnlinkResultAsync(LocoNetLocomotiveOperation command)
    {
        var dispatch=await command.Completion.Task.ConfigureAwait(false);
        return new LocoNetConsistUnlinkResult(dispatch.Result,command.SlotNumber,command.UnlinkTop.GetValueOrDefault(),command.TopAddress,command.SpeedAfterUnlink);
    }

    public Task<LocoNetConnectionSnapshot>Ready=>ready.Task;
    public LocoNetConnectionSnapshot Snapshot()=>outputSnapshot.Read(gate,SnapshotLocked);
    /// <summary>
    /// Called under gate. Track power is reported only once the connection is connected, the
    /// capability exchange has answered and the input tenure is current. With &amp;&amp; binding
    /// tighter than ||, the roster is visible for a connected feedback-only connection or a command
    /// station past the exchange.
    /// </summary>
    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        var power=phase==LocoNetConnectionPhase.Connected&&expanded is LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly&&input is not null&&feedback.IsCurrent(input.Input,input.Epoch)?trackPower:null;
        var roster=phase==LocoNetConnectionPhase.Connected&&role==LocoNetConnectionRole.FeedbackOnly||phase==LocoNetConnectionPhase.Connected&&expanded is LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly;
        // The roster answers for the sensor view, so it goes dark with it.
        var rosterLive=roster&&input is not null&&feedback.IsCurrent(input.Input,input.Epoch);
        // Held slots come from this instance's own acquisitions and are ordered by address. Lost
        // locomotives are listed even when the roster is dark.
        var acquired=rosterLive?acquiredLocomotives.Values.Select(value=>value.Identity).OrderBy(value=>value.Address).ToImmutableArray():[];
        return new(ConnectionId,ConnectionEpoch,phase,expanded,reason,written,reports,pulses.Count,failedOffs,transportReleased,turnoutReports,power)
        {TrackPowerStoppedByAnotherDevice=power is null?null:stoppedByAnotherDevice,LocomotiveSlots=rosterLive&&locomotives is not null?locomotives.Snapshot():[],AcquiredLocomotiveSlots=acquired,LostLocomotives=lostLocomotives.Values.OrderBy(value=>value.Address).ToImmutableArray(),PendingLocomotiveOperations=locomotiveCommands.Count+(activeLocomotive is null?0:1),
        InterrogatedAtUtc=interrogatedAtUtc,Interrogations=interrogations,InterrogationReports=interrogateReports,
        SwitchRequestRefusals=switchRefusals,SwitchRequestResends=switchResends,SwitchRequestsRefused=switchesRefused,SwitchRequestOutstanding=switchInFlight is not null};
    }

    /// <summary>
    /// Returns null unless a command-station connection is connected and past the exchange with an
    /// input tenure, and any given address is within 1 to 2048. A supplied fence is reused only if
    /// the authority still calls it current; otherwise a fresh capture is made.
    /// </summary>
    public LocoNetTurnoutFence?CaptureTurnoutFence(HardwareCommandFence?admitted=null,int? address=null)
    {
        lock(gate)
        {
            if(phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation||expanded is not(LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly)||input is null||address is{}number&&number is < 1 or > 2048)return null;
            var authorityFence=admitted??authority.Capture();
            return authorityFence is not null&&authority.IsCurrent(authorityFence)?new LocoNetTurnoutFence(this,authorityFence,input.Epoch):null;
        }
    }

    /// <summary>
    /// Target and reserved-address checks run before the lock. Under the lock, only the fence's
    /// source and the connection state are checked; authority, tenure and epoch are rechecked when
    /// Execute runs. RunContinuationsAsynchronously keeps completions set under gate from running
    /// the caller's continuation inline.
    /// </summary>
    public Task<LocoNetPulseDispatch>SetTurnoutAsync(int address,TurnoutPosition position,LocoNetTurnoutFence fence,CancellationToken cancellationToken=default,PoweredTurnoutCommand?device=null,TurnoutOutputSettings?settings=null)
    {
        if(address is<1or>2048||position is not(TurnoutPosition.Normal or TurnoutPosition.Reverse))return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        if(LocoNetSwitchRequestPacing.NeverRepeated(address))return Task.FromResult(LocoNetPulseDispatch.Refuse(TurnoutAddressReserved));
        lock(gate)
        {
            if(!ReferenceEquals(fence.Source,this))return Task.FromResult(LocoNetPulseDispatch.Refuse("connection_tenure_mismatch"));
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation)return Task.FromResult(LocoNetPulseDispatch.Refuse("connection_not_actuating"));
            var command=new LocoNetTurnoutIntent(address,position,fence,cancellationToken,new(TaskCreationOptions.RunContinuationsAsynchronously),device){AdmittedAt=clock.GetTimestamp(),Settings=settings};
            // A full channel refuses at once; a successful write counts toward
            // admittedAccessoryWork until the intent settles.
            if(!commands.Writer.TryWrite(command))command.Completion.SetResult(LocoNetPulseDispatch.Refuse("hardware_command_queue_full"));
            else admittedAccessoryWork++;
            return command.Completion.Task;
        }
    }

    /// <summary>
    /// Needs at least one feedback reading. The position comes from the powered device when given,
    /// otherwise from the first reading, and the packet travels as Extended so Execute sends it as
    /// an immediate packet.
    /// </summary>
    public Task<LocoNetPulseDispatch>SetExtendedAccessoryAsync(int address,NmraExtendedAccessory packet,IReadOnlyList<(TurnoutFeedbackAddress Address,TurnoutPosition Position)>readings,LocoNetTurnoutFence fence,CancellationToken cancellationToken=default,PoweredTurnoutCommand?device=null)
    {
        if(address is<1or>2048||readings.Count==0)return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        lock(gate)
        {
            if(!ReferenceEquals(fence.Source,this))return Task.FromResult(LocoNetPulseDispatch.Refuse("connection_tenure_mismatch"));
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation)return Task.FromResult(LocoNetPulseDispatch.Refuse("connection_not_actuating"));
            var command=new LocoNetTurnoutIntent(address,device?.Position??readings[0].Position,fence,cancellationToken,new(TaskCreationOptions.RunContinuationsAsynchronously),device){Extended=packet,Readings=readings,AdmittedAt=clock.GetTimestamp()};
            if(!commands.Writer.TryWrite(command))command.Completion.SetResult(LocoNetPulseDispatch.Refuse("hardware_command_queue_full"));else admittedAccessoryWork++;
            return command.Completion.Task;
        }
    }
    // Runs the connection once: the sensor input tenure and slot receiver are opened, the mode set
    // goes out (it puts a PR3 or PR4 in LocoNet mode; other interfaces pass it on and devices
    // ignore it), and the read, write and maintenance workers run until the connection ends. A
    // feedback-only connection is connected at once; a command station stays Connecting until the
    // verification and capability exchange that maintenance starts has answered.
    public async Task<LocoNetConnectionSnapshot>RunAsync(CancellationToken cancellationToken=default)
    {
        // A second call throws, even after the first run has ended.
        if(Interlocked.Exchange(ref started,1)!=0)throw new InvalidOperationException("LocoNet connection has already been started.");
        // Outside cancellation becomes a Close, so the loops end through Finish rather than by an
        // exception in each loop.
        using var registration=cancellationToken.Register(()=>Close("connection_cancelled"));
        try
        {
            lock(gate)
            {
                // A connection closed before it ran has nothing left to start.
                if(Terminal)return Snapshot();
                phase=LocoNetConnectionPhase.Opening;
                input=feedback.OpenInput(ConnectionId);
                locomotives=new LocoNetSlotReceiver(ConnectionEpoch,input.Epoch,LocalThrottleId);
                // The mode set goes out under gate before any loop runs. A refused write faults
                // the connection with nothing else started.
                var mode=WritePacket(ModeSet);
                if(!mode.Accepted){Trace("mode set write refused reason="+mode.Reason);Fault("transport_write_failed");return Snapshot();}
                startedAt=Now();
                if(role==LocoNetConnectionRole.FeedbackOnly)
                {
                    phase=LocoNetConnectionPhase.Connected;
                    Trace("connected role=feedback-only");
                    ready.TrySetResult(Snapshot());
                }
                else
                {
                    phase=LocoNetConnectionPhase.Connecting;
                    Trace("connecting role=command-station");
                }
            }
            // Each loop returns or throws once Finish cancels lifetime, so WhenAll completes only
            // after the connection is terminal.
            await Task.WhenAll(ReadLoop(),WriteLoop(),MaintenanceLoop()).ConfigureAwait(false);
        }
        catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){lock(gate)Finish(LocoNetConnectionPhase.Closed,"connection_cancelled");}
        catch(Exception){lock(gate)Fault("connection_runtime_failed");}
        return Snapshot();
    }

    // One receive at a time. Its start is recorded before it is issued, so ReadThrough can tell
    // whether a read began after an echo; every frame of one read shares that read's receipt and
    // start time, and the start counts as processed only after all its frames were handled.
    private async Task ReadLoop()
    {
        // The decoder keeps partial frames between reads, so a frame split across two receives is
        // still delivered whole.
        var decoder=new LocoNetFrameDecoder();
        var buffer=new byte[512];
        long readSequence=0;
        try
        {
            while(!lifetime.IsCancellationRequested)
            {
                Task<int>receive;
                lock(gate)
                {
                    if(Terminal)return;
                    receiveStartedAt=Now();
                    receive=transport.ReceiveAsync(buffer,lifetime.Token).AsTask();
                    pendingReceive=receive;
                }
                var count=await receive.ConfigureAwait(false);
                // ReceivedSeam, when set, is awaited with the byte count after the receive and
                // before gate is taken.
                if(ReceivedSeam is{}seam)await seam(count).ConfigureAwait(false);
                lock(gate)
                {
                    pendingReceive=null;
                    if(Terminal)return;
                    // Zero bytes means the transport closed its side.
                    if(count==0){Fault("transport_closed");return;}
                    // Every frame of one read shares one receipt. The checked increment throws on
                    // overflow, and the catch below turns that into a read failure.
                    if(input is null||feedback.CreateTransportReceipt(input,checked(++readSequence))is not{}receipt){Fault("sensor_input_tenure_lost");return;}
                    processingReadStartedAt=receiveStartedAt;
                    foreach(var frame in decoder.Push(buffer.AsSpan(0,count)))
                    {
                        Receive(frame,receipt);
                        if(Terminal)return;
                    }
                    processedReadStartedAt=receiveStartedAt;
                }
            }
        }
        catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
        catch(Exception e)
        {
            lock(gate)
            {
                if(!Terminal)Trace($"transport read failed: {e.GetType().Name}");
                Fault("transport_read_failed");
            }
        }
    }

    /// <summary>
    /// Woken by channel data. Under gate it pumps the lane; if items remain, because the lane is
    /// busy or tokens are short, it waits for laneProgress. The task is captured under gate, so a
    /// signal sent after the lock is released still completes the task being awaited.
    /// </summary>
    private async Task WriteLoop()
    {
        try
        {
            while(await commands.Reader.WaitToReadAsync(lifetime.Token).ConfigureAwait(false))
            {
                Task pause;
                lock(gate)
                {
                    if(Terminal)break;
                    PumpSwitchRequests(Now());
                    // Nothing left to peek means the pump took everything, so the loop goes back
                    // to waiting on the channel.
                    if(!commands.Reader.TryPeek(out _))continue;
                    pause=laneProgress.Task;
                }
                await pause.WaitAsync(lifetime.Token).ConfigureAwait(false);
            }
        }catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}catch{lock(gate)Fault("output_worker_failed");throw;}
    }

    /// <summary>
    /// Executes one turnout intent through AdmitTurnoutWrite, passing the bytes to write and a
    /// prelude of connection checks. An uncertain write faults the connection. The result pairs the
    /// ON outcome with the OFF task when an OFF is scheduled.
    /// </summary>
    private LocoNetPulseDispatch Execute(LocoNetTurnoutIntent command)
    {
        LocoNetPendingPulseOff? off=null;
        var enteredWrite=false;
        var tenures=writtenTenures=new LocoNetWriteTenures();
        try
        {
            var now=Now();
            var immediate=AdmitTurnoutWrite(command,tenures,resend:false,()=>
            {
                var extended=command.Extended;
                if(extended is not null)
                {
                    enteredWrite=true;
                    return WritePacket(LocoNetPackets.ImmediatePacket(extended.Packet,3));
                }
                // The OFF record is added and registered as writtenSwitchOn before the ON is
                // written. If the ON write then fails or is uncertain, HoldTurnout still arms this
                // record so an OFF follows.
                if(OffAfter(command)is{}brief)
                {
                    off=new(LocoNetPackets.Turnout(command.Address,command.Position,false),now,new(TaskCreationOptions.RunContinuationsAsynchronously),null,false,brief);
                    pulses.Add(off);
                    writtenSwitchOn=off.Completion;
                }
                enteredWrite=true;
                return WritePacket(LocoNetPackets.Turnout(command.Address,command.Position,true));
            },()=>command.Cancellation.IsCancellationRequested?HardwareWriteResult.Refuse("hardware_command_cancelled"):phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation||input is null?HardwareWriteResult.Refuse("connection_not_actuating"):!ReferenceEquals(command.Fence.Source,this)||command.Fence.InputEpoch!=input.Epoch?HardwareWriteResult.Refuse("connection_tenure_mismatch"):dialogue is not null?HardwareWriteResult.Refuse(ReplyLaneBusy):pulses.Count>=MaximumPendingPulses?HardwareWriteResult.Refuse("turnout_pulse_capacity"):Terminal?HardwareWriteResult.Refuse("connection_not_actuating"):null);
            if(immediate.EffectUncertain)Fault("transport_write_failed");
            else if(immediate.Reason=="sensor_input_tenure_lost")Fault(immediate.Reason);
            return new(immediate,off?.Completion.Task);
        }
        catch
        {
            Fault("output_worker_failed");
            return new(new(false,"output_worker_failed",enteredWrite),off?.Completion.Task);
        }
    }
    // Commits a policy-current write into the shared replay-and-lane pipeline. Caller holds `gate`.
    private HardwareWriteResult AdmitTurnoutWrite(LocoNetTurnoutIntent command,LocoNetWriteTenures tenures,bool resend,Func<HardwareWriteResult>bytes,Func<HardwareWriteResult>?prelude=null)
    {
        var device=command.Device;
        // Without a powered device the write goes straight to the current-input checks. With one,
        // the device source decides while its dispatch is still current, and only the ON result is
        // kept.
        if(device is null)return AdmitCurrent();
        return device.Source.DispatchWhileCurrent(device,ConnectionId,command.Address,command.Position,()=>new(AdmitCurrent(),null)).PulseOn;
        HardwareWriteResult AdmitCurrent()
        {
            var preludeRefusal=prelude?.Invoke();
            if(preludeRefusal is not null)return preludeRefusal;
            var current=input;
            if(current is null)return HardwareWriteResult.Refuse("connection_not_actuating");
            // A resend for a device-reset turnout skips authority.WriteTurnout and instead needs
            // DeviceResetPowerCurrent. Any other write is gated by the authority fence for this
            // address and position.
            if(resend&&command.Fence.Authority.DeviceResetTurnout is not null)return DeviceResetPowerCurrent?WriteRoute(current):HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            return authority.WriteTurnout(command.Fence.Authority,ConnectionId,current.Epoch,command.Address,command.Position,()=>WriteRoute(current));
        }
        HardwareWriteResult WriteRoute(SensorInputTenure current)
        {
            var route=command.Device?.Route;
            return route is null?WriteCommand(current):route.Source.WriteWhileRouteClear(route,current,()=>WriteCommand(current));
        }
        HardwareWriteResult WriteCommand(SensorInputTenure current)
        {
            var cancellation=command.Cancellation;
            if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if(Terminal)return HardwareWriteResult.Refuse("connection_not_actuating");
            var positive=NativePositiveRefusal(command.Fence.Authority);
            if(positive is not null)return HardwareWriteResult.Refuse(positive);
            if(command.Fence.Authority.DeviceResetTurnout is not null&&!DeviceResetPowerCurrent)return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            var attempt=command.Device?.Route?.OperatingAdmission?.Attempt;
            if(attempt is not null&&!attempt.IsValid)return HardwareWriteResult.Refuse("route_operating_attempt_stale");
            // Tenures are entered on the first write only. Resends reuse them because the same
            // LocoNetWriteTenures object is passed back in.
            if(!tenures.Entered)
            {
                var refusal=EnterTenures(command,tenures);
                if(refusal is not null)return HardwareWriteResult.Refuse(refusal);
            }
            // A plain turnout writes one native feedback address. An extended accessory writes
            // every reading supplied with the intent, each settled later by the station's answer.
            if(command.Extended is null)return feedback.WriteTurnoutWhileCurrent(current,TurnoutFeedbackAddress.Native(ConnectionId,command.Address),command.Position,TurnoutWriteAcceptance.StationAnswers,Write);
            return feedback.WriteTurnoutsWhileCurrent(current,command.Readings,TurnoutWriteAcceptance.StationAnswers,Write);
        }
        HardwareWriteResult Write()
        {
            if(command.Cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if(Terminal)return HardwareWriteResult.Refuse("connection_not_actuating");
            var route=command.Device?.Route;
            return route is null?Send():route.Source.WriteDispatcherTurnoutWhileCurrent(route,Send);
        }
        HardwareWriteResult Send()
        {
            var stopAndReverse=command.Device?.Route?.OperatingAdmission;
            // A stop-and-reverse admission can still refuse at the last moment, checked against
            // the current UTC time just before the bytes go out.
            if(stopAndReverse is not null){var refusal=stopAndReverse.RefuseFinalOn(DateTimeOffset.UtcNow);if(refusal is not null)return HardwareWriteResult.Refuse(refusal);}
            var direct=command.Device?.Direct;
            return direct is null?bytes():direct.WriteWhilePolicyCurrent(bytes);
        }
    }

    // Entered in order: hosted grant, source tenure, then the direct route reservation.
    private static string? EnterTenures(LocoNetTurnoutIntent command,LocoNetWriteTenures tenures)
    {
        var direct=command.Device?.Direct;
        if(direct is not null)
        {
            var hosted=direct.HostedGrant;
            if(hosted is not null)
            {
                tenures.Grant=hosted.TryEnter(direct);
                if(tenures.Grant is null)return "hosted_turnout_grant_stale";
            }
            tenures.Source=direct.Source.TryEnter(direct.Tenure);
            if(tenures.Source is null){tenures.Release();return "turnout_source_tenure_stale";}
            tenures.Route=direct.Routes.TryReserveDirectPoint(direct,out var routeReason);
            if(tenures.Route is null){tenures.Release();return routeReason??"turnout_direct_route_changed";}
        }
        else
        {
            var halt=command.Device?.Route?.OperatingAdmission;
            if(halt is not null){tenures.Source=halt.Source.TryEnter(halt.SourceTenure);if(tenures.Source is null)return "turnout_source_tenure_stale";}
        }
        tenures.Entered=true;
        return null;
    }
    /// <summary>
    /// When set, ReadLoop awaits it with each receive's byte count before handling the bytes.
    /// </summary>
    internal Func<int,Task>?ReceivedSeam{get;set;}

    /// <summary>
    /// Ticks every 10 ms until lifetime is cancelled. An exception other than that cancellation
    /// faults the connection and is rethrown to RunAsync.
    /// </summary>
    private async Task MaintenanceLoop()
    {
        using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while(await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))Maintain();
        }
        catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
        catch{lock(gate)Fault("maintenance_worker_failed");throw;}
    }
    internal void Maintain()
    {
        lock(gate)
        {
            // Nothing is maintained before RunAsync has written the mode set.
            if(Terminal||phase==LocoNetConnectionPhase.Opening)return;
            MaintainAt(Now());
        }
    }
    /// <summary>
    /// Faults first if the input tenure is no longer current. A connecting command station writes
    /// Verify once 200 ms have passed and faults at 5 s. An open dialogue faults after 5 s idle or
    /// 30 s overall. Receive passes advanceRamps false so ramps step only on maintenance ticks.
    /// </summary>
    private void MaintainAt(long now,bool advanceRamps=true)
    {
        if(input is null||!feedback.IsCurrent(input.Input,input.Epoch)){Fault("sensor_input_tenure_lost");return;}
        PumpSwitchRequests(now);
        if(Terminal)return;
        if(phase==LocoNetConnectionPhase.Connecting&&role==LocoNetConnectionRole.CommandStation)
        {
            if(Elapsed(startedAt,now)>=TimeSpan.FromSeconds(5)){Fault("handshake_timeout");return;}
            if(dialogue is null&&Elapsed(startedAt,now)>=TimeSpan.FromMilliseconds(200))StartDialogue(Verify,now);
        }
        if(dialogue is not null&&(Elapsed(dialogueIdle,now)>=TimeSpan.FromSeconds(5)||Elapsed(dialogueStarted,now)>=TimeSpan.FromSeconds(30)))Fault("follow_on_timeout");
        MaintainLocomotives();
        if(Terminal)return;
        RefreshPurgeWindow(now);
        if(advanceRamps)AdvanceTakeoverRamps(now);
        StartPendingOwnershipRead();
    }
    private void Receive(byte[]packet,SensorTransportReceipt receipt)
    {
        var now=Now();
        if(Terminal)return;
        // The inventory tap sees every frame first, including ones that later end in a fault.
        TapInventory(packet);
        ObserveForeignSwitchRequest(packet,now);
        if(Terminal)return;
        ObserveSwitchEcho(packet,now);
        // A switch refusal and an immediate-packet answer are told apart by
        // LocoNetSwitchRequestPacing, and only one of them is handled per frame.
        if(LocoNetSwitchRequestPacing.IsRefusal(packet))ObserveSwitchRefusal(now);
        else if(LocoNetSwitchRequestPacing.ImmediateAnswer(packet)is{}answer)ObserveImmediateAnswer(answer,now);
        if(!tracedFirstAnswer)
        {
            tracedFirstAnswer=true;
            Trace($"first answer opcode=0x{packet[0]:X2} length={packet.Length}");
        }
        // Consumes a matching record of a power frame this process wrote, so that echo is not
        // treated as another device's command below.
        var ownEcho=packet.Length==2&&(packet[0]is 0x82 or 0x83 or 0x85)&&ConsumeOwnPowerEcho(packet[0],now);
        // Only this exact two-byte 0x85 frame, echoed or sent by another device, marks every held
        // slot as stopped by a stop of everything. While a takeover is pending it also bumps the
        // global stop epoch, retires motion and mirrors the stop locally.
        if(packet.Length==2&&packet[0]==0x85&&packet[1]==0x7A)
        {
            foreach(var owned in acquiredLocomotives.Values)owned.Commanded.StoppedEverything();
            if(HasPendingTakeover)
            {
                globalStopEpoch++;
                RetireStoppedMotion(null);
                CommandStopOfEverything();
            }
        }
        MaintainAt(now,advanceRamps:false);
        if(Terminal)return;
        if(role==LocoNetConnectionRole.CommandStation&&LocoNetTrackPowerReport.TryDecode(packet,out var power))
        {
            // Only two-byte power frames can be attributed to another device; other power report
            // forms update state without that flag.
            var byAnotherDevice=packet.Length==2&&!ownEcho;
            trackPower=new(ConnectionEpoch,input!.Epoch,++powerSequence,power.IsOn,now){Idle=power.Idle,ByAnotherDevice=byAnotherDevice};
            if(byAnotherDevice&&!power.IsOn)
            {
                stoppedByAnotherDevice=new(Guid.NewGuid(),power.Idle?"idle":"power_off");
                Trace("track power "+(power.Idle?"idle":"off")+" by another device");
            }
            if(tracedTrackPower!=power.IsOn)
            {
                tracedTrackPower=power.IsOn;
                Trace("track power "+(power.IsOn?"on":"off"));
            }
        }
        // A 0x81 frame only keeps an open dialogue's idle timer alive and goes no further.
        if(packet[0]==0x81)
        {
            if(dialogue is not null)dialogueIdle=now;
            return;
        }
        // The dialogue's own bytes coming back arm echo and restart the idle timer. A second
        // identical echo faults the connection.
        if(dialogue is not null&&packet.AsSpan().SequenceEqual(dialogue))
        {
            if(echo){Fault("duplicate_follow_on_echo");return;}
            echo=true;dialogueIdle=now;
            return;
        }
        // The sequence before this frame lets each observer below look only at observations this
        // frame produced.
        var previous=locomotives?.LastSequence??0;
        locomotives?.Receive(packet,now);
        ObserveTakeoverMotion(previous);
        // A 21-byte 0xEE frame that answers the active slot dialogue is not attributed to a
        // foreign writer.
        if(packet[0]==0xEE&&TryMatchActiveSlotReply(packet,previous,out var matched))locomotives!.SuppressWriterAttribution(matched!.Slot.SlotNumber,matched.Sequence);
        DecideForeignMotion(previous);
        RefreshAcquiredLocomotives();
        // A frame consumed by the locomotive dialogue ends handling here, after the queue has had
        // a chance to start its next operation.
        if(HandleLocomotiveReply(packet,previous)){MaintainLocomotives();return;}
        HandleInventoryReadReply(packet);
        if(ownershipRead is not null&&echo&&dialogue==ownershipRead.Request)HandleOwnershipReadReply(packet,previous);
        else if(dialogue is not null&&echo)
        {
            // A four-byte 0xB4 whose second byte is the dialogue opcode with its top bit cleared,
            // or zero, declines the request. For example, dialogue opcode 0xBB matches 0x3B. A
            // declined Verify faults the connection; a declined Probe means legacy slots only.
            if(packet[0]==0xB4&&packet.Length==4&&(packet[1]==(dialogue[0]&0x7F)||packet[1]==0))
            {
                if(dialogue==Verify){Fault("connection_verification_denied");return;}
                dialogue=null;
                expanded=LocoNetExpandedSupport.LegacyOnly;
                Trace("slot support legacy");
                Interrogate(now,"connect");
                ready.TrySetResult(Snapshot());
                return;
            }
            // A 14-byte 0xE7 frame for slot 0 answers Verify. The connection becomes Connected and
            // the expanded Probe goes out next; the ready result waits for its answer.
            if(dialogue==Verify&&packet.Length==14&&packet[0]==0xE7&&packet[1]==14&&packet[2]==0)
            {
                dialogue=null;
                phase=LocoNetConnectionPhase.Connected;
                Trace($"phase Connected: correlated system-slot response opcode=0x{packet[0]:X2} length={packet.Length}");
                StartDialogue(Probe,now);
                return;
            }
            // A 21-byte 0xE6 frame for slot 1 answering the Probe means expanded slots are
            // supported. Like the legacy outcome, it starts an interrogate sweep and completes the
            // ready result.
            if(dialogue==Probe&&packet.Length==21&&packet[0]==0xE6&&packet[1]==21&&packet[2]==0&&packet[3]==1)
            {
                dialogue=null;
                expanded=LocoNetExpandedSupport.Expanded;
                Trace("slot support expanded");
                Interrogate(now,"connect");
                ready.TrySetResult(Snapshot());
                return;
            }
            if(dialogue==Probe&&packet.Length==14&&packet[0]==0xE7&&packet[1]==14&&packet[2]==1)
            {
                dialogue=null;
                expanded=LocoNetExpandedSupport.LegacyOnly;
                Trace("slot support legacy: correlated legacy slot response");
                Interrogate(now,"connect");
                ready.TrySetResult(Snapshot());
                return;
            }
        }
        ConsiderOwnershipRead(packet);
        // Sensor and turnout reports go to feedback under this read's receipt. A refusal there
        // means the tenure was lost, and the connection faults. Reports arriving within the settle
        // window of the latest sweep are counted as interrogate answers.
        if(LocoNetSensorReport.TryDecode(packet,out var sensor))
        {
            if(input is null||!feedback.Report(input,sensor.Address,sensor.Active,receipt)){Fault("sensor_input_tenure_lost");return;}
            reports++;
            ObserveInterrogateAnswer(now);
            learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Sensor,sensor.Address.ToString(),0.75,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnEvidence.Sensor(sensor.Active));
        }
        if(LocoNetTurnoutReport.TryDecode(packet,out var turnout))
        {
            if(input is null||!feedback.ReportTurnout(input,TurnoutFeedbackAddress.Native(ConnectionId,turnout.Address),turnout.Position,TurnoutReportKind.OutputEcho)){Fault("sensor_input_tenure_lost");return;}
            turnoutReports++;
            ObserveInterrogateAnswer(now);
            learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Turnout,turnout.Address.ToString(),0.8,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnEvidence.Turnout(turnout.Position==TurnoutPosition.Reverse));
        }
        if(learn is not null&&LocoNetTransponderReport.TryDecode(packet,out var transponder))
            learn.Observe(ConnectionId,HardwareLearnCandidateKind.Locomotive,transponder.LocomotiveAddress.ToString(),0.95,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnEvidence.Transponder(transponder.Entering,transponder.ZoneAddress));
        // Only observations this frame added are offered to the learn relay.
        if(learn is not null&&locomotives is{}receiver&&receiver.LastSequence>previous)
            foreach(var observed in receiver.Since(previous))ObserveLearnLocomotive(observed);
        MaintainLocomotives();
    }
    /// <summary>
    /// Reports throttle speed or direction when the observation carries them. A function is
    /// reported only when its bit changed since the last observation of the same slot and address
    /// and is known in both. Example: last states 0b101 known 0b111, now 0b001 known 0b011, so
    /// changed is 0b100 &amp; 0b111 &amp; 0b011 = 0 and nothing is reported.
    /// </summary>
    private void ObserveLearnLocomotive(LocoNetSlotObservation? observed)
    {
        if(observed is null||learn is null)return;
        var address=observed.Slot.Address;
        if(address<=0)return;
        if(observed.Motion is{}motion&&(observed.ReportsSpeed||observed.ReportsDirection))
            learn.Observe(ConnectionId,HardwareLearnCandidateKind.Locomotive,address.ToString(),0.65,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnEvidence.Throttle(motion.Speed128,motion.Forward,observed.CabId,observed.Slot.SlotStatus));
        var states=observed.Slot.FunctionStates;
        var known=observed.Slot.FunctionKnownMask;
        if(learnFunctions.TryGetValue(observed.Slot.SlotNumber,out var last)&&last.Address==address)
        {
            var changed=(last.States^states)&last.Known&known;
            for(var function=0;function<=28&&changed!=0;function++)
            {
                var bit=1u<<function;
                if((changed&bit)==0)continue;
                changed&=~bit;
                learn.Observe(ConnectionId,HardwareLearnCandidateKind.Locomotive,address.ToString(),0.65,RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnEvidence.Function(function,(states&bit)!=0,observed.CabId));
            }
        }
        if(learnFunctions.Count>=1024)learnFunctions.Clear();
        learnFunctions[observed.Slot.SlotNumber]=(address,states,known);
    }
    /// <summary>
    /// Opens the dialogue before writing, so WritePacket lets this packet through. A refused write
    /// faults the connection and leaves the dialogue set; Finish clears it.
    /// </summary>
    private void StartDialogue(byte[]packet,long now)
    {
        dialogue=packet;echo=false;dialogueStarted=dialogueIdle=now;
        var description=packet==Verify?"command-station verification request slot 0":packet==Probe?"expanded numbered-slot capability probe":null;
        if(!WritePacket(packet).Accepted)
        {
            if(description is not null)Trace(description+" write refused");
            Fault("transport_write_failed");
            return;
        }
        if(description is not null)Trace($"wrote {description} opcode=0x{packet[0]:X2} length={packet.Length}");
    }
    /// <summary>
    /// While a dialogue is open, only the dialogue's own packet and safety packets pass. A safety
    /// packet other than a switch OFF also cancels the locomotive dialogue and any ownership read,
    /// because their replies could no longer be trusted to match.
    /// </summary>
    private HardwareWriteResult WritePacket(byte[]packet)
    {
        if(dialogue is not null&&packet!=dialogue)
        {
            if(!IsNativeSafetyPacket(packet))return HardwareWriteResult.Refuse(ReplyLaneBusy);
            if(!IsAccessoryOffEdge(packet))PreemptLocomotiveDialogueForSafety();
        }
        nativeWriteDepth++;
        try
        {
            // A partial send leaves the effect unknown, so it is reported as uncertain rather than
            // refused.
            if(transport.Send(packet)!=packet.Length)return new(false,"transport_write_incomplete",true);
            written++;
            // Power frames written are remembered so their echoes are not taken as another
            // device's command.
            if(packet.Length==2&&(packet[0]is 0x82 or 0x83 or 0x85))RecordOwnPowerFrame(packet[0]);
            return new(true,null,false);
        }
        catch(Exception e)
        {
            Trace($"transport write failed opcode=0x{packet[0]:X2}: {e.GetType().Name}: {RuntimeTrace.Bounded(e.Message)}");
            return new(false,"transport_write_failed",true);
        }
        finally{nativeWriteDepth--;}
    }
    /// <summary>
    /// Called from Finish. Every pending OFF is written at once, armed or not and due or not, its
    /// tenures are released and its completion is set. Each failed write is counted in failedOffs.
    /// </summary>
    private void FlushOffs()
    {
        while(pulses.Count>0)
        {
            var off=pulses[0];
            pulses.RemoveAt(0);
            var result=WritePacket(off.Packet);
            off.Tenures?.Release();
            off.Completion.TrySetResult(result);
            if(!result.Accepted)failedOffs++;
        }
    }

    private bool HasPendingTakeover=>takeoverRamps.Count>0||activeLocomotive is{Takeover:true}||locomotiveCommands.Any(command=>command.Takeover);
    /// <summary>
    /// Draws 1 to 16383 and forces the low seven bits to be nonzero. For example, 256 has low bits
    /// 0 and becomes 257, while 300 is kept.
    /// </summary>
    private static int CreateLocalThrottleId()
    {
        var id=RandomNumberGenerator.GetInt32(1,16384);
        return (id&0x7F)!=0?id:id|1;
    }
    /// <summary>
    /// The command-station gate for locomotive work, track power and signal fences. It requires
    /// connected, past the capability exchange, and a current input tenure.
    /// </summary>
    private bool LocomotiveReady=>phase==LocoNetConnectionPhase.Connected&&role==LocoNetConnectionRole.CommandStation&&expanded is LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly&&input is not null&&feedback.IsCurrent(input.Input,input.Epoch);
    /// <summary>
    /// The fence carries a contention check for single addresses. A supplied fence is used only
    /// while the authority still calls it current.
    /// </summary>
    public LocoNetLocomotiveFence?CaptureLocomotiveFence(HardwareCommandFence?admitted=null)
    {
        lock(gate)
        {
            if(!LocomotiveReady)return null;
            var captured=admitted??authority.Capture();
            return captured is not null&&authority.IsCurrent(captured)?new LocoNetLocomotiveFence(this,captured,input!.Epoch,address=>authority.ContendedAddress(ConnectionId,address)):null;
        }
    }
    /// <summary>
    /// The safety fence needs no authority fence. A null address asks for contention on the whole
    /// connection, used for stop-everything and power off.
    /// </summary>
    public LocoNetLocomotiveSafetyFence?CaptureLocomotiveSafetyFence(bool explicitHumanStop=false)
    {
        lock(gate)
        {
            return LocomotiveReady?new LocoNetLocomotiveSafetyFence(this,input!.Epoch,address=>address is{}number?authority.ContendedAddress(ConnectionId,number):authority.ContendedConnection(ConnectionId),explicitHumanStop):null;
        }
    }
    public Task<LocoNetLocomotiveDispatch>SetSpeedAsync(int address,int speed,bool forward,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)=>QueueLocomotive(false,address,speed,forward,fence,cancellation);
    public Task<LocoNetLocomotiveDispatch>SetFunctionAsync(int address,int function,bool on,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)=>QueueLocomotive(true,address,function,on,fence,cancellation);
    /// <summary>
    /// Refused while a ramp already runs for the address. The takeover is queued as a zero-speed
    /// operation flagged Takeover, and its address is recorded as possibly holding commanded
    /// motion.
    /// </summary>
    public Task<LocoNetTakeoverResult>TakeoverAsync(int address,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)
    {
        LocoNetLocomotiveOperation command;
        lock(gate)
        {
            var failure=!LocoNetSlotReceiver.IsLocoAddress(address)?"invalid_locomotive_address":!LocomotiveReady?"connection_not_actuating":fence is null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch?"connection_tenure_mismatch":cancellation.IsCancellationRequested?"hardware_command_cancelled":!authority.IsCurrent(fence.Authority)?"hardware_authority_stale":takeoverRamps.ContainsKey(address)?"decoder_takeover_pending":locomotiveCommands.Count+(activeLocomotive is null?0:1)>=MaximumQueuedCommands?"hardware_command_queue_full":null;
            if(failure is not null)return Task.FromResult(LocoNetTakeoverResult.Refuse(failure,false));
            command=new(false,address,0,true,fence,cancellation,globalStopEpoch,addressStopEpochs.GetValueOrDefault(address)){Takeover=true};
            commandedMotionAddresses.Add(address);
            locomotiveCommands.Enqueue(command);
            MaintainLocomotives();
        }
        return TakeoverResultAsync(command);
    }
    /// <summary>
    /// The expanded flag is reported only for an accepted takeover. The previous controller, the
    /// observed speed and the number of ramp writes are filled in during the dialogue and the ramp.
    /// </summary>
    internal static async Task<LocoNetTakeoverResult>TakeoverResultAsync(LocoNetLocomotiveOperation command)
    {
        var dispatch=await command.Completion.Task.ConfigureAwait(false);
        return new LocoNetTakeoverResult(dispatch.Result,dispatch.Result.Accepted&&command.ExpandedAcquisition,command.SlotNumber,command.PreviousControllerId,command.ObservedSpeed128,command.RampWrites);
    }
    // ---- locomotive control dialogues ----
    // address, speed on the 128-step scale, forward; or address, function 0-28, on.
    private Task<LocoNetLocomotiveDispatch>QueueLocomotive(bool function,int address,int value,bool flag,LocoNetLocomotiveFence fence,CancellationToken cancellation)
    {
        lock(gate)
        {
            // Speed must be 0 to 128 and a function 0 to 28. These are checked before any
            // connection state.
            string? failure=!LocoNetSlotReceiver.IsLocoAddress(address)?"invalid_locomotive_address":value<0||value>(function?28:128)?"invalid_locomotive_value":null;
            failure??=!LocomotiveReady?"connection_not_actuating":fence is null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch?"connection_tenure_mismatch":cancellation.IsCancellationRequested?"hardware_command_cancelled":!authority.IsCurrent(fence.Authority)?"hardware_authority_stale":locomotiveCommands.Count+(activeLocomotive is null?0:1)>=MaximumQueuedCommands?"hardware_command_queue_full":null;
            if(failure is not null)return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(failure));
            // A stop is written at once while a takeover is pending.
            if(!function&&value<=1&&HasPendingTakeover)return Task.FromResult(StopDuringTakeover(address,value));
            var command=new LocoNetLocomotiveOperation(function,address,value,flag,fence,cancellation,globalStopEpoch,addressStopEpochs.GetValueOrDefault(address));
            // Only motion commands mark the address as possibly holding commanded motion;
            // functions do not.
            if(!function)commandedMotionAddresses.Add(address);
            locomotiveCommands.Enqueue(command);
            MaintainLocomotives();
            return command.Completion.Task;
        }
    }
    /// <summary>
    /// Writes a stop directly while a takeover is pending, bypassing the queue. It needs a held
    /// slot with known motion, keeps the last direction, bumps the address stop epoch and retires
    /// faster queued motion before writing.
    /// </summary>
    private LocoNetLocomotiveDispatch StopDuringTakeover(int address,int speed)
    {
        RefreshAcquiredLocomotives();
        if(!acquiredLocomotives.TryGetValue(address,out var owned)||owned.State.LastKnownMotion is not{}motion)return LocoNetLocomotiveDispatch.Refuse("locomotive_slot_not_acquired");
        var fence=CaptureLocomotiveSafetyFence();
        if(fence is null)return LocoNetLocomotiveDispatch.Refuse("connection_tenure_mismatch");
        var failure=fence.Contended(address);
        if(failure is not null)return LocoNetLocomotiveDispatch.Refuse(failure);
        addressStopEpochs[address]=addressStopEpochs.GetValueOrDefault(address)+1;
        RetireStoppedMotion(address);
        return new(WriteSafety(fence,address,LocoNetLocomotivePackets.Speed(owned.State,speed,motion.Forward,LocalThrottleId),()=>
        {
            Command(owned,new(speed,motion.Forward));
            // The observation sequence is taken at the time of the write, so only later reports
            // count as confirming or contesting it.
            owned.MotionCommandSequence=locomotives?.LastSequence??0;
            owned.LastActivityTimestamp=lastClock;
        }),false,false);
    }
    public bool HasAcquiredMotion(int address)
    {
        lock(gate)
        {
            if(!LocoNetSlotReceiver.IsLocoAddress(address))return false;
            RefreshAcquiredLocomotives();
            return acquiredLocomotives.TryGetValue(address,out var owned)&&owned.State.LastKnownMotion is not null;
        }
    }
    // True once this instance commanded motion at this address, holds its slot, or lost it.
    public bool MayHoldCommandedMotion(int address)
    {
        lock(gate)
        {
            if(!LocoNetSlotReceiver.IsLocoAddress(address))return false;
            RefreshAcquiredLocomotives();
            return commandedMotionAddresses.Contains(address)||acquiredLocomotives.ContainsKey(address)||lostLocomotives.ContainsKey(address);
        }
    }
    /// <summary>
    /// Writes stop speed 1 in the slot's last direction. The epoch bump and retirement happen
    /// before the held-slot check, so queued motion for the address is retired even when no slot is
    /// held. The mirror is updated only if the same slot is still held after the write.
    /// </summary>
    public HardwareWriteResult EmergencyStop(int address,LocoNetLocomotiveSafetyFence fence)
    {
        lock(gate)
        {
            if(!LocoNetSlotReceiver.IsLocoAddress(address))return HardwareWriteResult.Refuse("invalid_locomotive_address");
            if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            var contention=fence.Contended(address);
            if(contention is not null)return HardwareWriteResult.Refuse(contention);
            addressStopEpochs[address]=addressStopEpochs.GetValueOrDefault(address)+1;
            RetireStoppedMotion(address);
            RefreshAcquiredLocomotives();
            if(!acquiredLocomotives.TryGetValue(address,out var owned)||owned.State.LastKnownMotion is null)
                return HardwareWriteResult.Refuse("locomotive_slot_not_acquired");
            return WriteSafety(fence,address,LocoNetLocomotivePackets.Speed(owned.State,1,owned.State.LastKnownMotion.Forward,LocalThrottleId),()=>{if(ReferenceEquals(acquiredLocomotives.GetValueOrDefault(address),owned)){Command(owned,new(1,owned.State.LastKnownMotion.Forward));owned.MotionCommandSequence=locomotives?.LastSequence??0;}});
        }
    }
    /// <summary>
    /// Bumps the global epoch so every queued motion and takeover is retired, then writes the 0x85
    /// frame and mirrors a stop on every held slot once it is accepted.
    /// </summary>
    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        lock(gate)
        {
            if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            var contention=fence.Contended(null);
            if(contention is not null)return HardwareWriteResult.Refuse(contention);
            globalStopEpoch++;
            RetireStoppedMotion(null);
            return WriteSafety(fence,null,LocoNetPackets.Complete([0x85]),CommandStopOfEverything);
        }
    }
    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence)=>fence is not null&&LocomotiveReady&&ReferenceEquals(fence.Source,this)&&fence.InputEpoch==input!.Epoch;
    /// <summary>
    /// The write runs only inside TryUseCurrentInput; if that never runs the callback, the initial
    /// tenure-lost refusal stands. After an accepted write the fence is checked again. If the fence
    /// has since failed, the result becomes uncertain, and an uncertain write faults the
    /// connection.
    /// </summary>
    private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence,int? address,byte[] packet,Action accepted)
    {
        var result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if(input is not null)
            feedback.TryUseCurrentInput(input,()=>
        {
            if(!SafetyCurrent(fence))return;
            var contention=fence.Contended(address);
            if(contention is not null){result=HardwareWriteResult.Refuse(contention);return;}
            result=WritePacket(packet);
            if(result.Accepted&&SafetyCurrent(fence)&&fence.Contended(address)is null)accepted();
            else if(result.Accepted)result=new(false,fence.Contended(address)??"connection_tenure_lost_after_write",true);
            if(!result.Accepted&&result.EffectUncertain)Fault("locomotive_stop_write_failed");
        });
        return result;
    }
    // Retires queued and active motion above stop speed, and takeovers, for one address or (null) for all.
    private void RetireStoppedMotion(int? address)
    {
        // Rotates the queue once, so the commands kept stay in their original order.
        var pending=locomotiveCommands.Count;
        for(var index=0;index<pending;index++)
        {
            var command=locomotiveCommands.Dequeue();
            if(Superseded(command))command.Completion.TrySetResult(LocoNetLocomotiveDispatch.Refuse("emergency_stop_superseded"));
            else locomotiveCommands.Enqueue(command);
        }
        // Motion above speed 1 and takeovers are retired for the address, or for all when null.
        // Functions and stops stay queued.
        if(activeLocomotive is{}active&&Superseded(active))DrainOrFinishLocomotive(active,"emergency_stop_superseded");
        foreach(var ramp in takeoverRamps.Values.Where(row=>address is not{}affected||row.Address==affected).ToArray())
            CompleteRamp(ramp,"emergency_stop_superseded",uncertain:false);
        bool Superseded(LocoNetLocomotiveOperation candidate)=>!candidate.IsFunction&&(candidate.Value>1||candidate.Takeover)&&(address is not{}affected||candidate.Address==affected);
    }
    private string?LocomotiveRefusal(LocoNetLocomotiveOperation command)
    {
        // Checked again before every write. The order decides which reason a caller sees:
        // connection, cancellation, contention, manual-lease track power and authorization, stop
        // epochs, authority, then loss of the acquired slot.
        if(!LocomotiveReady||!ReferenceEquals(command.Fence.Source,this)||command.Fence.InputEpoch!=input!.Epoch)return"connection_not_actuating";
        // A takeover past its address stage keeps running when its caller cancels.
        if(command.Cancellation.IsCancellationRequested&&(!command.Takeover||command.Stage==LocoNetCommandStage.Address))return"hardware_command_cancelled";
        // A decoder takeover writes to a contended address on purpose, so it is exempt from the contention check.
        if(!command.Takeover)
        {
            var contention=command.Fence.Contended(command.Address);
            if(contention is not null)return contention;
        }
        // A command under a native manual lease needs track power proven on by a report from this
        // connection and tenure. Admitted stops and takeovers are exempt.
        if(!command.AdmittedStop&&!command.Takeover&&command.Fence.Authority.NativeManualLease is not null)
        {
            var power=trackPower;
            if(power is null||!power.IsOn||power.Sequence<=0||power.ConnectionEpoch!=ConnectionEpoch||power.InputEpoch!=input!.Epoch)return"native_manual_track_power_not_on";
        }
        if(!command.AdmittedStop&&command.Fence.Authority.NativeManualLease is not null)
        {
            var refusal=HardwareCommandFence.ReadNativeManualAuthorization(command.Fence.Authority.NativeManualAuthorization);
            if(refusal is not null)return refusal;
        }
        // Motion above stop speed, and takeovers, admitted before a later stop are retired by it.
        if(!command.IsFunction&&(command.Value>1||command.Takeover)&&(command.GlobalStopEpoch!=globalStopEpoch||command.AddressStopEpoch!=addressStopEpochs.GetValueOrDefault(command.Address)))return"emergency_stop_superseded";
        if(!command.AdmittedStop&&!authority.IsCurrent(command.Fence.Authority))return"hardware_authority_stale";
        // An operation bound to an acquisition fails with the recorded loss reason once that slot
        // is no longer held under the same acquisition and slot number.
        if(command.AcquisitionId!=Guid.Empty&&CurrentOwned(command)is null)return LostReason(command.Address);
        return null;
    }
    /// <summary>
    /// Matches on address, acquisition id and slot number, so a re-acquisition of the same address
    /// does not serve an older operation.
    /// </summary>
    private LocoNetOwnedLocomotive?CurrentOwned(LocoNetLocomotiveOperation command)=>acquiredLocomotives.TryGetValue(command.Address,out var owned)&&owned.Identity.AcquisitionId==command.AcquisitionId&&owned.Identity.SlotNumber==command.SlotNumber?owned:null;
    /// <summary>
    /// First, every queued command that LocomotiveRefusal now rejects is failed, and the active one
    /// is drained or finished. Then, while the lane is idle, commands start one at a time. One on a
    /// held slot dispatches at once; a takeover, an unlink or an unheld address starts an address
    /// dialogue.
    /// </summary>
    private void MaintainLocomotives()
    {
        if(Terminal)return;
        RefreshAcquiredLocomotives();
        var queued=locomotiveCommands.Count;
        for(var index=0;index<queued;index++)
        {
            var command=locomotiveCommands.Dequeue();
            var reason=LocomotiveRefusal(command);
            if(reason is null)locomotiveCommands.Enqueue(command);
            else command.Completion.TrySetResult(LocoNetLocomotiveDispatch.Refuse(reason));
        }
        if(activeLocomotive is{DrainOnly:false}active&&LocomotiveRefusal(active)is{}activeRefusal)DrainOrFinishLocomotive(active,activeRefusal);
        // The loop runs at most MaximumQueuedCommands times and goes on only while each started
        // command has already finished synchronously. It stops as soon as a dialogue or ramp holds
        // the lane.
        for(var start=MaximumQueuedCommands;start>0&&nativeWriteDepth==0&&LocomotiveReady&&activeLocomotive is null&&dialogue is null&&takeoverRamps.Count==0&&locomotiveCommands.Count>0;start--)
        {
            var command=locomotiveCommands.Dequeue();
            activeLocomotive=command;
            if(LocomotiveRefusal(command) is{}failure)FinishLocomotive(command,failure);
            else if(!command.Takeover&&!command.Unlink&&acquiredLocomotives.TryGetValue(command.Address,out var owned))
            {
                command.SlotNumber=owned.Identity.SlotNumber;
                command.AcquisitionId=owned.Identity.AcquisitionId;
                DispatchLocomotive(command);
            }
            else
            {
                command.ExpandedAcquisition=expanded==LocoNetExpandedSupport.Expanded;
                StartLocomotiveDialogue(command,LocoNetCommandStage.Address,LocoNetLocomotivePackets.Address(command.Address,command.ExpandedAcquisition));
            }
        }
    }
    private string LostReason(int address)=>lostLocomotives.GetValueOrDefault(address)?.Reason??"locomotive_slot_authority_lost";
    /// <summary>
    /// At 64 entries, a new address evicts the key enumerated first. Re-recording a known address
    /// only replaces its entry.
    /// </summary>
    private void RecordLostLocomotive(int address,int slot,string reason)
    {
        if(!lostLocomotives.ContainsKey(address)&&lostLocomotives.Count>=MaximumLostLocomotives)lostLocomotives.Remove(lostLocomotives.Keys.First());
        lostLocomotives[address]=new(address,slot,reason,lastClock);
        Trace($"locomotive address {address} slot {slot} lost: {reason}");
    }
    /// <summary>
    /// A held slot is lost when the slot vanished, changed address or was linked upstream
    /// (reassigned), is in use by another throttle, or is no longer in use (purged). Otherwise a
    /// newer observation refreshes the local state.
    /// </summary>
    private void RefreshAcquiredLocomotives()
    {
        foreach(var (address,owned)in acquiredLocomotives.ToArray())
        {
            var latest=locomotives?.Find(owned.Identity.SlotNumber);
            if(locomotives is null){acquiredLocomotives.Remove(address);continue;}
            if(latest is null||latest.Slot.Address!=address||!latest.Slot.InUse||latest.Slot.UpConsisted||latest.Slot.ThrottleId!=LocalThrottleId)
            {
                RecordLostLocomotive(address,owned.Identity.SlotNumber,latest is null||latest.Slot.Address!=address||latest.Slot.UpConsisted?"slot_reassigned_by_master":latest.Slot.InUse?"slot_taken_by_another_throttle":"slot_purged_by_master");
                acquiredLocomotives.Remove(address);
            }
            else if(latest.Sequence>owned.LastReceivedSequence)
            {
                // A master's expanded restatement alone must not erase a manual footing's legacy mirror.
                var sameProtocol=latest.Slot.ExpandedProtocol==owned.State.ExpandedProtocol;
                var reported=latest.ReportedFunctions;
                // With the same protocol, reported function bits come from the master and
                // unreported bits keep the local mirror. Example: local 0b0110, reported mask
                // 0b0011, master 0b0001 gives 0b0100 | 0b0001 = 0b0101. Motion always stays the
                // local last commanded value.
                owned.State=latest.Slot with{FunctionStates=sameProtocol?owned.State.FunctionStates&~reported|latest.Slot.FunctionStates&reported:latest.Slot.FunctionStates,FunctionKnownMask=sameProtocol?owned.State.FunctionKnownMask|reported:latest.Slot.FunctionKnownMask,LastKnownMotion=owned.State.LastKnownMotion};
                owned.LastReceivedSequence=latest.Sequence;
                if(latest.ReportsSpeed&&latest.ReportsDirection)owned.MotionReceivedSequence=latest.Sequence;
                for(var function=0;function<=28;function++)if((reported&(1u<<function))!=0)owned.FunctionReceivedSequences[function]=latest.Sequence;
            }
        }
        // The active operation is drained or finished once the acquisition it relied on is gone.
        if(activeLocomotive is{}active&&!active.DrainOnly&&active.AcquisitionId!=Guid.Empty&&CurrentOwned(active)is null)DrainOrFinishLocomotive(active,LostReason(active.Address));
    }
    // Every 100 s an idle held slot gets its last commanded speed restated, so the master does not purge it.
    private static readonly TimeSpan PurgeRefreshInterval=TimeSpan.FromSeconds(100);
    /// <summary>
    /// Runs only when the lane is idle and nothing is queued or ramping. It skips consisted slots,
    /// slots with unknown or contested motion, and contended addresses. Each write uses a fresh
    /// authority capture; a null capture ends this pass, and an uncertain write faults the
    /// connection.
    /// </summary>
    private void RefreshPurgeWindow(long now)
    {
        if(!LocomotiveReady||dialogue is not null||activeLocomotive is not null||nativeWriteDepth!=0||takeoverRamps.Count>0||locomotiveCommands.Count>0||acquiredLocomotives.Count==0)return;
        foreach(var row in acquiredLocomotives.Values.ToArray())
        {
            if(row.State.UpConsisted)continue;
            var motion=row.State.LastKnownMotion;
            if(motion is null||row.ForeignMotion||authority.ContendedAddress(ConnectionId,row.Identity.Address)is not null)continue;
            // A moving slot is not restated while the track is idle.
            var telemetry=trackPower;
            if(motion.Speed128>1&&telemetry is not null&&telemetry.Idle)continue;
            if(Elapsed(row.LastActivityTimestamp,now)<PurgeRefreshInterval)continue;
            var fence=authority.Capture();
            if(fence is null)return;
            var packet=LocoNetLocomotivePackets.Speed(row.State,motion.Speed128,motion.Forward,LocalThrottleId);
            var result=authority.Write(fence,()=>
            {
                var written=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
                if(input is not null)
                    feedback.TryUseCurrentInput(input,()=>written=WritePacket(packet));
                return written;
            });
            if(result.Accepted){row.LastActivityTimestamp=now;Command(row,motion);}
            else if(result.EffectUncertain){Fault("locomotive_transport_write_failed");return;}
        }
    }
    /// <summary>
    /// An admitted stop writes without the authority fence. Everything else goes through
    /// authority.Write, and inside it the command must still be the live active operation.
    /// </summary>
    private HardwareWriteResult WriteLocomotive(LocoNetLocomotiveOperation command,byte[] packet,bool physicalCommand=false)
    {
        return command.AdmittedStop?WriteCurrent():authority.Write(command.Fence.Authority,WriteCurrent);
        HardwareWriteResult WriteCurrent()
        {
            if(!ReferenceEquals(activeLocomotive,command)||command.DrainOnly)return HardwareWriteResult.Refuse("locomotive_command_retired");
            var inputRefusal=LocomotiveRefusal(command);
            if(inputRefusal is not null)return HardwareWriteResult.Refuse(inputRefusal);
            var result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if(input is not null)
                feedback.TryUseCurrentInput(input,()=>
                {
                    var refusal=LocomotiveRefusal(command);
                    if(refusal is not null){result=HardwareWriteResult.Refuse(refusal);return;}
                    // Take whatever runtime-session fence the intent carries across the write.
                    HardwareWriteUse? runtimeUse=null;
                    try
                    {
                        if(command.Fence.Authority.RuntimeSource is{}runtimeSource)
                        {
                            var runtimeProof=command.Fence.Authority.RuntimeSourceProof;
                            if(runtimeProof is null){result=HardwareWriteResult.Refuse("native_physical_source_changed");return;}
                            runtimeUse=runtimeSource.TryEnter(runtimeProof);
                            if(runtimeUse is null){result=HardwareWriteResult.Refuse("native_physical_source_changed");return;}
                        }
                        // Marks the command as possibly landed before the bytes go out, so a later
                        // failure or retirement reports an uncertain effect.
                        if(physicalCommand){command.CommandMayHaveLanded=true;command.CommandObservationSequence=locomotives?.LastSequence??0;}
                        result=WritePacket(packet);
                        if(result.Accepted&&acquiredLocomotives.TryGetValue(command.Address,out var owned))owned.LastActivityTimestamp=lastClock;
                        if(!result.Accepted&&result.EffectUncertain)Fault("locomotive_transport_write_failed");
                        else if(!ReferenceEquals(activeLocomotive,command)||command.DrainOnly||LocomotiveRefusal(command) is not null)
                            result=new(false,LocomotiveRefusal(command)??"locomotive_command_retired",command.CommandMayHaveLanded);
                    }
                    finally{runtimeUse?.Dispose();}
                });
            return result;
        }
    }
    /// <summary>
    /// Only the ImmediateAck stage counts as a physical command. Returns true only when the write
    /// was accepted and the command is still active, since a refusal inside the write can already
    /// have finished it.
    /// </summary>
    private bool StartLocomotiveDialogue(LocoNetLocomotiveOperation command,LocoNetCommandStage stage,byte[] packet)
    {
        if(!ReferenceEquals(activeLocomotive,command))return false;
        if(dialogue is not null){FinishLocomotive(command,ReplyLaneBusy);return false;}
        command.Stage=stage;locomotiveDialogue=command;dialogue=packet;echo=false;dialogueStarted=dialogueIdle=Now();
        var result=WriteLocomotive(command,packet,stage==LocoNetCommandStage.ImmediateAck);
        if(!result.Accepted)FinishLocomotive(command,result.Reason??"locomotive_dialogue_write_failed");
        return result.Accepted&&ReferenceEquals(activeLocomotive,command);
    }
    /// <summary>
    /// Clears the lane only if this command owns the dialogue, so another owner's dialogue is never
    /// dropped.
    /// </summary>
    private void ClearLocomotiveDialogue(LocoNetLocomotiveOperation command)
    {
        if(!ReferenceEquals(locomotiveDialogue,command))return;
        locomotiveDialogue=null;dialogue=null;echo=false;
    }
    /// <summary>
    /// The caller's result is settled now. If the command's own dialogue is still open, it stays
    /// active as DrainOnly until the reply arrives, so the lane is not reused while a stale reply
    /// may still come.
    /// </summary>
    private void DrainOrFinishLocomotive(LocoNetLocomotiveOperation command,string reason)
    {
        if(!ReferenceEquals(activeLocomotive,command))return;
        command.Completion.TrySetResult(LocoNetLocomotiveDispatch.Refuse(reason,command.CommandMayHaveLanded));
        if(ReferenceEquals(locomotiveDialogue,command)&&dialogue is not null){command.DrainOnly=true;return;}
        FinishLocomotive(command,reason);
    }
    /// <summary>
    /// TrySetResult leaves any result already given by DrainOrFinishLocomotive in place. A
    /// successful finish reports whether the master confirmed the state and whether nothing had to
    /// be written.
    /// </summary>
    private void FinishLocomotive(LocoNetLocomotiveOperation command,string?failure=null,bool confirmed=false,bool already=false)
    {
        if(!ReferenceEquals(activeLocomotive,command))return;
        ClearLocomotiveDialogue(command);activeLocomotive=null;
        command.Completion.TrySetResult(failure is null?new(new(true,null,false),confirmed,already):LocoNetLocomotiveDispatch.Refuse(failure,command.CommandMayHaveLanded));
    }
    /// <summary>
    /// Used by Finish. The active operation, queued commands and ramps all fail with the terminal
    /// reason, and ramps that had written report an uncertain effect.
    /// </summary>
    private void RetireLocomotiveControl(string failure)
    {
        if(activeLocomotive is{}active)FinishLocomotive(active,failure);
        while(locomotiveCommands.TryDequeue(out var command))command.Completion.TrySetResult(LocoNetLocomotiveDispatch.Refuse(failure));
        foreach(var ramp in takeoverRamps.Values.ToArray())CompleteRamp(ramp,failure,uncertain:ramp.Writes>0);
        locomotiveDialogue=null;
        acquiredLocomotives.Clear();
    }
    private void PreemptLocomotiveDialogueForSafety()
    {
        if(locomotiveDialogue is{}command)FinishLocomotive(command,"safety_write_invalidated_response");
        ClearOwnershipReadDialogue();
    }
    // The basic switch request with its output bit clear: the packet that takes a turnout OFF.
    private static bool IsAccessoryOffEdge(byte[] packet)
        =>packet[0]==0xB0&&packet.Length==4&&(packet[2]&0x10)==0;

    // Power off, idle, stop-speed throttle writes and switch OFFs may cross an open dialogue.
    private static bool IsNativeSafetyPacket(byte[] packet)
    {
        var op=packet[0];
        if(op is 0x82 or 0x85)return true;
        if(op==0xA0&&packet.Length==4&&packet[2]<=1)return true;
        if(op==0xD5&&packet.Length==6&&((packet[1]&0x38)==0x00||(packet[1]&0x38)==0x08)&&packet[4]<=1)return true;
        return op==0xB0&&packet.Length==4&&(packet[2]&0x10)==0;
    }

    /// <summary>
    /// On an expanded slot, a command that already matches finishes without writing; it is
    /// confirmed only if the master reported after this process's last command. Otherwise a form is
    /// chosen, a missing baseline is read first, the packet is written, and the result is confirmed
    /// by readback until that form is proven Supported.
    /// </summary>
    private void DispatchLocomotive(LocoNetLocomotiveOperation command)
    {
        if(LocomotiveRefusal(command) is{}refusal){FinishLocomotive(command,refusal);return;}
        if(CurrentOwned(command)is not{}owned){FinishLocomotive(command,LostReason(command.Address));return;}
        var state=owned.State;
        if(state.ExpandedProtocol)
        {
            bool current=command.IsFunction?state.Function(command.Value)==command.Flag:
                !owned.ForeignMotion&&state.LastKnownMotion is{}motion&&motion.Speed128==Math.Min(command.Value,127)&&motion.Forward==command.Flag;
            if(current)
            {
                var fresh=locomotives?.Find(state.SlotNumber)?.Slot;
                bool confirmed=command.IsFunction?owned.FunctionReceivedSequences[command.Value]>owned.FunctionCommandSequences[command.Value]&&fresh?.Function(command.Value)==command.Flag:
                    owned.MotionReceivedSequence>owned.MotionCommandSequence&&fresh?.LastKnownMotion is{}reported&&reported.Speed128==Math.Min(command.Value,127)&&reported.Forward==command.Flag;
                FinishLocomotive(command,null,confirmed,true);
                return;
            }
            // Later dispatches reuse a proven form until an unsupported answer parks that form.
            command.IndividualBit=command.IsFunction&&expanded==LocoNetExpandedSupport.Expanded&&individualBitSupport!=LocoNetCommandSupport.Unsupported;
            // Speed, individual-bit and group forms each keep their own support state, so one form
            // being marked Unsupported does not block the others.
            var command_support=!command.IsFunction?speedCommandSupport:command.IndividualBit?individualBitSupport:groupCommandSupport;
            if(command_support==LocoNetCommandSupport.Unsupported){FinishLocomotive(command,"expanded_command_unsupported");return;}
            bool baseline_unknown=command.IsFunction&&!command.IndividualBit&&(state.FunctionKnownMask&LocoNetLocomotivePackets.GroupMask(command.Value))!=LocoNetLocomotivePackets.GroupMask(command.Value);
            // && binds tighter than ||, so a read is needed when motion is unknown for a speed, or
            // when a group function's other bits are not all known.
            if(!command.IsFunction&&state.LastKnownMotion is null||baseline_unknown){StartLocomotiveDialogue(command,LocoNetCommandStage.Baseline,LocoNetLocomotivePackets.Read(state.SlotNumber,true));return;}
            var dispatch=!command.IsFunction?LocoNetLocomotivePackets.Speed(state,command.Value,command.Flag,LocalThrottleId):command.IndividualBit?LocoNetLocomotivePackets.IndividualFunction(state,command.Value,command.Flag):LocoNetLocomotivePackets.GroupFunction(state,command.Value,command.Flag,LocalThrottleId);
            var result=WriteLocomotive(command,dispatch,true);
            if(!result.Accepted){FinishLocomotive(command,result.Reason??"locomotive_write_failed");return;}
            ApplyCommandMirror(owned,command);
            if(command_support==LocoNetCommandSupport.Supported&&!command.IndividualBit){FinishLocomotive(command);return;}
            StartLocomotiveDialogue(command,LocoNetCommandStage.Confirmation,LocoNetLocomotivePackets.Read(state.SlotNumber,true));
            return;
        }
        // The legacy path writes speed and direction as separate packets and finishes without
        // readback. Speed 128 is mirrored as 127, matching the expanded comparison.
        if(!command.IsFunction)
        {
            // A reversal at standstill goes out before the speed; otherwise the direction follows it.
            var reverse=state.LastKnownMotion!.Speed128<=1&&state.LastKnownMotion.Forward!=command.Flag;
            if(reverse)
            {
                var direction=WriteLocomotive(command,LocoNetLocomotivePackets.Direction(owned.State,command.Flag),true);
                if(!direction.Accepted){FinishLocomotive(command,direction.Reason??"locomotive_direction_write_failed");return;}
                Command(owned,new(state.LastKnownMotion.Speed128,command.Flag));
            }
            var result=WriteLocomotive(command,LocoNetLocomotivePackets.Speed(state,command.Value,command.Flag,LocalThrottleId),true);
            if(!result.Accepted){FinishLocomotive(command,result.Reason??"locomotive_speed_write_failed");return;}
            Command(owned,new(Math.Min(command.Value,127),reverse?command.Flag:state.LastKnownMotion.Forward));
            if(!reverse)
            {
                var direction=WriteLocomotive(command,LocoNetLocomotivePackets.Direction(owned.State,command.Flag),true);
                if(!direction.Accepted){FinishLocomotive(command,direction.Reason??"locomotive_direction_write_failed");return;}
            }
            ApplyCommandMirror(owned,command);
            FinishLocomotive(command);
            return;
        }
        // F9 and above on a slot number in the expanded range, with individual-bit writes not
        // ruled out, are first read back in expanded form.
        if(command.Value>8&&expanded==LocoNetExpandedSupport.Expanded&&individualBitSupport!=LocoNetCommandSupport.Unsupported&&LocoNetSlotReceiver.IsExpandedSlot(state.SlotNumber)){StartLocomotiveDialogue(command,LocoNetCommandStage.Baseline,LocoNetLocomotivePackets.Read(state.SlotNumber,true));return;}
        var mask=LocoNetLocomotivePackets.LegacyMask(command.Value);
        // Legacy function packets rewrite a whole group, so every bit of that group must already
        // be known.
        if((state.FunctionKnownMask&mask)!=mask){FinishLocomotive(command,"function_group_baseline_unknown");return;}
        // F9-F28 go out as an immediate packet and wait for its acknowledgement.
        if(command.Value>8){StartLocomotiveDialogue(command,LocoNetCommandStage.ImmediateAck,LocoNetLocomotivePackets.ImmediateFunction(state,command.Value,command.Flag));return;}
        var legacy=WriteLocomotive(command,LocoNetLocomotivePackets.LegacyFunction(state,command.Value,command.Flag),true);
        if(!legacy.Accepted){FinishLocomotive(command,legacy.Reason??"locomotive_function_write_failed");return;}
        ApplyCommandMirror(owned,command);
        FinishLocomotive(command);
    }
    // The transmitted command stays in the local output estimate even before the master confirms it.
    private static void ApplyCommandMirror(LocoNetOwnedLocomotive owned,LocoNetLocomotiveOperation command)
    {
        if(command.IsFunction)
        {
            // The command's observation sequence is stored with the change, so a later report
            // counts as confirming only if it arrived after this write.
            owned.FunctionCommandSequences[command.Value]=command.CommandObservationSequence;
            owned.State=owned.State with{FunctionStates=LocoNetLocomotivePackets.Change(owned.State.FunctionStates,command.Value,command.Flag),FunctionKnownMask=owned.State.FunctionKnownMask|(1u<<command.Value)};
        }
        else
        {
            owned.MotionCommandSequence=command.CommandObservationSequence;
            Command(owned,new(Math.Min(command.Value,127),command.Flag));
        }
    }
    private static void Command(LocoNetOwnedLocomotive owned,LocoNetMotionObservation motion)
    {
        owned.State=owned.State with{LastKnownMotion=motion};
        owned.Commanded.Wrote(motion);
    }
    /// <summary>
    /// Marks every held slot as stopped at speed 1 in its last direction and moves its command
    /// sequence to the latest observation.
    /// </summary>
    private void CommandStopOfEverything()
    {
        foreach(var row in acquiredLocomotives.Values)
        {
            if(row.State.LastKnownMotion is not null)Command(row,new(1,row.State.LastKnownMotion.Forward));
            row.Commanded.StoppedEverything();row.MotionCommandSequence=locomotives?.LastSequence??0;
        }
    }
    /// <summary>
    /// At most 128 records are kept, the oldest dropped first. Records older than twice the echo
    /// deadline (10 s) are pruned before each add and lookup.
    /// </summary>
    private void RecordOwnPowerFrame(byte opcode)
    {
        ForgetUnechoedPowerFrames(lastClock);
        if(ownPowerFrames.Count==128)ownPowerFrames.RemoveAt(0);
        ownPowerFrames.Add((opcode,lastClock));
    }
    /// <summary>
    /// Removes the oldest remaining record with this opcode, so each echo cancels exactly one
    /// write.
    /// </summary>
    private bool ConsumeOwnPowerEcho(byte opcode,long now)
    {
        ForgetUnechoedPowerFrames(now);
        var index=ownPowerFrames.FindIndex(row=>row.Opcode==opcode);
        if(index<0)return false;
        ownPowerFrames.RemoveAt(index);
        return true;
    }
    private void ForgetUnechoedPowerFrames(long now)=>ownPowerFrames.RemoveAll(row=>Elapsed(row.At,now)>=EchoDeadline*2);
    // ---- continuous decoder takeover ----
    private static readonly TimeSpan TakeoverRampInterval=TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The takeover leaves the active slot and the dialogue lane and continues as a ramp from the
    /// observed speed and direction. The first step is tried at once.
    /// </summary>
    private void BeginTakeoverRamp(LocoNetLocomotiveOperation command,LocoNetOwnedLocomotive owned,LocoNetSlotObservation observed)
    {
        var motion=observed.Slot.LastKnownMotion;
        command.ObservedSpeed128=motion?.Speed128??command.ObservedSpeed128;
        takeoverRamps[command.Address]=new LocoNetTakeoverRamp(command,owned.Identity.SlotNumber,observed.Slot.ExpandedProtocol,motion?.Forward??true,command.ObservedSpeed128,lastClock);
        ClearLocomotiveDialogue(command);
        activeLocomotive=null;
        AdvanceTakeoverRamps(lastClock);
    }
    /// <summary>
    /// A ramp ends on refusal, lost acquisition or lost readiness; it reports uncertain if it had
    /// written. Steps are at least 250 ms apart, or every pass once 5 s have elapsed. Reaching
    /// speed 0 completes it, with a deadline failure if that happened after 5 s.
    /// </summary>
    private void AdvanceTakeoverRamps(long now)
    {
        if(takeoverRamps.Count==0)return;
        foreach(var ramp in takeoverRamps.Values.ToArray())
        {
            var command=ramp.Command;
            var refusal=LocomotiveRefusal(command);
            if(refusal is not null){CompleteRamp(ramp,refusal,ramp.Writes>0);continue;}
            if(!acquiredLocomotives.TryGetValue(ramp.Address,out var owned)||owned.Identity.AcquisitionId!=command.AcquisitionId){CompleteRamp(ramp,LostReason(ramp.Address),ramp.Writes>0);continue;}
            if(!LocomotiveReady||command.Fence.InputEpoch!=input!.Epoch){CompleteRamp(ramp,"connection_not_actuating",ramp.Writes>0);continue;}
            var elapsed=Elapsed(ramp.StartedAt,now);
            var overdue=elapsed>=TimeSpan.FromSeconds(5);
            if(!overdue&&ramp.Writes>0&&Elapsed(ramp.LastWriteAt,now)<TakeoverRampInterval)continue;
            // A step waits for a free lane and for no write in progress; it is not counted as a
            // failure.
            if(dialogue is not null||nativeWriteDepth!=0)continue;
            var speed=ramp.Next(elapsed);
            var packet=LocoNetLocomotivePackets.Speed(owned.State,speed,ramp.Forward,LocalThrottleId);
            var result=authority.Write(command.Fence.Authority,()=>
            {
                var written=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
                if(input is not null)
                    feedback.TryUseCurrentInput(input,()=>
                    {
                        var current=LocomotiveRefusal(command);
                        written=current is not null?HardwareWriteResult.Refuse(current):WritePacket(packet);
                    });
                return written;
            });
            if(!result.Accepted)
            {
                if(result.EffectUncertain)Fault("locomotive_transport_write_failed");
                CompleteRamp(ramp,result.Reason??"locomotive_speed_write_failed",true);
                continue;
            }
            ramp.Current=speed;
            ramp.Writes++;
            ramp.LastWriteAt=now;
            owned.LastActivityTimestamp=now;
            Command(owned,new(speed,ramp.Forward));
            owned.MotionCommandSequence=locomotives?.LastSequence??0;
            if(speed==0)CompleteRamp(ramp,overdue?"decoder_takeover_stop_deadline_missed":null,overdue);
        }
    }
    /// <summary>
    /// While a takeover is pending, a reported stop on an address with a ramp, or a throttle write
    /// showing a stop for an address with a queued takeover, bumps that address's epoch and retires
    /// its motion. Ramps end on a direction change and resume from any lower speed seen.
    /// </summary>
    private void ObserveTakeoverMotion(long previousSequence)
    {
        if(locomotives is null||!HasPendingTakeover)return;
        foreach(var observed in locomotives.Since(previousSequence))
        {
            if(!observed.ReportsSpeed||observed.Motion is not{}motion)continue;
            var address=observed.Slot.Address;
            var ramp=takeoverRamps.GetValueOrDefault(address);
            var throttleWrite=observed.Opcode is 0xA0 or 0xD5 or 0xED;
            var takeoverQueued=activeLocomotive is{Takeover:true}active&&active.Address==address||locomotiveCommands.Any(command=>command.Takeover&&command.Address==address);
            if(motion.Speed128<=1&&(ramp is not null||throttleWrite&&takeoverQueued))
            {
                addressStopEpochs[address]=addressStopEpochs.GetValueOrDefault(address)+1;
                RetireStoppedMotion(address);
                continue;
            }
            if(ramp is null)continue;
            if(observed.ReportsDirection&&motion.Forward!=ramp.Forward)CompleteRamp(ramp,"decoder_takeover_motion_changed",true);
            else ramp.Current=Math.Min(ramp.Current,motion.Speed128);
        }
    }
    /// <summary>
    /// Removes the ramp and settles its takeover. An uncertain flag on a failure tells the caller
    /// the decoder may already have received ramp speeds.
    /// </summary>
    private void CompleteRamp(LocoNetTakeoverRamp ramp,string?failure,bool uncertain)
    {
        takeoverRamps.Remove(ramp.Address);
        ramp.Command.RampWrites=ramp.Writes;
        ramp.Command.Completion.TrySetResult(failure is null?new(new(true,null,false),false,false):LocoNetLocomotiveDispatch.Refuse(failure,uncertain));
    }
    /// <summary>
    /// Each new observation with decoder custody is passed straight to the authority. On a held
    /// slot, speed or direction that this process's commands do not explain marks the slot as
    /// contested, unless a takeover is pending. An in-use slot held by another known cab is
    /// reported as foreign.
    /// </summary>
    private void DecideForeignMotion(long priorSequence)
    {
        if(locomotives is null)return;
        foreach(var observed in locomotives.Since(priorSequence))
        {
            var address=observed.Slot.Address;
            if(observed.DecoderCustody is{}custody){authority.MarkReceivedForeignDecoder(ConnectionId,address,custody);continue;}
            if(!observed.ReportsSpeed&&!observed.ReportsDirection)continue;
            if(HeldSlot(observed)is{}owned)
            {
                if(TakeoverPending(address)||!ForeignMotion(owned,observed))continue;
                owned.ForeignMotion=true;
                locomotives.MarkForeignMotion(observed.Slot.SlotNumber,observed.Sequence);
                authority.MarkReceivedForeignDecoder(ConnectionId,address,null);
                Trace($"locomotive address {address} slot {observed.Slot.SlotNumber}: another device's "+(observed.ReportsSpeed?$"speed {observed.Motion!.Speed128}":"direction")+" contests the decoder");
            }
            else if(observed.Attribution is LocoNetCabAttribution.Reported or LocoNetCabAttribution.Inferred&&RenvaTor.Runtime.Contracts.PhysicalCabAssignmentProtocol.ValidCabId(observed.CabId)&&LocoNetSlotReceiver.IsLocoAddress(address)&&observed.Slot.ThrottleId!=0&&observed.Slot.ThrottleId!=LocalThrottleId&&observed.Slot.InUse&&!observed.Slot.UpConsisted)
                authority.MarkReceivedForeignDecoder(ConnectionId,address,null);
        }
    }
    private LocoNetOwnedLocomotive?HeldSlot(LocoNetSlotObservation observation)=>acquiredLocomotives.TryGetValue(observation.Slot.Address,out var owned)&&owned.Identity.SlotNumber==observation.Slot.SlotNumber&&observation.Slot.ThrottleId==LocalThrottleId&&observation.Slot.InUse&&!observation.Slot.UpConsisted?owned:null;
    private bool TakeoverPending(int address)=>takeoverRamps.ContainsKey(address)||activeLocomotive is{Takeover:true}active&&active.Address==address||locomotiveCommands.Any(command=>command.Takeover&&command.Address==address);
    /// <summary>
    /// Motion from a foreign writer counts as foreign unless both the last commands and a stop of
    /// everything explain it. Motion not attributed to a foreign writer counts as foreign only when
    /// the commands do not explain it.
    /// </summary>
    private static bool ForeignMotion(LocoNetOwnedLocomotive owned,LocoNetSlotObservation observation)
    {
        int? speed=observation.ReportsSpeed?observation.Motion!.Speed128:null;
        bool? forward=observation.ReportsDirection?observation.Motion!.Forward:null;
        var explained=owned.Commanded.Explains(speed,forward);
        return observation.ForeignWriter?!explained||!owned.Commanded.StopOfEverythingExplains(speed):!explained;
    }
    /// <summary>
    /// Only after the echo, and not for the identity-write or immediate-ack stages. The reply must
    /// be a 14-byte 0xE7 or a 21-byte 0xE6/0xEE frame that produced a new observation with the same
    /// opcode. In the 21-byte form the slot is ((b2&amp;3)&lt;&lt;7)|b3, so b2 0x01 and b3 0x05
    /// give 133.
    /// </summary>
    private bool TryMatchActiveSlotReply(byte[]packet,long previousSequence,out LocoNetSlotObservation?observed)
    {
        observed=null;
        var command=locomotiveDialogue;
        if(command is null||!ReferenceEquals(activeLocomotive,command)||dialogue is null||!echo)return false;
        if(command.Stage is LocoNetCommandStage.IdentityWrite or LocoNetCommandStage.ImmediateAck)return false;
        var legacy=packet.Length==14&&packet[0]==0xE7;
        var extended=packet.Length==21&&(packet[0]is 0xE6 or 0xEE);
        if(!legacy&&!extended)return false;
        var slot=legacy?packet[2]:((packet[2]&0x03)<<7)|packet[3];
        var found=locomotives?.Find(slot);
        var topReadback=command.Stage==LocoNetCommandStage.UnlinkTopReadback;
        if(found is null||found.Sequence<=previousSequence||found.Opcode!=packet[0]||(topReadback?slot!=command.UnlinkTop:found.Slot.Address!=command.Address))return false;
        var expandedReply=command.Stage is LocoNetCommandStage.Baseline or LocoNetCommandStage.Confirmation||command.ExpandedAcquisition;
        // The family must match the stage, every stage after addressing must answer the slot
        // already chosen, and 0xEE is accepted only at the address stage.
        if(found.Slot.ExpandedProtocol!=expandedReply||command.Stage is not(LocoNetCommandStage.Address or LocoNetCommandStage.UnlinkTopReadback)&&slot!=command.SlotNumber||packet[0]==0xEE&&command.Stage!=LocoNetCommandStage.Address)return false;
        observed=found;
        return true;
    }
    /// <summary>
    /// A 0xB4 reply counts when its second byte is zero (declined) or equals the request opcode
    /// with the top bit cleared. For opcodes with the top three bits set, that value with 0x10 also
    /// counts, so 0xEF accepts 0x6F or 0x7F. At the address stage, a 0xBE request also accepts
    /// 0x3F.
    /// </summary>
    private bool HandleLocomotiveReply(byte[]packet,long previousSequence)
    {
        var command=locomotiveDialogue;
        if(command is null||!ReferenceEquals(activeLocomotive,command)||dialogue is null||!echo)return false;
        if(packet[0]==0xB4)
        {
            var requested=dialogue[0];
            var answered=packet[1];
            var echoed=requested&0x7F;
            var declined=answered==0;
            if(!declined&&answered!=echoed&&((requested&0xE0)!=0xE0||answered!=(echoed|0x10))&&(command.Stage!=LocoNetCommandStage.Address||requested!=0xBE||answered!=0x3F))return false;
            ClearLocomotiveDialogue(command);
            if(command.DrainOnly||LocomotiveRefusal(command)is not null){FinishLocomotive(command,"locomotive_command_retired");return true;}
            // A non-declined answer to the identity write with a nonzero third byte leads to a
            // readback. An immediate ack with third byte 0x7F completes the function. Every other
            // 0xB4 fails with a stage-specific reason.
            if(!declined&&command.Stage==LocoNetCommandStage.IdentityWrite&&packet[2]!=0)StartLocomotiveDialogue(command,LocoNetCommandStage.IdentityReadback,LocoNetLocomotivePackets.Read(command.SlotNumber,command.ExpandedAcquisition));
            else if(!declined&&command.Stage==LocoNetCommandStage.ImmediateAck&&packet[2]==0x7F)
            {
                var owned=CurrentOwned(command);
                if(owned is null)FinishLocomotive(command,LostReason(command.Address));
                else
                {
                    // The mirror is updated only if no report newer than this command has arrived
                    // for that function; otherwise only the command sequence is recorded.
                    if(owned.FunctionReceivedSequences[command.Value]<=command.CommandObservationSequence)ApplyCommandMirror(owned,command);
                    else owned.FunctionCommandSequences[command.Value]=command.CommandObservationSequence;
                    FinishLocomotive(command);
                }
            }
            else FinishLocomotive(command,command.Unlink&&command.Stage==LocoNetCommandStage.Unlink?"loconet_consist_unlink_refused":command.Takeover&&command.Stage==LocoNetCommandStage.NullMove?"decoder_takeover_denied":"locomotive_dialogue_denied");
            return true;
        }
        if(!TryMatchActiveSlotReply(packet,previousSequence,out var observed))return false;
        if(packet[0]==0xEE)locomotives!.SuppressWriterAttribution(observed!.Slot.SlotNumber,observed.Sequence);
        ClearLocomotiveDialogue(command);
        if(command.DrainOnly||LocomotiveRefusal(command)is not null){FinishLocomotive(command,"locomotive_command_retired");return true;}
        var slot=observed!.Slot;
        // The stages run in order: Address, then NullMove, IdentityWrite and IdentityReadback to
        // acquire the slot, then either a takeover ramp or the dispatch with an optional Baseline
        // read and Confirmation. Unlinks go Address, Unlink, UnlinkTopReadback.
        switch(command.Stage)
        {
            case LocoNetCommandStage.Address:
                if(command.Unlink){UnlinkAddressed(command,slot);break;}
                if(slot.UpConsisted){FinishLocomotive(command,command.Takeover?"locomotive_slot_consisted":"locomotive_slot_in_use");break;}
                // A slot in use by another throttle is refused unless this is a takeover, which
                // records that throttle as the previous controller.
                if(slot.InUse&&slot.ThrottleId!=LocalThrottleId)
                {
                    if(!command.Takeover){FinishLocomotive(command,"locomotive_slot_in_use");break;}
                    command.PreviousControllerId=slot.ThrottleId;
                }
                command.ObservedSpeed128=slot.LastKnownMotion?.Speed128??0;
                command.SlotNumber=slot.SlotNumber;
                // An expanded slot gets its null move written and then read back. A legacy slot's
                // null move itself is the dialogue request.
                if(slot.ExpandedProtocol)
                {
                    var nullMove=WriteLocomotive(command,LocoNetLocomotivePackets.NullMove(slot.SlotNumber,true));
                    if(!nullMove.Accepted){FinishLocomotive(command,nullMove.Reason??"slot_null_move_failed");break;}
                    StartLocomotiveDialogue(command,LocoNetCommandStage.NullMove,LocoNetLocomotivePackets.Read(slot.SlotNumber,true));
                }
                else StartLocomotiveDialogue(command,LocoNetCommandStage.NullMove,LocoNetLocomotivePackets.NullMove(slot.SlotNumber,false));
                break;
            case LocoNetCommandStage.Unlink:
                UnlinkAnswered(command,slot);
                break;
            case LocoNetCommandStage.UnlinkTopReadback:
                UnlinkTopRead(command,slot);
                break;
            case LocoNetCommandStage.NullMove:
                if(!slot.InUse||slot.UpConsisted){FinishLocomotive(command,"slot_null_move_not_granted");break;}
                StartLocomotiveDialogue(command,LocoNetCommandStage.IdentityWrite,LocoNetLocomotivePackets.Claim(slot,LocalThrottleId));
                break;
            case LocoNetCommandStage.IdentityReadback:
                if(!slot.InUse||slot.UpConsisted||slot.ThrottleId!=LocalThrottleId){FinishLocomotive(command,"slot_identity_not_granted");break;}
                var acquired=new LocoNetOwnedLocomotive(observed);
                // Any other address still mapped to this slot number is dropped before the new
                // acquisition is stored, and the address leaves the lost list.
                foreach(var stale in acquiredLocomotives.Where(pair=>pair.Value.Identity.SlotNumber==slot.SlotNumber).Select(pair=>pair.Key).ToArray())acquiredLocomotives.Remove(stale);
                acquiredLocomotives[command.Address]=acquired;
                lostLocomotives.Remove(command.Address);
                command.AcquisitionId=acquired.Identity.AcquisitionId;
                if(command.Takeover)
                {
                    authority.RetireReceivedForeign(ConnectionId,command.Address);
                    BeginTakeoverRamp(command,acquired,observed);
                }
                else DispatchLocomotive(command);
                break;
            case LocoNetCommandStage.Baseline:
                DispatchLocomotive(command);
                break;
            case LocoNetCommandStage.Confirmation:
                var confirmed=command.IsFunction?slot.Function(command.Value)==command.Flag:slot.LastKnownMotion is{}reported&&reported.Speed128==Math.Min(command.Value,127)&&reported.Forward==command.Flag;
                // The readback decides the support state of the form just used, and later
                // dispatches rely on it.
                var support=confirmed?LocoNetCommandSupport.Supported:LocoNetCommandSupport.Unsupported;
                if(!command.IsFunction)speedCommandSupport=support;
                else if(command.IndividualBit)individualBitSupport=support;
                else groupCommandSupport=support;
                FinishLocomotive(command,confirmed?null:"expanded_state_not_confirmed",confirmed);
                break;
        }
        return true;
    }
    /// <summary>
    /// Holds gate until disposed. Because the monitor is reentrant, a nonzero write depth is seen
    /// only when this is called on the thread already inside WritePacket, and then it releases and
    /// throws.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard=new NativeStartupGuard(gate);
        if(nativeWriteDepth==0)return guard;
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }
    /// <summary>
    /// Bit 16 keeps the two slot families apart, for example expanded slot 5 becomes 0x10005 while
    /// legacy slot 5 stays 5.
    /// </summary>
    private static int OwnershipKey(int slot,bool expanded)=>slot|(expanded?0x10000:0);
    /// <summary>
    /// The ownership lane is idle only with no dialogue, locomotive work, ramp, write in progress,
    /// pending OFF or admitted accessory intent.
    /// </summary>
    private bool OwnershipLaneIdle=>dialogue is null&&locomotiveDialogue is null&&activeLocomotive is null&&locomotiveCommands.Count==0&&takeoverRamps.Count==0&&nativeWriteDepth==0&&pulses.Count==0&&admittedAccessoryWork==0;
    private bool CanSendOwnershipRead=>phase==LocoNetConnectionPhase.Connected&&role==LocoNetConnectionRole.CommandStation&&input is not null&&feedback.IsCurrent(input.Input,input.Epoch)&&expanded is LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly&&OwnershipLaneIdle;
    /// <summary>
    /// A changed slot status resets that slot's attempts; a throttle write to an unknown slot only
    /// queues a read. Expanded-family slots are skipped unless expanded support was found. A key
    /// already resolved, or tried three times, is not queued again.
    /// </summary>
    private void ConsiderOwnershipRead(byte[]packet)
    {
        var changed=TryChangedSlotStatus(packet,out var slot,out var expandedFamily);
        if(!changed&&!TryUnknownThrottleSlot(packet,out slot,out expandedFamily))return;
        if(expandedFamily&&expanded!=LocoNetExpandedSupport.Expanded)return;
        var key=OwnershipKey(slot,expandedFamily);
        if(changed)ownershipReads.Remove(key);
        if(ownershipReads.TryGetValue(key,out var read)&&(read.Resolved||read.Attempts>=MaximumOwnershipReadAttempts))return;
        pendingOwnershipReads[key]=(slot,expandedFamily);
        StartPendingOwnershipRead();
    }
    /// <summary>
    /// Takes the first pending key that is neither resolved nor exhausted. The attempt is counted
    /// only after the read was written and the connection survived.
    /// </summary>
    private void StartPendingOwnershipRead()
    {
        if(!CanSendOwnershipRead)return;
        KeyValuePair<int,(int Slot,bool Expanded)>next;
        do
        {
            if(pendingOwnershipReads.Count==0)return;
            next=pendingOwnershipReads.First();
            pendingOwnershipReads.Remove(next.Key);
        }while(ownershipReads.TryGetValue(next.Key,out var read)&&(read.Resolved||read.Attempts>=MaximumOwnershipReadAttempts));
        var (slot,expandedFamily)=next.Value;
        var request=LocoNetLocomotivePackets.Read(slot,expandedFamily);
        ownershipRead=new LocoNetOwnershipRead(slot,expandedFamily,request);
        StartDialogue(request,Now());
        if(Terminal||ownershipRead is null)return;
        var previous=ownershipReads.GetValueOrDefault(next.Key);
        ownershipReads[next.Key]=(previous.Attempts+1,previous.Resolved);
    }
    /// <summary>
    /// Requeues every in-use, unconsisted slot held by another throttle, forgetting earlier
    /// attempts, so each is read afresh when the lane allows.
    /// </summary>
    private void RefreshKnownForeignOwnership()
    {
        if(role!=LocoNetConnectionRole.CommandStation||locomotives is null)return;
        var count=0;
        foreach(var observed in locomotives.Snapshot())
        {
            var slot=observed.Slot;
            if(!slot.InUse||slot.UpConsisted||slot.ThrottleId==LocalThrottleId)continue;
            if(slot.ExpandedProtocol&&expanded!=LocoNetExpandedSupport.Expanded)continue;
            var key=OwnershipKey(slot.SlotNumber,slot.ExpandedProtocol);
            ownershipReads.Remove(key);
            pendingOwnershipReads[key]=(slot.SlotNumber,slot.ExpandedProtocol);
            count++;
        }
        Trace($"requested fresh ownership reports slots={count}");
        StartPendingOwnershipRead();
    }
    /// <summary>
    /// Recognises slot status changes in four frame forms, but only when the masked status field is
    /// not 0x30. The slot must already be known, and its number must lie in the range for its
    /// family, which a known expanded slot forces.
    /// </summary>
    private bool TryChangedSlotStatus(byte[]packet,out int slot,out bool expandedFamily)
    {
        slot=0;expandedFamily=false;
        if(packet.Length==4&&packet[0]==0xB5&&(packet[2]&0x30)!=0x30)slot=packet[1];
        else if(packet.Length==6&&packet[0]==0xD4&&(packet[1]&0x7C)==0x38&&packet[3]==0x60&&(packet[4]&0x30)!=0x30){slot=((packet[1]&0x03)<<7)|packet[2];expandedFamily=true;}
        else if(packet.Length==14&&packet[0]==0xEF&&(packet[3]&0x30)!=0x30)slot=packet[2];
        else if(packet.Length==21&&packet[0]==0xEE&&(packet[2]&0x7C)==0&&(packet[4]&0x30)!=0x30){slot=((packet[2]&0x03)<<7)|packet[3];expandedFamily=true;}
        else return false;
        var known=locomotives?.Find(slot);
        if(known is null)return false;
        expandedFamily|=known.Slot.ExpandedProtocol;
        return expandedFamily?LocoNetSlotReceiver.IsExpandedSlot(slot):LocoNetSlotReceiver.IsLegacySlot(slot);
    }
    /// <summary>
    /// Any frame arriving while the read is open is consumed here. Only a matching reply of the
    /// right family and slot that produced a new observation resolves it. A 0xB4 with 0x00 or 0x3B
    /// ends the read unresolved, leaving it open to retry.
    /// </summary>
    private bool HandleOwnershipReadReply(byte[]packet,long previousSequence)
    {
        if(ownershipRead is null||dialogue is null||!echo||dialogue!=ownershipRead.Request)return false;
        if(packet[0]==0xB4)
        {
            if(packet.Length!=4||packet[1] is not(0x00 or 0x3B))return false;
            ClearOwnershipReadDialogue();
            return true;
        }
        var expandedRead=ownershipRead.Expanded;
        var legacy=packet.Length==14&&packet[0]==0xE7;
        var extended=packet.Length==21&&packet[0]==0xE6;
        if(expandedRead?!extended:!legacy)return true;
        var slot=legacy?packet[2]:((packet[2]&0x03)<<7)|packet[3];
        if(slot!=ownershipRead.SlotNumber)return true;
        var observed=locomotives?.Find(slot);
        if(observed is null||observed.Sequence<=previousSequence||observed.Opcode!=packet[0]||observed.Slot.ExpandedProtocol!=expandedRead)return true;
        Trace($"slot report slot={slot} address={observed.Slot.Address} status={observed.Slot.SlotStatus} controller={observed.Slot.ThrottleId}");
        ResolveOwnershipRead(slot);
        ClearOwnershipReadDialogue();
        return true;
    }
    /// <summary>
    /// Marks both family keys resolved, but only those already tracked.
    /// </summary>
    private void ResolveOwnershipRead(int slot)
    {
        foreach(var expandedFamily in new[]{false,true})
        {
            var key=OwnershipKey(slot,expandedFamily);
            if(ownershipReads.TryGetValue(key,out var read))ownershipReads[key]=(read.Attempts,true);
        }
    }
    private void ClearOwnershipReadDialogue()
    {
        if(ownershipRead is null)return;
        if(dialogue==ownershipRead.Request){dialogue=null;echo=false;}
        ownershipRead=null;
    }
    private void RetireOwnershipReads()
    {
        ClearOwnershipReadDialogue();
        ownershipReads.Clear();
        pendingOwnershipReads.Clear();
    }
    /// <summary>
    /// Legacy throttle frames 0xA0 to 0xA3 name a slot with no known state. The 0xD5 form names an
    /// expanded-range slot with no known expanded state, ignoring frames with the masked bits shown
    /// set.
    /// </summary>
    private bool TryUnknownThrottleSlot(byte[]packet,out int slot,out bool expandedFamily)
    {
        slot=0;expandedFamily=false;
        if(packet.Length<4)return false;
        if(packet[0]is >= 0xA0 and <= 0xA3)
        {
            if(packet.Length!=4)return false;
            slot=packet[1];
            return LocoNetSlotReceiver.IsLegacySlot(slot)&&locomotives?.Find(slot)is null;
        }
        if(packet[0]!=0xD5||packet.Length!=6||(packet[1]&0x44)!=0)return false;
        if((packet[1]&0x38)==0x38)return false;
        slot=((packet[1]&0x03)<<7)|packet[2];
        expandedFamily=true;
        var known=locomotives?.Find(slot);
        return LocoNetSlotReceiver.IsExpandedSlot(slot)&&(known is null||!known.Slot.ExpandedProtocol);
    }
    public Guid? CurrentSignalOutputEpoch()
    {
        lock(gate)return LocomotiveReady?input!.Epoch:null;
    }
    /// <summary>
    /// Steady danger is captured through the authority under the given lease. Any other output
    /// needs a positive fence issued under the same lease, free of manual refusals and still
    /// current.
    /// </summary>
    public LocoNetSignalOutputFence?CaptureSignalOutputFence(NativeHardwareOperatingLease lease,NativeSignalOutputCommand command,HardwareCommandFence?positive)
    {
        lock(gate)
        {
            if(phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation||expanded is not(LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly)||input is null||command.ConnectionId!=ConnectionId||command.Address is < 1 or > 2048)return null;
            if(command.IsSteadyDanger)
            {
                var danger=authority.CaptureSignalDanger(lease,input.Epoch,command);
                return danger is null?null:new LocoNetSignalOutputFence(this,input.Epoch,command,null,danger);
            }
            return positive is not null&&ReferenceEquals(positive.NativeManualLease,lease)&&NativePositiveRefusal(positive)is null&&authority.IsCurrent(positive)?new LocoNetSignalOutputFence(this,input.Epoch,command,positive,null):null;
        }
    }
    /// <summary>
    /// The fence must match the command, and exactly one of its positive or danger parts must be
    /// set, matching whether the command is steady danger.
    /// </summary>
    public Task<HardwareWriteResult>SetSignalOutputAsync(NativeSignalOutputCommand command,LocoNetSignalOutputFence fence,Func<Func<HardwareWriteResult>,HardwareWriteResult>writeWhileCurrent,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            if(!ReferenceEquals(fence.Source,this)||fence.Command!=command||command.ConnectionId!=ConnectionId||command.Address is < 1 or > 2048||command.IsSteadyDanger!=(fence.Danger is not null)||(fence.Positive is null)==(fence.Danger is null))return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation)return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var completion=new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if(!commands.Writer.TryWrite(new LocoNetSignalOutputIntent(command,fence,writeWhileCurrent,cancellation,completion){AdmittedAt=clock.GetTimestamp()}))completion.SetResult(HardwareWriteResult.Refuse("hardware_command_queue_full"));
            else admittedAccessoryWork++;
            return completion.Task;
        }
    }
    /// <summary>
    /// Writes the signal's switch request at most once. If the authority path accepts without ever
    /// reaching the write, the result is refused with "signal_output_not_written". An uncertain
    /// write faults the connection.
    /// </summary>
    private HardwareWriteResult ExecuteSignal(LocoNetSignalOutputIntent intent)
    {
        var enteredWrite=false;
        try
        {
            var command=intent.Command;
            if(intent.Cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||role!=LocoNetConnectionRole.CommandStation||input is null)return HardwareWriteResult.Refuse("connection_not_actuating");
            if(!ReferenceEquals(intent.Fence.Source,this)||intent.Fence.InputEpoch!=input.Epoch)return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if(dialogue is not null)return HardwareWriteResult.Refuse(ReplyLaneBusy);
            var danger=intent.Fence.Danger;
            var result=danger is not null?authority.WriteSignalDanger(danger,input.Epoch,command,WriteCurrent):authority.Write(intent.Fence.Positive!,WriteCurrent);
            if(result.Accepted&&!enteredWrite)return HardwareWriteResult.Refuse("signal_output_not_written");
            if(result.EffectUncertain)Fault("transport_write_failed");
            else if(result.Reason=="sensor_input_tenure_lost")Fault(result.Reason);
            return result;
            HardwareWriteResult WriteCurrent()=>intent.WriteWhileCurrent(()=>feedback.WriteWhileCurrent(input!,Write));
            HardwareWriteResult Write()
            {
                if(enteredWrite)return HardwareWriteResult.Refuse("signal_output_already_written");
                if(intent.Cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if(Terminal)return HardwareWriteResult.Refuse("connection_not_actuating");
                var positive=intent.Fence.Positive;
                if(positive is not null&&NativePositiveRefusal(positive)is{}refusal)return HardwareWriteResult.Refuse(refusal);
                enteredWrite=true;
                return WritePacket(LocoNetPackets.Turnout(command.Address,command.Thrown?TurnoutPosition.Reverse:TurnoutPosition.Normal,true));
            }
        }
        catch
        {
            Fault("output_worker_failed");
            return new(false,"output_worker_failed",enteredWrite);
        }
    }
    /// <summary>
    /// Only fences under a native manual lease are checked. They need track power proven on and a
    /// valid manual authorization.
    /// </summary>
    private string?NativePositiveRefusal(HardwareCommandFence fence)
    {
        if(fence.NativeManualLease is null)return null;
        if(!DeviceResetPowerCurrent)return "native_manual_track_power_not_on";
        var refusal=HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
        if(refusal is not null)return refusal;
        return DeviceResetPowerCurrent?null:"native_manual_track_power_not_on";
    }
    /// <summary>
    /// Serves the switch lane in priority order: first the request in flight (resend after a
    /// refusal, give up, time out its echo, or settle it after the acceptance window), then a due
    /// OFF, then interrogate frames, then queued accessory intents. Each pass ends once nothing
    /// more can move now.
    /// </summary>
    private void PumpSwitchRequests(long now)
    {
        if(Terminal)return;
        if(dialogue is null)replyLaneHeldSince=null;
        RefillSwitchTokens(now);
        while(!Terminal)
        {
            var flight=switchInFlight;
            if(flight is not null)
            {
                if(flight.RefusedAt is{}refusedAt)
                {
                    // A refused request is given up if it may never be repeated or if its budget
                    // since the first write has run out. Otherwise it is resent after RetryDelay,
                    // once no dialogue holds the lane.
                    if(flight.NeverRepeated||Elapsed(flight.FirstWrittenAt,now)>=flight.Budget)
                    {
                        switchesRefused++;
                        Trace($"switch request address={LocoNetSwitchRequestPacing.Address(flight.Packet)} still refused after {flight.Refusals} refusals; giving it up");
                        EndSwitchRequest(flight,HardwareWriteResult.Refuse(SwitchRequestRefused));
                        continue;
                    }
                    if(Elapsed(refusedAt,now)<LocoNetSwitchRequestPacing.RetryDelay||dialogue is not null)return;
                    var resent=flight.Resend();
                    if(!resent.Accepted)
                    {
                        EndSwitchRequest(flight,resent);
                        if(resent.EffectUncertain)Fault("transport_write_failed");
                        continue;
                    }
                    flight.RefusedAt=null;
                    flight.WrittenAt=Now();
                    flight.EchoedAt=null;
                    switchResends++;
                    return;
                }
                if(flight.EchoedAt is not{}echoedAt)
                {
                    // No echo within 5 s leaves the effect unknown, so the request ends
                    // unconfirmed and uncertain.
                    if(Elapsed(flight.WrittenAt,now)<EchoDeadline)return;
                    Trace($"switch request address={LocoNetSwitchRequestPacing.Address(flight.Packet)} was never echoed by the bus; its effect is unknown");
                    EndSwitchRequest(flight,new(false,SwitchRequestUnconfirmed,true));
                    continue;
                }
                if(Elapsed(echoedAt,now)<LocoNetSwitchRequestPacing.AcceptanceWindow)return;
                // After the acceptance window, the request is accepted only once the read loop has
                // provably handled bytes received past that window. Otherwise it gets up to 5 s
                // from the echo before ending unconfirmed.
                if(!ReadThrough(echoedAt))
                {
                    if(Elapsed(echoedAt,now)<EchoDeadline)return;
                    Trace($"switch request address={LocoNetSwitchRequestPacing.Address(flight.Packet)}: the read loop did not catch up past its window; its effect is unknown");
                    EndSwitchRequest(flight,new(false,SwitchRequestUnconfirmed,true));
                }
                else EndSwitchRequest(flight,new(true,null,false),now);
                continue;
            }
            // OFFs take priority over new work and ignore the token bucket, and an interrogate
            // frame needs one token.
            if(dialogue is null&&DueOff(now)is{}off){StartOff(off);continue;}
            if(interrogateQueue.Count>0&&dialogue is null)
            {
                if(switchTokens<1)return;
                StartInterrogateFrame();
                continue;
            }
            if(!commands.Reader.TryPeek(out var next))return;
            if(dialogue is not null)
            {
                replyLaneHeldSince??=now;
                // A queued intent waits for the dialogue lane at most ReplyLaneWait, counted from
                // the later of when the lane was first found held and when the intent was
                // admitted. It is then refused.
                if(Elapsed(Math.Max(replyLaneHeldSince.Value,next.AdmittedAt),now)<ReplyLaneWait||!commands.Reader.TryRead(out next))return;
                Trace($"a queued accessory command waited {ReplyLaneWait.TotalSeconds:0} s for the reply lane; refusing it");
                next.Refuse(ReplyLaneBusy);
                if(admittedAccessoryWork>0)admittedAccessoryWork--;
                SignalLaneProgress();
                continue;
            }
            if(switchTokens<Cost(next)||!commands.Reader.TryRead(out next))return;
            StartAccessoryIntent(next);
        }
    }
    /// <summary>
    /// An extended immediate packet costs nothing. A plain turnout costs 1, or 2 when an OFF
    /// follows, and a signal costs 1, so a full bucket of 24 covers twelve turnouts with OFFs in a
    /// row.
    /// </summary>
    private double Cost(LocoNetAccessoryIntent intent)=>intent is LocoNetTurnoutIntent turnout?turnout.Extended is not null?0:1+(OffAfter(turnout).HasValue?1:0):1;
    /// <summary>
    /// No OFF for extended packets, never-repeated addresses, or when the switch-off setting
    /// (intent first, then connection) is off. The duration comes from the intent's switch time,
    /// falling back to the connection's.
    /// </summary>
    private TimeSpan? OffAfter(LocoNetTurnoutIntent command)
    {
        if(command.Extended is not null||LocoNetSwitchRequestPacing.NeverRepeated(command.Address)||!(command.Settings?.SendSwitchOff??turnouts.SendSwitchOff))return null;
        return TurnoutSwitchTime.For(command.Settings?.SwitchTimeMs,turnouts.SwitchTimeMilliseconds);
    }
    /// <summary>
    /// The first call only starts the clock. After that the bucket refills at 2.5 tokens per second
    /// up to 24, so an empty bucket holds 10 tokens after 4 s.
    /// </summary>
    private void RefillSwitchTokens(long now)
    {
        if(!switchTokensStarted){switchTokensStarted=true;switchTokensAt=now;return;}
        var seconds=Elapsed(switchTokensAt,now).TotalSeconds;
        switchTokensAt=now;
        switchTokens=Math.Min(24,switchTokens+seconds*2.5);
    }
    /// <summary>
    /// Reports an ON request as another device's command unless it is the request in flight or
    /// repeats the last ended one within 10 s, since both are this process's own echoes.
    /// </summary>
    private void ObserveForeignSwitchRequest(byte[]packet,long now)
    {
        if(!LocoNetSwitchRequestPacing.TryReadRequest(packet,out var address,out var position,out var isOn)||!isOn||LocoNetSwitchRequestPacing.NeverRepeated(address))return;
        if(switchInFlight is{}flight&&packet.AsSpan().SequenceEqual(flight.Packet))return;
        if(lastEndedSwitch is{}ended&&packet.AsSpan().SequenceEqual(ended.Packet)&&Elapsed(ended.At,now)<EchoDeadline*2)return;
        if(input is null||!feedback.ReportTurnout(input,TurnoutFeedbackAddress.Native(ConnectionId,address),position,TurnoutReportKind.AnotherDevicesCommand)){Fault("sensor_input_tenure_lost");return;}
        Trace($"another device commanded turnout {address} {(position==TurnoutPosition.Normal?"closed":"thrown")}");
    }
    private void ObserveSwitchEcho(byte[]packet,long now)
    {
        if(switchInFlight is{}flight&&flight.EchoedAt is null&&packet.AsSpan().SequenceEqual(flight.Packet))flight.EchoedAt=now;
    }
    /// <summary>
    /// Counts only for an echoed immediate packet, with no refusal pending, and an answer carried
    /// by a read that started within the acceptance window of the echo. It is ignored while a
    /// locomotive immediate ack is awaited. Any answer other than accepted or denied marks the
    /// station busy for a resend.
    /// </summary>
    private void ObserveImmediateAnswer(ImmediateAnswerKind answer,long now)
    {
        var flight=switchInFlight;
        if(flight is null||!flight.Immediate||flight.RefusedAt is not null||flight.EchoedAt is not{}echoedAt||Elapsed(echoedAt,processingReadStartedAt)>=LocoNetSwitchRequestPacing.AcceptanceWindow)return;
        if(locomotiveDialogue is{Stage:LocoNetCommandStage.ImmediateAck})return;
        if(answer==ImmediateAnswerKind.Accepted){EndSwitchRequest(flight,new(true,null,false));return;}
        if(answer==ImmediateAnswerKind.Denied)
        {
            switchesRefused++;
            Trace("an immediate packet was denied by the command station");
            EndSwitchRequest(flight,HardwareWriteResult.Refuse(ImmediatePacketDenied));
            return;
        }
        flight.RefusedAt=now;
        flight.Refusals++;
        if(flight.Refusals==1)Trace("an immediate packet found the command station busy; sending it again");
    }
    /// <summary>
    /// Any refusal empties the bucket, but it is charged to the request in flight only under the
    /// same echo-and-window rule as an immediate answer.
    /// </summary>
    private void ObserveSwitchRefusal(long now)
    {
        switchRefusals++;
        switchTokens=0;
        var flight=switchInFlight;
        if(flight is null||flight.Immediate||flight.RefusedAt is not null||flight.EchoedAt is not{}echoedAt||Elapsed(echoedAt,processingReadStartedAt)>=LocoNetSwitchRequestPacing.AcceptanceWindow)return;
        flight.RefusedAt=now;
        flight.Refusals++;
        if(flight.Refusals==1)Trace($"switch request address={LocoNetSwitchRequestPacing.Address(flight.Packet)} refused by the command station; sending it again");
    }
    /// <summary>
    /// Frees the lane, remembers the packet so its echoes are not reported as foreign, and for an
    /// accepted plain request reserves its turn on the rails before settling.
    /// </summary>
    private void EndSwitchRequest(LocoNetSwitchRequest flight,HardwareWriteResult result,long? now=null)
    {
        if(ReferenceEquals(switchInFlight,flight))switchInFlight=null;
        lastEndedSwitch=(flight.Packet,flight.WrittenAt);
        if(now is{}settledAt&&result.Accepted&&!result.EffectUncertain&&!flight.Immediate)flight.OnRailsAfter=QueueOnRails(flight.EchoedAt??flight.WrittenAt,settledAt);
        flight.Settle(result);
        SignalLaneProgress();
    }
    /// <summary>
    /// Requests reach the rails one StationRailsInterval apart. Example: echoes at t=0 and t=0.05,
    /// both settled at t=0.2. The first starts at 0, delay 0, and clears at 0.333. The second
    /// starts at 0.333, giving a delay of 0.133 s, and clears at 0.667.
    /// </summary>
    private TimeSpan QueueOnRails(long reached,long now)
    {
        var start=stationQueueClearsAt is{}clears&&clears>reached?clears:reached;
        stationQueueClearsAt=start+(long)(StationRailsInterval.TotalSeconds*clock.TimestampFrequency);
        return start<=now?TimeSpan.Zero:Elapsed(now,start);
    }
    /// <summary>
    /// True when a fully handled read began at least the acceptance window after the echo, or when
    /// the receive still pending started at or after the echo, meaning every byte received earlier
    /// has been handled.
    /// </summary>
    private bool ReadThrough(long echoed)
    {
        if(processedReadStartedAt!=long.MinValue&&Elapsed(echoed,processedReadStartedAt)>=LocoNetSwitchRequestPacing.AcceptanceWindow)return true;
        var receive=pendingReceive;
        return receive is not null&&!receive.IsCompleted&&receiveStartedAt>=echoed;
    }
    private void SignalLaneProgress()
    {
        var previous=laneProgress;
        laneProgress=new(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.TrySetResult();
    }
    /// <summary>
    /// Returns the first armed OFF whose duration has passed. The now - StartedAt check skips OFFs
    /// armed to start later, which ArmPulse allows when the ON waits its turn on the rails.
    /// </summary>
    private LocoNetPendingPulseOff?DueOff(long now)
    {
        foreach(var off in pulses)if(off.Armed&&now-off.StartedAt>=0&&Elapsed(off.StartedAt,now)>=off.Duration)return off;
        return null;
    }
    /// <summary>
    /// The OFF is disarmed first so it is not picked again, then it occupies the lane as a request
    /// with the OFF retry budget. A failed write settles it at once.
    /// </summary>
    private void StartOff(LocoNetPendingPulseOff off)
    {
        var index=pulses.IndexOf(off);
        off=off with{Armed=false};
        pulses[index]=off;
        var result=WritePacket(off.Packet);
        if(!result.Accepted)
        {
            SettleOff(off.Completion,result);
            if(result.EffectUncertain)Fault("transport_write_failed");
            return;
        }
        switchInFlight=new(off.Packet,Now(),LocoNetSwitchRequestPacing.OffRetryBudget,false,()=>WritePacket(off.Packet),settled=>SettleOff(off.Completion,settled)){Off=off.Completion};
    }
    /// <summary>
    /// Removes the pulse and releases the tenures it held. Only the first settlement counts, and a
    /// failed OFF is traced because the coil may still be powered.
    /// </summary>
    private void SettleOff(TaskCompletionSource<HardwareWriteResult>completion,HardwareWriteResult result)
    {
        var index=pulses.FindIndex(pending=>ReferenceEquals(pending.Completion,completion));
        if(index>=0)
        {
            var settled=pulses[index];
            pulses.RemoveAt(index);
            settled.Tenures?.Release();
        }
        if(!completion.TrySetResult(result)||result.Accepted)return;
        Trace("an OFF the command station did not take ("+(result.Reason??"unconfirmed")+"); its coil may still be powered");
    }
    private void ArmPulse(TaskCompletionSource<HardwareWriteResult>completion,long at)
    {
        var index=pulses.FindIndex(pending=>ReferenceEquals(pending.Completion,completion));
        if(index>=0)pulses[index]=pulses[index] with{Armed=true,StartedAt=at};
    }
    /// <summary>
    /// Runs one intent from the channel inside an output snapshot scope. When nothing is held in
    /// flight afterwards, the intent no longer counts as admitted work.
    /// </summary>
    private void StartAccessoryIntent(LocoNetAccessoryIntent command)
    {
        using var scope=outputSnapshot.Begin(SnapshotLocked());
        var held=false;
        try
        {
            if(command is LocoNetTurnoutIntent turnout)
            {
                writtenSwitchOn=null;
                writtenTenures=null;
                held=HoldTurnout(turnout,Execute(turnout));
            }
            else if(command is LocoNetSignalOutputIntent signal)held=HoldSignal(signal,ExecuteSignal(signal));
        }
        catch
        {
            Fault("output_worker_failed");
            command.Refuse("output_worker_failed",true);
        }
        finally
        {
            writtenSwitchOn=null;
            writtenTenures=null;
            if(!held&&admittedAccessoryWork>0)admittedAccessoryWork--;
        }
    }
    /// <summary>
    /// A failed or uncertain ON completes at once, but any OFF record is armed and given the
    /// tenures so the OFF still goes out. Otherwise the tokens are spent and the ON stays in
    /// flight, resending through AdmitTurnoutWrite in resend mode.
    /// </summary>
    private bool HoldTurnout(LocoNetTurnoutIntent turnout,LocoNetPulseDispatch dispatch)
    {
        var tenures=writtenTenures??new LocoNetWriteTenures();
        if(turnout.Extended is{}extended)return HoldImmediate(turnout,extended,dispatch,tenures);
        var off=writtenSwitchOn;
        if(!dispatch.PulseOn.Accepted||dispatch.PulseOn.EffectUncertain||Terminal)
        {
            if(off is not null){ArmPulse(off,lastClock);HandTenures(off,tenures);}
            else tenures.Release();
            turnout.Completion.TrySetResult(dispatch);
            return false;
        }
        var packet=LocoNetPackets.Turnout(turnout.Address,turnout.Position,true);
        switchTokens-=Cost(turnout);
        LocoNetSwitchRequest?request=null;
        request=new(packet,Now(),LocoNetSwitchRequestPacing.CommandRetryBudget,LocoNetSwitchRequestPacing.NeverRepeated(turnout.Address),()=>AdmitTurnoutWrite(turnout,tenures,true,()=>WritePacket(packet)),result=>
        {
            if(off is not null)
            {
                // The OFF is armed to start once the ON reaches the rails and keeps the tenures
                // until it settles. A failed ON turns the caller's result into that failure but
                // keeps the OFF task.
                ArmPulse(off,lastClock+(long)(request!.OnRailsAfter.TotalSeconds*clock.TimestampFrequency));
                HandTenures(off,tenures);
            }
            else tenures.Release();
            if(admittedAccessoryWork>0)admittedAccessoryWork--;
            if(input is not null)feedback.SettleTurnoutAcceptance(input,TurnoutFeedbackAddress.Native(ConnectionId,turnout.Address),turnout.Position,result.Accepted,result.Reason,request!.OnRailsAfter);
            turnout.Completion.TrySetResult(result.Accepted?dispatch:new LocoNetPulseDispatch(result,dispatch.PulseOff));
        });
        switchInFlight=request;
        return true;
    }
    /// <summary>
    /// An extended packet goes through the lane as an immediate request with no OFF. Its tenures
    /// are released when it settles, and its readings are settled with no rails delay.
    /// </summary>
    private bool HoldImmediate(LocoNetTurnoutIntent turnout,NmraExtendedAccessory extended,LocoNetPulseDispatch dispatch,LocoNetWriteTenures tenures)
    {
        if(!dispatch.PulseOn.Accepted||dispatch.PulseOn.EffectUncertain||Terminal)
        {
            tenures.Release();
            turnout.Completion.TrySetResult(dispatch);
            return false;
        }
        var packet=LocoNetPackets.ImmediatePacket(extended.Packet,3);
        switchInFlight=new(packet,Now(),LocoNetSwitchRequestPacing.CommandRetryBudget,false,()=>AdmitTurnoutWrite(turnout,tenures,true,()=>WritePacket(packet)),result=>
        {
            tenures.Release();
            if(admittedAccessoryWork>0)admittedAccessoryWork--;
            if(input is not null)feedback.SettleTurnoutAcceptance(input,turnout.Readings,result.Accepted,result.Reason,TimeSpan.Zero);
            turnout.Completion.TrySetResult(result.Accepted?dispatch:new LocoNetPulseDispatch(result,null));
        }){Immediate=true};
        return true;
    }
    /// <summary>
    /// Moves the tenures onto the pending OFF so they outlive the ON; if the OFF is already gone,
    /// they are released now.
    /// </summary>
    private void HandTenures(TaskCompletionSource<HardwareWriteResult>off,LocoNetWriteTenures tenures)
    {
        var index=pulses.FindIndex(pending=>ReferenceEquals(pending.Completion,off));
        if(index>=0){pulses[index]=pulses[index] with{Tenures=tenures};return;}
        tenures.Release();
    }
    /// <summary>
    /// A written signal output stays in flight like a turnout ON, costing one token.
    /// </summary>
    private bool HoldSignal(LocoNetSignalOutputIntent signal,HardwareWriteResult result)
    {
        if(!result.Accepted||result.EffectUncertain||Terminal)
        {
            signal.Completion.TrySetResult(result);
            return false;
        }
        var command=signal.Command;
        var packet=LocoNetPackets.Turnout(command.Address,command.Thrown?TurnoutPosition.Reverse:TurnoutPosition.Normal,true);
        switchTokens--;
        switchInFlight=new(packet,Now(),LocoNetSwitchRequestPacing.CommandRetryBudget,LocoNetSwitchRequestPacing.NeverRepeated(command.Address),()=>ResendSignal(signal,packet),settled=>
        {
            if(admittedAccessoryWork>0)admittedAccessoryWork--;
            signal.Completion.TrySetResult(settled);
        });
        return true;
    }
    /// <summary>
    /// A resend under a positive fence is written only while that fence is still current, and a
    /// stale fence refuses it.
    /// </summary>
    private HardwareWriteResult ResendSignal(LocoNetSignalOutputIntent signal,byte[]packet)
    {
        if(signal.Cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
        if(Terminal||input is null)return HardwareWriteResult.Refuse("connection_not_actuating");
        var positive=signal.Fence.Positive;
        if(positive is null)return WritePacket(packet);
        return authority.UseCurrent(positive,()=>NativePositiveRefusal(positive)is{}refusal?HardwareWriteResult.Refuse(refusal):WritePacket(packet),()=>HardwareWriteResult.Refuse("hardware_authority_stale"));
    }
    /// <summary>
    /// Clears the interrogate sweep and settles the request in flight. A normal request ends
    /// uncertain. An OFF that had not been refused counts as accepted, and SettleOff removes it
    /// from the pending list before FlushOffs runs.
    /// </summary>
    private void EndSwitchLaneForShutdown(string terminalReason)
    {
        interrogateQueue.Clear();
        var flight=switchInFlight;
        if(flight is null)return;
        switchInFlight=null;
        if(flight.Off is null)flight.Settle(new(false,terminalReason,true));
        else if(flight.RefusedAt is null)flight.Settle(new(true,null,false));
        SignalLaneProgress();
    }
    /// <summary>
    /// Serves slot observations after the cursor only while the connection is connected, its tenure
    /// is current and its proof is valid, and attaches that proof to the batch.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor)
    {
        lock(gate)
        {
            if(Terminal||locomotives is null||input is null||!feedback.IsCurrent(input.Input,input.Epoch)||phase!=LocoNetConnectionPhase.Connected||!input.Proof.IsValid)return LocoNetInputBatch.Fail("loconet_input_unavailable",default,default,default,0);
            var batch=locomotives.Read(ConnectionId,cursor);
            if(!batch.Success)return batch;
            return batch with{InputProof=input.Proof};
        }
    }
    /// <summary>
    /// Needs locomotive readiness and a present operator.
    /// </summary>
    public LocoNetTrackPowerFence?CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        lock(gate)return LocomotiveReady&&operatorIdentity.IsPresent?new LocoNetTrackPowerFence(this,input!.Epoch,operatorIdentity):null;
    }
    /// <summary>
    /// The fence is checked before the write, again inside TryUseCurrentInput, and once more after
    /// an accepted write, which becomes uncertain if the tenure was lost. An accepted power on
    /// starts an interrogate sweep.
    /// </summary>
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            var refusal=Refusal();
            if(refusal is not null)return HardwareWriteResult.Refuse(refusal);
            var result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if(input is not null)
                feedback.TryUseCurrentInput(input,()=>
                {
                    var current=Refusal();
                    if(current is not null){result=HardwareWriteResult.Refuse(current);return;}
                    result=WritePacket(LocoNetPackets.Complete([0x83]));
                    if(result.Accepted&&!(LocomotiveReady&&ReferenceEquals(fence.Source,this)&&fence.InputEpoch==input?.Epoch))result=new(false,"connection_tenure_lost_after_write",true);
                    if(!result.Accepted&&result.EffectUncertain)Fault("transport_write_failed");
                    if(result.Accepted)Interrogate(Now(),"track_power_on");
                });
            return result;
        }
        string?Refusal()
        {
            if(!LocomotiveReady)return "connection_not_actuating";
            if(fence is null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch||!fence.Operator.IsPresent)return "connection_tenure_mismatch";
            return cancellation.IsCancellationRequested?"hardware_command_cancelled":null;
        }
    }
    /// <summary>
    /// Turning power off retires all motion and takeovers before the write, even if the write then
    /// fails.
    /// </summary>
    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
            globalStopEpoch++;
            RetireStoppedMotion(null);
            return WriteSafety(fence,null,LocoNetPackets.Complete([0x82]),()=>{});
        }
    }
    // A clock that runs backwards faults the connection rather than counting as elapsed time.
    private long Now()
    {
        try
        {
            var now=clock.GetTimestamp();
            if(now<lastClock)throw new InvalidOperationException("LocoNet clock regressed.");
            lastClock=now;return now;
        }
        catch{Fault("loconet_clock_failed");throw;}
    }
    /// <summary>
    /// Both values are clock timestamps, so the conversion uses the same clock.
    /// </summary>
    private TimeSpan Elapsed(long from,long to)=>clock.GetElapsedTime(from,to);
    private bool Terminal=>phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;
    private void Fault(string failure)=>Finish(LocoNetConnectionPhase.Faulted,failure);
    // A graceful shut-down: same teardown as a fault, but ends Closed.
    public void Close(string closedReason="connection_closed"){lock(gate)Finish(LocoNetConnectionPhase.Closed,closedReason);}
    // Retries releasing the transport after a terminal transition; never admits another write.
    public bool RetryTerminalTransportRelease()
    {
        lock(gate)
        {
            if(!Terminal)return false;
            if(transportReleased)return true;
            try{transport.Dispose();transportReleased=true;return true;}
            catch(Exception){return false;}
        }
    }
    private void Trace(string message)=>RuntimeTrace.Write($"loconet {ConnectionId:D} {message}");
    /// <summary>
    /// Runs once. The terminal phase is set first so every later check refuses new work. Then
    /// locomotive control, ownership reads, inventory, the dialogue and the switch lane are
    /// retired, OFFs are flushed, the loops are stopped and the transport is disposed. A failed
    /// dispose makes the end Faulted even when closing.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal,string terminalReason)
    {
        if(Terminal)return;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports} answered={(tracedFirstAnswer?"yes":"no")}");
        phase=terminal;reason=terminalReason;input?.Proof.Retire();RetireLocomotiveControl(terminalReason);RetireOwnershipReads();ClearInventoryRead();inventoryTap?.Writer.TryComplete();inventoryTap=null;dialogue=null;trackPower=null;stoppedByAnotherDevice=null;locomotives=null;
        if(input is not null)feedback.CloseInput(input);
        EndSwitchLaneForShutdown(terminalReason);
        FlushOffs();lifetime.Cancel();
        try{transport.Dispose();transportReleased=true;}
        catch(Exception)
        {
            // The port stays held; RetryTerminalTransportRelease tries again.
            phase=LocoNetConnectionPhase.Faulted;reason="transport_dispose_failed";
        }
        commands.Writer.TryComplete();
        // Intents still queued are refused and no longer count as admitted work.
        while(commands.Reader.TryRead(out var command)){command.Refuse("connection_not_actuating");if(admittedAccessoryWork>0)admittedAccessoryWork--;}
        ready.TrySetResult(Snapshot());
        learnFunctions.Clear();
        learn?.ConnectionEnded(ConnectionId,terminalReason);
    }

    // Track power is proven on only by a fresh report taken under the connection's current tenure.
    private bool DeviceResetPowerCurrent
    {
        get
        {
            if(!LocomotiveReady)return false;
            var fence=trackPower;
            return fence is not null&&fence.IsOn&&fence.Sequence>0&&fence.ConnectionEpoch==ConnectionEpoch&&fence.InputEpoch==input!.Epoch;
        }
    }
    /// <summary>
    /// Needs track power proven on and a free lane. The turnout fence carries the authority's
    /// device-reset capture for this lease, address and position.
    /// </summary>
    public LocoNetTurnoutFence?CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease,int address,TurnoutPosition position)
    {
        lock(gate)
        {
            if(!DeviceResetPowerCurrent||dialogue is not null)return null;
            var captured=authority.CaptureDeviceResetTurnout(lease,ConnectionId,input!.Epoch,address,position);
            return captured is null?null:new(this,captured,input.Epoch);
        }
    }
    /// <summary>
    /// Refused while a dialogue holds the lane. An accepted sweep also requeues fresh ownership
    /// reads for every slot held by another throttle.
    /// </summary>
    public HardwareWriteResult RequestStatus(CancellationToken cancellation=default)
    {
        lock(gate)
        {
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||input is null||!feedback.IsCurrent(input.Input,input.Epoch))return HardwareWriteResult.Refuse("connection_not_actuating");
            if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if(dialogue is not null)return HardwareWriteResult.Refuse(ReplyLaneBusy);
            var stationAnswers=Interrogate(Now(),"requested");
            // A poll also asks afresh who holds every slot another throttle is using.
            if(stationAnswers.Accepted)RefreshKnownForeignOwnership();
            return stationAnswers;
        }
    }
    // The stationary-decoder interrogate: switch requests to the interrogation addresses, closed then thrown,
    // sent through the switch-request lane. A later sweep replaces one still going out.
    internal static readonly byte[][]InterrogateSweep=
    [
        LocoNetPackets.Turnout(1017,TurnoutPosition.Normal,false),LocoNetPackets.Turnout(1018,TurnoutPosition.Normal,false),LocoNetPackets.Turnout(1019,TurnoutPosition.Normal,false),LocoNetPackets.Turnout(1020,TurnoutPosition.Normal,false),
        LocoNetPackets.Turnout(1017,TurnoutPosition.Reverse,false),LocoNetPackets.Turnout(1018,TurnoutPosition.Reverse,false),LocoNetPackets.Turnout(1019,TurnoutPosition.Reverse,false),LocoNetPackets.Turnout(1020,TurnoutPosition.Reverse,false)
    ];
    /// <summary>
    /// Feedback reports arriving within 2 s of the latest sweep frame count as its answers.
    /// </summary>
    internal static readonly TimeSpan InterrogateSettleWindow=TimeSpan.FromSeconds(2);

    /// <summary>
    /// Any sweep still going out is replaced and the counters reset. The lane is pumped at once.
    /// The result is the refusal of a frame write made during that pump, or accepted, even when no
    /// frame could go out yet.
    /// </summary>
    private HardwareWriteResult Interrogate(long now,string cause)
    {
        if(Terminal||phase!=LocoNetConnectionPhase.Connected||input is null)return HardwareWriteResult.Refuse("connection_not_actuating");
        var inFlight=switchInFlight;
        if(interrogateQueue.Count>0||inFlight is{Interrogate:true})
            Trace("stationary interrogate asked again while going out; starting it over cause="+cause);
        interrogateQueue.Clear();
        foreach(var frame in InterrogateSweep)interrogateQueue.Enqueue(frame);
        interrogateCause=cause;interrogateWriteRefusal=null;interrogatedAt=now;interrogatedAtUtc=InterrogateClockNow();interrogations++;interrogateReports=0;
        PumpSwitchRequests(now);
        return interrogateWriteRefusal??new(true,null,false);
    }
    // One per lane hold: a fixed sweep, no retries, not supervised for acceptance.
    private void StartInterrogateFrame()
    {
        var frame=interrogateQueue.Dequeue();
        var result=WritePacket(frame);
        // A failed frame write abandons the rest of the sweep, and an uncertain one faults the
        // connection.
        if(!result.Accepted){interrogateQueue.Clear();interrogateWriteRefusal=result;Trace("stationary interrogate write refused cause="+interrogateCause+" reason="+result.Reason);if(result.EffectUncertain)Fault("transport_write_failed");return;}
        switchTokens--;interrogatedAt=Now();
        // Frames are flagged never-repeated, so a refusal ends a frame rather than resending it.
        switchInFlight=new(frame,interrogatedAt,LocoNetSwitchRequestPacing.CommandRetryBudget,true,()=>WritePacket(frame),settled=>{
            if(!settled.Accepted)Trace($"stationary interrogate frame address={LocoNetSwitchRequestPacing.Address(frame)} not accepted reason={settled.Reason}");
            if(interrogateQueue.Count==0)Trace($"wrote stationary interrogate sweep frames={InterrogateSweep.Length} cause={interrogateCause}");
        })
        {Interrogate=true};
    }
    /// <summary>
    /// A clock failure here leaves the UTC time of the sweep empty instead of failing the sweep.
    /// </summary>
    private DateTimeOffset?InterrogateClockNow()
    {
        try{return clock.GetUtcNow();}
        catch(Exception){return null;}
    }
    // Counts feedback reports arriving within the settle window of the latest sweep.
    private void ObserveInterrogateAnswer(long now)
    {
        if(interrogations==0||Elapsed(interrogatedAt,now)>InterrogateSettleWindow)return;
        interrogateReports++;
    }

    // ---- inventory tap ----
    public bool SupportsLocoNetInventory=>true;

    /// <summary>
    /// One inventory bus at a time. The tap keeps at most 4096 frames and drops the oldest when the
    /// reader falls behind. The bus is tied to the current input epoch.
    /// </summary>
    public RenvaTor.Runtime.Core.LocoNetInventory.ILocoNetInventoryBus?OpenLocoNetInventoryBus(RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming timing,out string?refusal)
    {
        lock(gate)
        {
            if(Terminal||phase!=LocoNetConnectionPhase.Connected||input is null||!feedback.IsCurrent(input.Input,input.Epoch)){refusal="loconet_inventory_connection_unavailable";return null;}
            if(inventoryTap is not null){refusal="loconet_inventory_busy";return null;}
            inventoryTap=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(MaximumInventoryTap){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true,SingleWriter=true});
            refusal=null;
            Trace("loconet inventory started");
            return new LiveInventoryBus(this,inventoryTap,input.Epoch,timing);
        }
    }
    /// <summary>
    /// Ends any slot read the bus holds and completes the tap, so the bus's reads return -1 once
    /// drained.
    /// </summary>
    public void CloseLocoNetInventoryBus()
    {
        lock(gate)
        {
            if(inventoryTap is null)return;
            ClearInventoryRead();inventoryTap.Writer.TryComplete();inventoryTap=null;
            Trace("loconet inventory ended");
        }
    }

    internal bool InventoryConnectionCurrent(Guid epoch)
    {
        lock(gate)return InventoryCurrentLocked(epoch);
    }
    private bool InventoryCurrentLocked(Guid epoch)=>!Terminal&&phase==LocoNetConnectionPhase.Connected&&input is not null&&input.Epoch==epoch&&feedback.IsCurrent(input.Input,input.Epoch);
    /// <summary>
    /// Inventory waits also for queued ownership reads, a request in flight and an unfinished
    /// interrogate sweep.
    /// </summary>
    private bool InventoryLaneIdle=>OwnershipLaneIdle&&pendingOwnershipReads.Count==0&&switchInFlight is null&&interrogateQueue.Count==0;
    /// <summary>
    /// A slot query must be one the inventory query list accepts, and it takes the dialogue lane.
    /// The result says whether to retry (lane busy) or give up (connection gone).
    /// </summary>
    private InventoryWrite StartInventoryRead(byte[]query,Guid epoch)
    {
        lock(gate)
        {
            if(!InventoryCurrentLocked(epoch)||inventoryTap is null)return InventoryWrite.Gone;
            if(!InventoryLaneIdle)return InventoryWrite.LaneBusy;
            RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryQueries.RequireListed(query);
            inventoryRead=query;
            StartDialogue(query,Now());
            return Terminal?InventoryWrite.Gone:InventoryWrite.Written;
        }
    }
    // Ends the read on a reply, a parse failure, a timeout, or cancellation.
    private void EndInventoryRead(byte[]query){lock(gate)if(inventoryRead is not null&&ReferenceEquals(inventoryRead,query))ClearInventoryRead();}
    private void ClearInventoryRead()
    {
        if(inventoryRead is null)return;
        if(ReferenceEquals(dialogue,inventoryRead)){dialogue=null;echo=false;}
        inventoryRead=null;
    }
    /// <summary>
    /// The query encodes its slot in byte 1 plus the low two bits of byte 2, and bit 0x40 of byte 2
    /// selects the expanded form. A matching 0xE7 or 0xE6 reply, or a 0xB4 decline with 0x00 or
    /// 0x3B, releases the lane.
    /// </summary>
    private bool HandleInventoryReadReply(byte[]packet)
    {
        if(inventoryRead is not{}query||!echo||!ReferenceEquals(dialogue,query))return false;
        var extended=(query[2]&0x40)!=0;
        var slot=query[1]|((query[2]&0x03)<<7);
        var declined=packet.Length==4&&packet[0]==0xB4&&packet[1] is 0x00 or 0x3B;
        if(!(declined||(!extended&&packet.Length==14&&packet[0]==0xE7&&packet[2]==slot)||(extended&&packet.Length==21&&packet[0]==0xE6&&(((packet[2]&0x03)<<7)|packet[3])==slot)))return false;
        ClearInventoryRead();
        return true;
    }

    /// <summary>
    /// Writes a listed query without opening a dialogue, so replies reach the inventory only
    /// through the tap. An uncertain write faults the connection.
    /// </summary>
    private InventoryWrite WriteInventoryQuestion(byte[]query,Guid epoch)
    {
        lock(gate)
        {
            if(!InventoryCurrentLocked(epoch)||inventoryTap is null)return InventoryWrite.Gone;
            if(!InventoryLaneIdle)return InventoryWrite.LaneBusy;
            RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryQueries.RequireListed(query);
            var refusal=WritePacket(query);
            if(!refusal.Accepted)
            {
                Trace("loconet inventory question refused reason="+refusal.Reason);
                if(refusal.EffectUncertain)Fault("transport_write_failed");
                return InventoryWrite.Gone;
            }
            return InventoryWrite.Written;
        }
    }
    /// <summary>
    /// Starts an interrogate sweep for the inventory and reports whether it was accepted without
    /// ending the connection.
    /// </summary>
    private bool StartInventoryInterrogate(Guid epoch)
    {
        lock(gate)
        {
            if(!InventoryCurrentLocked(epoch))return false;
            return Interrogate(Now(),"inventory").Accepted&&!Terminal;
        }
    }
    private bool InterrogateGoingOut
    {
        get
        {
            lock(gate)return interrogateQueue.Count>0||switchInFlight is{Interrogate:true};
        }
    }
    // Called from Receive under gate.
    private void TapInventory(byte[]packet)=>inventoryTap?.Writer.TryWrite(packet);

    /// <summary>
    /// The inventory's view of the connection. Reads come from the tap, and writes go back through
    /// the driver's gate-guarded helpers under the epoch captured when the bus was opened.
    /// remainder holds the unread tail of a frame larger than the caller's buffer.
    /// </summary>
    private sealed class LiveInventoryBus:RenvaTor.Runtime.Core.LocoNetInventory.ILocoNetInventoryBus
    {
        private readonly LocoNetConnectionRuntime driver;
        private readonly Channel<byte[]>tap;
        private readonly Guid epoch;
        private readonly RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming timing;
        private ReadOnlyMemory<byte>remainder;
        public LiveInventoryBus(LocoNetConnectionRuntime driver,Channel<byte[]>tap,Guid epoch,RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming timing)
        {
            this.driver=driver;
            this.tap=tap;
            this.epoch=epoch;
            this.timing=timing;
        }
        /// <summary>
        /// Discards every queued frame and any partial remainder.
        /// </summary>
        public void Flush()
        {
            while(tap.Reader.TryRead(out _)){}
            remainder=default;
        }
        public Task<bool>SetModeAsync(CancellationToken cancellation)=>Task.FromResult(driver.InventoryConnectionCurrent(epoch));
        public Task<bool>ReadSlotAsync(byte[]query,CancellationToken cancellation)=>WhenLaneIdle(()=>driver.StartInventoryRead(query,epoch),cancellation);
        public void EndSlotRead(byte[]query)=>driver.EndInventoryRead(query);
        public Task<bool>AskAsync(byte[]query,CancellationToken cancellation)=>WhenLaneIdle(()=>driver.WriteInventoryQuestion(query,epoch),cancellation);
        /// <summary>
        /// Starts a sweep, then listens at the timing's spacing while frames are still going out,
        /// for at most 10 s. The result is whether the connection is still the same one.
        /// </summary>
        public async Task<bool>InterrogateAsync(Func<TimeSpan,Task>listen,CancellationToken cancellation)
        {
            if(!driver.StartInventoryInterrogate(epoch))return false;
            var started=Stopwatch.GetTimestamp();
            while(driver.InterrogateGoingOut&&Stopwatch.GetElapsedTime(started)<InventorySweepWait)
                await listen(timing.InterrogateSpacing).ConfigureAwait(false);
            return driver.InventoryConnectionCurrent(epoch);
        }
        /// <summary>
        /// Never awaits. It returns -1 once the tap is completed and empty, 0 when no frame is
        /// waiting, and otherwise copies as much of one frame as fits, keeping the rest for the
        /// next call.
        /// </summary>
        public Task<int>ReadAsync(Memory<byte>buffer,CancellationToken cancellation)
        {
            if(remainder.IsEmpty)
            {
                if(!tap.Reader.TryRead(out var frame))return Task.FromResult(tap.Reader.Completion.IsCompleted?-1:0);
                remainder=frame;
            }
            var count=Math.Min(buffer.Length,remainder.Length);
            remainder.Slice(0,count).CopyTo(buffer);
            remainder=remainder.Slice(count);
            return Task.FromResult(count);
        }
        /// <summary>
        /// Retries every timing slice while the lane is busy, for up to 5 s. It returns true once
        /// written and false when the connection is gone or the wait runs out; cancellation throws.
        /// </summary>
        private async Task<bool>WhenLaneIdle(Func<InventoryWrite>write,CancellationToken cancellation)
        {
            var started=Stopwatch.GetTimestamp();
            while(true)
            {
                cancellation.ThrowIfCancellationRequested();
                switch(write())
                {
                    case InventoryWrite.Written:return true;
                    case InventoryWrite.Gone:return false;
                }
                if(Stopwatch.GetElapsedTime(started)>=InventoryLaneWait)return false;
                await Task.Delay(timing.Slice,cancellation).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Holds the connection lock for its lifetime. Dispose is idempotent, and it must run on the
    /// thread that created the guard because the lock is a monitor.
    /// </summary>
    private sealed class NativeStartupGuard:IDisposable
    {
        private readonly object gate;
        private bool disposed;
        internal NativeStartupGuard(object gate)
        {
            this.gate=gate;
            Monitor.Enter(gate);
        }
        public void Dispose()
        {
            if(disposed)return;
            Monitor.Exit(gate);
            disposed=true;
        }
    }
    /// <summary>
    /// Outcome of an inventory write attempt: Written, LaneBusy to retry later, or Gone to stop.
    /// </summary>
    private enum InventoryWrite
    {
        Written=0,
        LaneBusy=1,
        Gone=2,
    }
}
