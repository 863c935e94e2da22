/*
 * Runs a simulated layout behind a hardware transport and exposes it through the hardware driver
 * contract. Commands are written as host frames. Received frames marked '>' are answered from the
 * simulated layout state, and the other received frames are treated as layout reports, which feed
 * the sensor feedback store and the optional learn relay. RunAsync opens the sensor input and
 * reports the whole layout. It then runs a read loop and a 10 ms maintenance loop that applies
 * delayed turnout moves and steps occupancy along the blocks. All mutable state is guarded by
 * `gate`, and Finish is the one terminal transition, which every failure path ends in.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Each command checks that the connection is Live and that the caller's fence points at this
/// instance with the current input epoch. Most write paths check again after the transport accepted
/// the frame, and report a late mismatch as an uncertain effect.
/// </summary>
internal sealed class SimulatorDriverRuntime : IHardwareDriverRuntime
{
	/// <summary>
	/// One cap serves two paths: SetTurnoutAsync refuses new turnout commands at this count, and
	/// Answer drops turnout answers once the queue is full.
	/// </summary>
	internal const int MaximumPendingFeedback = 512;
	private readonly IHardwareTransport transport;
	/// <summary>
	/// `occupied` is indexed by block number 1..blocks, so slot 0 is never used.
	/// </summary>
	private readonly SensorFeedbackStore feedback; private readonly HardwareOutputAuthority authority; private readonly TimeProvider clock; private readonly HardwareLearnObservationRelay? learn; private readonly int blocks; private readonly int turnouts; private readonly TimeSpan interval; private readonly bool[] occupied; private readonly object gate = new(); private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
	/// <summary>
	/// The stop epochs are counters that speed commands capture before writing and compare again
	/// inside the write, so a stop issued in between refuses the motion. `started` is 0 or 1.
	/// `lastClock` holds the latest timestamp and lets Now detect a clock that runs backwards.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new(); private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously); private readonly Dictionary<int,TurnoutPosition> points = new(); private readonly Dictionary<int,(int Speed,bool Forward)> locomotives = new(); private readonly HashSet<int> commandedMotion = new(); private readonly Dictionary<int,long> addressStopEpochs = new(); private readonly List<(int Turnout,TurnoutPosition Target,long Start,TimeSpan Delay)> pendingFeedback = new(); private readonly bool manualTicks; private SensorInputTenure? input; private TrackPowerObservation? trackPower; private int currentBlock = 1; private bool powerOn = true; private LocoNetConnectionPhase phase; private string? reason; private long powerSequence; private long written; private long reports; private long turnoutReports; private long startedAt; private long lastClock; private long cycledAt; private long readSequence; private long globalStopEpoch; private long interrogatedAt; private long interrogations; private long interrogateReports; private DateTimeOffset? interrogatedAtUtc; private int started;
	/// <summary>
	/// Counts Write calls in progress. It is only nonzero while the current thread is inside a
	/// transport send, which EnterNativeStartupGuard uses to refuse re-entrant use.
	/// </summary>
	private int nativeWriteDepth;
	/// <summary>
	/// Set only after transport.Dispose succeeds, either in Finish or in
	/// RetryTerminalTransportRelease.
	/// </summary>
	private bool transportReleased;
	public Guid ConnectionId { get; }
	/// <summary>
	/// A new value for each instance. It is stamped into track-power observations and compared by
	/// DeviceResetPowerCurrent, so an observation from another instance never counts.
	/// </summary>
	public Guid ConnectionEpoch { get; } = Guid.NewGuid();
	/// <summary>
	/// Completed at connect, or by Finish if the connection ends first. TrySetResult makes the
	/// first completion win.
	/// </summary>
	public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

/// <summary>
/// With manualTicks set, RunAsync starts no loops, and the caller must drive Maintain.
/// </summary>
internal SimulatorDriverRuntime(Guid connectionId,IHardwareTransport transport,SensorFeedbackStore feedback,HardwareOutputAuthority authority,HardwareTransportEndpoint endpoint,TimeProvider? clock=null,HardwareLearnObservationRelay? learn=null,bool manualTicks=false){this.manualTicks=manualTicks;ArgumentNullException.ThrowIfNull(endpoint);
	if(connectionId==Guid.Empty)throw new InvalidDataException("Simulator connection identity is invalid.");
	// Accepted layouts have 2..2048 blocks and 1..2048 turnouts, with an occupancy step of 500 ms
	// up to one hour.
	if(endpoint.SimulatedBlocks is <2 or >2048||endpoint.SimulatedTurnouts is <1 or >2048||endpoint.SimulatedIntervalMilliseconds is <500 or >3_600_000)throw new InvalidDataException("hardware_simulator_layout_invalid");
	// Every turnout starts Normal, and no block starts occupied. A clock with a non-positive
	// timestamp frequency is rejected, because elapsed-time math divides by it.
	ConnectionId=connectionId;this.transport=transport;this.feedback=feedback;this.authority=authority;this.learn=learn;blocks=endpoint.SimulatedBlocks;turnouts=endpoint.SimulatedTurnouts;interval=TimeSpan.FromMilliseconds(endpoint.SimulatedIntervalMilliseconds);occupied=new bool[blocks+1];for(int turnout=1;turnout<=turnouts;turnout++)points[turnout]=TurnoutPosition.Normal;this.clock=clock??TimeProvider.System;if(this.clock.TimestampFrequency<=0L)throw new InvalidDataException("Simulator clock is invalid.");}

	public LocoNetConnectionSnapshot Snapshot()=>outputSnapshot.Read(gate,SnapshotLocked);

	/// <summary>
	/// Track power and the simulated layout facts are exposed only while Live. Expanded support is
	/// always reported as Unknown.
	/// </summary>
	private LocoNetConnectionSnapshot SnapshotLocked()=>new(ConnectionId,ConnectionEpoch,phase,LocoNetExpandedSupport.Unknown,reason,written,reports,0,0L,transportReleased,turnoutReports,Live?trackPower:null){InterrogatedAtUtc=interrogatedAtUtc,Interrogations=interrogations,InterrogationReports=interrogateReports,Simulated=Live?new SimulatedLayoutFacts(blocks,turnouts,currentBlock):null};

	/// <summary>
	/// Returns only once the loops end. With manualTicks it returns right after connecting.
	/// </summary>
	public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken=default)
	{
		// A cheap check before the cancellation registration. It is repeated under the lock below,
		// because another caller can start in between.
		lock(gate){if(started==1)throw new InvalidOperationException("LocoNet connection has already been started.");}
		using CancellationTokenRegistration registration=cancellationToken.Register(()=>Close("connection_cancelled"));
		try
		{
			lock(gate)
			{
				// A closed or faulted instance can't start again, because the phase must still be
				// Created.
				if(started==1)throw new InvalidOperationException("LocoNet connection has already been started.");if(phase!=LocoNetConnectionPhase.Created)throw new InvalidOperationException("LocoNet connection cannot be restarted.");
				input=feedback.OpenInput(ConnectionId);startedAt=Now();phase=LocoNetConnectionPhase.Connected;Trace($"connected blocks={blocks} turnouts={turnouts} route=local protocol=simulator-v1");
				started=1;
				// Ready is completed only after the initial layout report, so the first snapshot
				// already includes the interrogation counters.
				Announce(startedAt,"ready");ready.TrySetResult(Snapshot());
			}
			// The read loop is wrapped so that its failure cancels `lifetime`. That stops the
			// maintenance loop, and WhenAll then rethrows into the catch blocks below.
			if(!manualTicks)await Task.WhenAll(CancelOnFault(ReadLoop()),MaintenanceLoop()).ConfigureAwait(false);
		}
		catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){lock(gate)Finish(LocoNetConnectionPhase.Closed,"connection_cancelled");}
		catch(Exception){lock(gate)Finish(LocoNetConnectionPhase.Faulted,"connection_runtime_failed");}
		finally{lifetime.Cancel();}
		return Snapshot();
	}

	/// <summary>
	/// Cancels the shared lifetime on any failure, so the sibling loop stops, then rethrows the
	/// same exception.
	/// </summary>
	private async Task CancelOnFault(Task loop)
	{
		try{await loop.ConfigureAwait(false);}
		catch{lifetime.Cancel();throw;}
	}

	/// <summary>
	/// Bytes are gathered across reads and cut into fixed-size frames of RequiredBytes each. With
	/// N-byte frames, a read of 1.5N bytes handles one frame and keeps the last 0.5N bytes for the
	/// next read.
	/// </summary>
	private async Task ReadLoop()
	{
		byte[] buffer=new byte[SimulatorFrames.RequiredBytes];var accumulated=new List<byte>(buffer.Length*4);
		while(true)
		{
			int count=await transport.ReceiveAsync(new Memory<byte>(buffer),lifetime.Token).ConfigureAwait(false);if(count==0)continue;accumulated.AddRange(buffer.Take(count));
			while(accumulated.Count>=buffer.Length)
			{
				SensorTransportReceipt receipt;SensorInputTenure current;
				// Each frame gets a fresh receipt with an incremented readSequence, taken under
				// the same lock as Receive. If the input tenure has been lost, the runtime faults
				// instead of reporting.
				lock(gate){if(lifetime.IsCancellationRequested||Terminal)return;if(input==null||!feedback.IsCurrent(input.Input,input.Epoch)){Fault("sensor_input_tenure_lost");return;}current=input;if(feedback.CreateTransportReceipt(current,++readSequence)is not{}created){Fault("sensor_input_tenure_lost");return;}receipt=created;
				Receive(accumulated.Take(buffer.Length).ToArray(),receipt);}
				// Receive may have faulted the runtime, so the loop exits before reading on.
				accumulated.RemoveRange(0,buffer.Length);if(Terminal)return;
			}
		}
	}

	internal int PendingTurnoutFeedback{get{lock(gate)return pendingFeedback.Count;}}

	/// <summary>
	/// Ticks every 10 ms. Cancellation through `lifetime` ends the loop quietly, while any other
	/// failure faults and rethrows so that RunAsync ends as Faulted.
	/// </summary>
	private async Task MaintenanceLoop()
	{
		using PeriodicTimer timer=new(TimeSpan.FromMilliseconds(10));
		try{while(await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))Maintain();}
		catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}
		catch{lock(gate)Fault("maintenance_worker_failed");throw;}
	}

	/// <summary>
	/// Does nothing unless the phase is Connected. Due turnout moves are applied first, and then at
	/// most one occupancy step runs per call.
	/// </summary>
	internal void Maintain()
	{
		lock(gate)
		{
			if(Terminal||phase!=LocoNetConnectionPhase.Connected)return;if(input==null||!feedback.IsCurrent(input.Input,input.Epoch)){Fault("sensor_input_tenure_lost");return;}
			long now=Now();
			if(pendingFeedback.Count!=0)
			{
				// The due rows are copied before removal, so they leave the queue even if a later
				// write fails.
				var due=pendingFeedback.Where(row=>clock.GetElapsedTime(row.Start,now)>=row.Delay).ToArray();pendingFeedback.RemoveAll(row=>due.Contains(row));
				foreach(var row in due)
				{
					// The simulated position changes before the report is written. A refused write
					// faults the runtime, and the remaining due rows are then discarded.
					points[row.Turnout]=row.Target;
					if(!WriteLayout("SW",row.Turnout,row.Target==TurnoutPosition.Reverse?1:0).Accepted)return;
				}
			}
			// `cycledAt` is reset only when a step happens, so any number of calls within one
			// interval cause at most one step.
			if(clock.GetElapsedTime(cycledAt,now)<interval)return;cycledAt=now;AdvanceTrain();
		}
	}

	private void AdvanceTrain()
	{
		// Occupancy wraps around. With blocks=3 and currentBlock=3, block 3 is cleared and block 1
		// is set.
		int empty=currentBlock;currentBlock=currentBlock>=blocks?1:currentBlock+1;occupied[empty]=false;occupied[currentBlock]=true;
		// Clearing is reported before the new occupancy. If the first write fails, the runtime
		// faults and the second write is skipped.
		if(!WriteLayout("OCC",empty,0).Accepted)return;if(!WriteLayout("OCC",currentBlock,1).Accepted)return;Trace($"occupancy moved from block {empty} to block {currentBlock}");
	}

	/// <summary>
	/// Reports power, then every block in order, then every turnout by ascending number, stopping
	/// at the first refused write. Only a complete report updates the interrogation time and count
	/// and resets interrogateReports to zero.
	/// </summary>
	private HardwareWriteResult Announce(long now,string cause)
	{
		if(Terminal||phase!=LocoNetConnectionPhase.Connected||input==null)return HardwareWriteResult.Refuse("connection_not_actuating");
		HardwareWriteResult result=WriteLayout("PWR",powerOn?1:0);
		for(int block=1;result.Accepted&&block<=blocks;block++)result=WriteLayout("OCC",block,occupied[block]?1:0);
		foreach(var turnout in points.OrderBy(row=>row.Key)){if(!result.Accepted)break;result=WriteLayout("SW",turnout.Key,turnout.Value==TurnoutPosition.Reverse?1:0);}
		if(!result.Accepted){Trace($"simulated layout report refused cause={cause} reason={result.Reason}");return result;}
		interrogatedAt=now;interrogatedAtUtc=AnnounceClockNow();interrogations=checked(interrogations+1);interrogateReports=0;Trace($"simulated layout reported blocks={blocks} turnouts={points.Count} cause={cause}");return result;
	}
	/// <summary>
	/// A failing wall clock leaves the UTC time of the interrogation null but still counts the
	/// report.
	/// </summary>
	private DateTimeOffset? AnnounceClockNow(){try{return clock.GetUtcNow();}catch(Exception){return null;}}

	/// <summary>
	/// Called under `gate` from the read loop. Frames that can't be parsed, and verbs with the
	/// wrong field count, are dropped without effect.
	/// </summary>
	private void Receive(byte[] frame,SensorTransportReceipt receipt)
	{
		if(!SimulatorFrames.TryRead(frame,out byte direction,out string verb,out int[] fields))return;
		if(direction==(byte)'>'){Answer(verb,fields);return;}
		switch(verb)
		{
			// Each power report gets a higher sequence number and both epochs. This is the only
			// place trackPower is set, and DeviceResetPowerCurrent depends on it.
			case "PWR" when fields.Length==1:trackPower=new(ConnectionEpoch,input!.Epoch,checked(++powerSequence),fields[0]!=0,Now());ObserveAnswer(Now());break;
			// If the feedback store refuses a report, the input tenure is treated as lost and the
			// runtime faults. Each accepted report also counts toward interrogateReports when it
			// falls within the settle window.
			case "OCC" when fields.Length==2:if(input==null||!feedback.Report(input,fields[0],fields[1]!=0,receipt)){Fault("sensor_input_tenure_lost");return;}reports++;ObserveAnswer(Now());learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Sensor,fields[0].ToString(),.75,HardwareLearnEvidence.Sensor(fields[1]!=0));break;
			case "SW" when fields.Length==2:TurnoutPosition observed=fields[1]!=0?TurnoutPosition.Reverse:TurnoutPosition.Normal;if(input==null||!feedback.ReportTurnout(input,TurnoutFeedbackAddress.Native(ConnectionId,fields[0]),observed,TurnoutReportKind.PositionFeedback)){Fault("sensor_input_tenure_lost");return;}turnoutReports++;ObserveAnswer(Now());learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Turnout,fields[0].ToString(),.8,HardwareLearnEvidence.Turnout(observed==TurnoutPosition.Reverse));break;
			// Speed and function reports only reach the learn relay. They don't change the
			// simulated state.
			case "SPD" when fields.Length==3:learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Locomotive,fields[0].ToString(),.65,HardwareLearnEvidence.Throttle(fields[1],fields[2]!=0,null,""));break;
			case "FN" when fields.Length==3:learn?.Observe(ConnectionId,HardwareLearnCandidateKind.Locomotive,fields[0].ToString(),.65,HardwareLearnEvidence.Function(fields[1],fields[2]!=0,null));break;
		}
	}

	/// <summary>
	/// Counts reports that arrive within the settle window after the latest complete layout report.
	/// None are counted before the first one.
	/// </summary>
	private void ObserveAnswer(long now){if(interrogations!=0&&clock.GetElapsedTime(interrogatedAt,now)<=LocoNetConnectionRuntime.InterrogateSettleWindow)interrogateReports=checked(interrogateReports+1);}

	/// <summary>
	/// Counts only accepted host frames in `written`. A failure is left to the caller, which faults
	/// only when the effect is uncertain.
	/// </summary>
	private HardwareWriteResult WriteHost(string verb,params int[] fields)
	{
		var result=Write(SimulatorFrames.HostFrame(verb,fields));
		if(result.Accepted)written++;
		return result;
	}

	/// <summary>
	/// Any refused layout report faults the runtime, so callers stop at the first failure.
	/// </summary>
	private HardwareWriteResult WriteLayout(string verb,params int[] fields)
	{
		var result=Write(SimulatorFrames.LayoutFrame(verb,fields));
		if(!result.Accepted)Fault("transport_write_failed");
		return result;
	}

	private HardwareWriteResult Write(byte[] frame)
	{
		nativeWriteDepth++;
		// A short send and a thrown exception both return an uncertain effect, because part of the
		// frame may have reached the transport.
		try{return transport.Send(frame)==frame.Length?new HardwareWriteResult(true,null,false):new HardwareWriteResult(false,"transport_write_incomplete",true);}
		catch(Exception){return new HardwareWriteResult(false,"transport_write_failed",true);}
		finally{nativeWriteDepth--;}
	}

	/// <summary>
	/// Each timestamp must be at least the previous one. A regression or a clock exception faults
	/// the runtime before rethrowing, so callers must already hold `gate`.
	/// </summary>
	private long Now()
	{
		try
		{
			long now=clock.GetTimestamp();if(now<lastClock)throw new InvalidOperationException("Simulator clock regressed.");lastClock=now;return now;
		}
		catch{Fault("simulator_clock_failed");throw;}
	}
	private bool Terminal=>phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;
	/// <summary>
	/// Live also requires the feedback store to still accept this input and its epoch, so a store
	/// that replaced the input makes every command refuse.
	/// </summary>
	private bool Live=>phase==LocoNetConnectionPhase.Connected&&input!=null&&feedback.IsCurrent(input.Input,input.Epoch);
	private void Fault(string failure){Finish(LocoNetConnectionPhase.Faulted,failure);}
	public void Close(string closedReason="connection_closed"){lock(gate)Finish(LocoNetConnectionPhase.Closed,closedReason);}
	/// <summary>
	/// Only a terminal runtime can release the transport. It returns true once disposal has
	/// succeeded, so it can be called repeatedly after a failed Dispose in Finish.
	/// </summary>
	public bool RetryTerminalTransportRelease()
	{
		lock(gate)
		{
			if(!Terminal)return false;if(transportReleased)return true;
			try{transport.Dispose();transportReleased=true;return true;}
			catch(Exception){return false;}
		}
	}
	private void Trace(string message)=>RuntimeTrace.Write($"simulator {ConnectionId:D} {message}");

/// <summary>
/// The first call wins and later calls do nothing. State is cleared, and the input is retired and
/// closed, before the transport is disposed. A failing Dispose turns even a Close into Faulted with
/// transport_dispose_failed. The learn relay still receives the original reason.
/// </summary>
private void Finish(LocoNetConnectionPhase terminal,string terminalReason)
{
	if(Terminal)return;Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");phase=terminal;reason=terminalReason;input?.Proof.Retire();trackPower=null;pendingFeedback.Clear();locomotives.Clear();
	if(input!=null)feedback.CloseInput(input);lifetime.Cancel();
	try
	{
		transport.Dispose();transportReleased=true;
	}
	catch(Exception)
	{
		phase=LocoNetConnectionPhase.Faulted;reason="transport_dispose_failed";
	}
	ready.TrySetResult(Snapshot());learn?.ConnectionEnded(ConnectionId,terminalReason);
}

	// ---------- HardwareDriver contract ----------
	public bool Supports(HardwareDriverOperation operation)=>operation is not (HardwareDriverOperation.None or HardwareDriverOperation.CabInput);
	/// <summary>
	/// Always false, because Ready is settled at connect.
	/// </summary>
	public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)=>false;
	/// <summary>
	/// The guard holds the `gate` monitor until it is disposed, which blocks every other operation.
	/// After the lock is entered, nativeWriteDepth can only be nonzero on this thread inside a
	/// send, and that case is refused and the lock released.
	/// </summary>
	public IDisposable EnterNativeStartupGuard()
	{
		var guard=new NativeStartupGuard(gate);if(nativeWriteDepth==0)return guard;
		guard.Dispose();throw new InvalidOperationException("native_hardware_write_in_progress");
	}

	/// <summary>
	/// Needs a live connection and an operator that is present. The fence records the current input
	/// epoch for later comparison.
	/// </summary>
	public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
	{
		lock(gate)return Live&&operatorIdentity.IsPresent?new LocoNetTrackPowerFence(this,input!.Epoch,operatorIdentity):null;
	}

	/// <summary>
	/// The refusal checks run before and again inside the store's current-input callback. If the
	/// callback never runs, the preset tenure-lost refusal is returned. Only uncertain failures
	/// fault. Success sets powerOn and sends a full layout report.
	/// </summary>
	public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence,CancellationToken cancellation=default)
	{
		lock(gate)
		{
			if(Refusal()is{} refusal)return HardwareWriteResult.Refuse(refusal);
			var result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
			if(input==null)return result;
			feedback.TryUseCurrentInput(input,()=>
			{
				if(Refusal()is{} cause){result=HardwareWriteResult.Refuse(cause);return;}
				result=WriteHost("PWR",1);
				// A frame accepted after the fence or connection changed is reported as an
				// uncertain failure, which faults the runtime on the next line.
				if(result.Accepted&&(!Live||fence.Source!=this||fence.InputEpoch!=input!.Epoch))result=new HardwareWriteResult(false,"connection_tenure_lost_after_write",true);
				if(!result.Accepted){if(result.EffectUncertain)Fault("transport_write_failed");return;}
				powerOn=true;Announce(Now(),"track_power_on");
			});
			return result;
		}

		string? Refusal()
		{
			if(!Live)return "connection_not_actuating";
			if(fence==null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch||!fence.Operator.IsPresent)return "connection_tenure_mismatch";
			return cancellation.IsCancellationRequested?"hardware_command_cancelled":null;
		}
	}

	public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence,CancellationToken cancellation=default)
	{
		lock(gate)
		{
			if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
			if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
			// The global stop epoch rises before the write and regardless of its outcome. Any
			// speed command that captured the older value is then refused as superseded.
			globalStopEpoch=checked(globalStopEpoch+1);return WriteSafety(fence,null,"PWR",new[]{0},()=>powerOn=false);
		}
	}

	public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted=null)
	{
		lock(gate)
		{
			// A fence admitted by the caller is reused. Otherwise a new one is captured, and
			// either way it must still be current with the authority.
			if(!Live)return null;var authorityFence=admitted??authority.Capture();
			return authorityFence==null||!authority.IsCurrent(authorityFence)?null:new LocoNetLocomotiveFence(this,authorityFence,input!.Epoch,address=>authority.ContendedAddress(ConnectionId,address));
		}
	}

	public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop=false)
	{
		// A null address asks the authority about the whole connection, which EmergencyStopAll
		// uses.
		lock(gate)
		return Live?new LocoNetLocomotiveSafetyFence(
			this,
			input!.Epoch,
			address=>address is{} current?authority.ContendedAddress(ConnectionId,current):authority.ContendedConnection(ConnectionId),
			explicitHumanStop):null;
	}

	/// <summary>
	/// Runs synchronously under `gate`, and the result is wrapped in a completed task.
	/// </summary>
	public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address,int speed,bool forward,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)=>Task.FromResult(Command(false,address,speed,forward,fence,cancellation));
	public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address,int function,bool on,LocoNetLocomotiveFence fence,CancellationToken cancellation=default)=>Task.FromResult(Command(true,address,function,on,fence,cancellation));

	private LocoNetLocomotiveDispatch Command(bool function,int address,int value,bool flag,LocoNetLocomotiveFence fence,CancellationToken cancellation)
	{
		lock(gate)
		{
			if(Refusal()is{} refusal)return LocoNetLocomotiveDispatch.Refuse(refusal,false);
			// Speed 0 and 1 count as stops. Any higher speed marks the address as commanded motion
			// before the write is tried, and only a stop clears that mark again.
			long stopEpoch=addressStopEpochs.GetValueOrDefault(address),global=globalStopEpoch;if(!function&&value>1)commandedMotion.Add(address);
			HardwareWriteResult write=authority.Write(fence.Authority,()=>
			{
				var inputFence=input==null?HardwareWriteResult.Refuse("sensor_input_tenure_lost"):null;if(inputFence!=null)return inputFence;
				HardwareWriteResult result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");
				feedback.TryUseCurrentInput(input!,()=>
				{
					if(Refusal()is{} cause){result=HardwareWriteResult.Refuse(cause);return;}
					// If EmergencyStop or a stop-all raised the epoch after the capture, for
					// example global 2 becoming 3, the motion is refused instead of written.
					if(!function&&value>1&&(global!=globalStopEpoch||stopEpoch!=addressStopEpochs.GetValueOrDefault(address))){result=HardwareWriteResult.Refuse("emergency_stop_superseded");return;}
					result=function?WriteHost("FN",address,value,flag?1:0):WriteHost("SPD",address,value,flag?1:0);
					// A contention found after the write is preferred as the reason over the
					// generic tenure loss.
					if(result.Accepted&&(!Live||fence.Source!=this||fence.InputEpoch!=input!.Epoch||!authority.IsCurrent(fence.Authority)||fence.Contended(address)!=null))result=new HardwareWriteResult(false,fence.Contended(address)??"connection_tenure_lost_after_write",true);
					if(!result.Accepted&&result.EffectUncertain)Fault("transport_write_failed");
				});
				return result;
			});
			return new(write,false,false);
		}

		// The checks run in order, and the first failure wins. Speeds must be 0..128 and functions
		// 0..28. A stop skips the track-power requirement for native manual leases.
		string? Refusal()
		{
			if(!LocoNetSlotReceiver.IsLocoAddress(address))return "invalid_locomotive_address";
			if(value<0||value>(function?28:128))return "invalid_locomotive_value";
			if(!Live)return "connection_not_actuating";
			if(fence==null||!ReferenceEquals(fence.Source,this)||fence.InputEpoch!=input!.Epoch)return "connection_tenure_mismatch";
			if(cancellation.IsCancellationRequested)return "hardware_command_cancelled";
			if(fence.Contended(address)is{} contended)return contended;
			if(NativeManualRefusal(fence.Authority,!function&&value<=1)is{} manual)return manual;
			return authority.IsCurrent(fence.Authority)?null:"hardware_authority_stale";
		}
	}

	/// <summary>Whether command work is acquired. Operator ownership is not inferred.</summary>
	public bool HasAcquiredMotion(int address)
	{lock(gate)return Live&&locomotives.ContainsKey(address);}

	/// <summary>True only when RenvaTor itself emitted a non-stop speed command.</summary>
	public bool MayHoldCommandedMotion(int address)
	{lock(gate)return LocoNetSlotReceiver.IsLocoAddress(address)&&commandedMotion.Contains(address);}

	/// <summary>
	/// The address epoch rises before the write, so pending speed commands for this address are
	/// refused even if the stop write fails. The state changes only when the write is accepted and
	/// the fence is still current.
	/// </summary>
	public HardwareWriteResult EmergencyStop(int address,LocoNetLocomotiveSafetyFence fence)
	{
		lock(gate)
		{
			if(!LocoNetSlotReceiver.IsLocoAddress(address))return HardwareWriteResult.Refuse("invalid_locomotive_address");
			if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
			if(fence.Contended(address)is{} refusal)return HardwareWriteResult.Refuse(refusal);
			addressStopEpochs[address]=checked(addressStopEpochs.GetValueOrDefault(address)+1);
			// Creates a state entry for an address never commanded before, and keeps its last
			// direction.
			return WriteSafety(fence,address,"STOP",new[]{address},()=>{locomotives[address]=(0,locomotives.GetValueOrDefault(address).Forward);commandedMotion.Remove(address);});
		}
	}

	public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
	{
		lock(gate)
		{
			if(!SafetyCurrent(fence))return HardwareWriteResult.Refuse("connection_tenure_mismatch");
			if(fence.Contended(null)is{} refusal)return HardwareWriteResult.Refuse(refusal);
			globalStopEpoch=checked(globalStopEpoch+1);
			// Zeroes every known locomotive's speed but keeps its direction, and clears all
			// commanded-motion marks.
			return WriteSafety(fence,null,"STOP",Array.Empty<int>(),()=>
			{foreach(int address in locomotives.Keys.ToArray())locomotives[address]=(0,locomotives[address].Forward);commandedMotion.Clear();});
		}
	}

	private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence)=>fence!=null&&Live&&ReferenceEquals(fence.Source,this)&&fence.InputEpoch==input!.Epoch;
	/// <summary>
	/// A fence that is no longer current inside the callback leaves the preset tenure-lost refusal.
	/// `accepted` runs only when the frame was accepted and the fence is still current and
	/// uncontended.
	/// </summary>
	private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence,int? address,string verb,int[] fields,Action accepted)
	{
		var result=HardwareWriteResult.Refuse("sensor_input_tenure_lost");var current=input;
		if(current==null)return result;feedback.TryUseCurrentInput(current,()=>
		{
			if(!SafetyCurrent(fence))return;if(fence.Contended(address)is{} refusal){result=HardwareWriteResult.Refuse(refusal);return;}
			result=WriteHost(verb,fields);if(result.Accepted&&SafetyCurrent(fence)&&fence.Contended(address)==null)accepted();else if(result.Accepted)result=new HardwareWriteResult(false,fence.Contended(address)??"connection_tenure_lost_after_write",true);
			if(!result.Accepted&&result.EffectUncertain)Fault("locomotive_stop_write_failed");
		});return result;
	}

	public LocoNetTurnoutFence? CaptureTurnoutFence(HardwareCommandFence? admitted=null,int? address=null)
	{
		lock(gate)
		{
			// An address, when given, must be 1..2048. The fence ties the authority fence to the
			// current input epoch.
			if(!Live||address is{} current&&(current<1||current>2048))return null;
			var authorityFence=admitted??authority.Capture();return authorityFence==null||!authority.IsCurrent(authorityFence)?null:new LocoNetTurnoutFence(this,authorityFence,input!.Epoch);
		}
	}
	/// <summary>
	/// The call chain runs Write, then the authority's turnout write, then FeedbackWrite, then the
	/// feedback store, then PolicyWrite, and finally SwitchWrite. Devices with a direct output or a
	/// route add their own wrappers at each stage.
	/// </summary>
	public Task<LocoNetPulseDispatch> SetTurnoutAsync(int address,TurnoutPosition position,LocoNetTurnoutFence fence,CancellationToken cancellationToken=default,PoweredTurnoutCommand? device=null,TurnoutOutputSettings? settings=null)
	{
		if(address is<1 or>2048||position is not(TurnoutPosition.Normal or TurnoutPosition.Reverse))return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
		// The switch time sent with the frame later becomes the simulated move delay. Without a
		// device it is 2.5 s.
		int switchMs=(int)(device==null?TimeSpan.FromMilliseconds(2_500):device.Source.SwitchTimeOf(device)).TotalMilliseconds;
		lock(gate)
		{
			using var output=outputSnapshot.Begin(SnapshotLocked());
			return Task.FromResult(device?.Direct!=null?device.Source.DispatchWhileCurrent(device,ConnectionId,address,position,Write):Write());
		}

		LocoNetPulseDispatch Write()
		{
			if(!ReferenceEquals(fence?.Source,this))return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
			if(!Live||fence!.InputEpoch!=input!.Epoch)return LocoNetPulseDispatch.Refuse("connection_not_actuating");
			if(cancellationToken.IsCancellationRequested)return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
			// The queue counts turnout moves still waiting in the simulation. At 512 new commands
			// are refused.
			if(pendingFeedback.Count>=MaximumPendingFeedback)return LocoNetPulseDispatch.Refuse("turnout_pulse_capacity");
			var result=authority.WriteTurnout(fence.Authority,ConnectionId,input!.Epoch,address,position,()=>device?.Route is{} route?route.Source.WriteWhileRouteClear(route,input,FeedbackWrite):FeedbackWrite());
			// Uncertain effects and lost input tenure fault the runtime, while other refusals just
			// return.
			if(result.EffectUncertain)Fault("transport_write_failed");else if(result.Reason=="sensor_input_tenure_lost")Fault(result.Reason);
			return new(result,null);
		}

		HardwareWriteResult FeedbackWrite()
		{
			if(cancellationToken.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
			if(!Live)return HardwareWriteResult.Refuse("connection_not_actuating");
			if(NativeManualRefusal(fence.Authority)is{} refusal)return HardwareWriteResult.Refuse(refusal);
			// A device-reset turnout needs observed track power, from a report with a sequence
			// number above zero.
			if(fence.Authority.DeviceResetTurnout!=null&&!DeviceResetPowerCurrent)return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
			return device?.Direct is{} direct?direct.WriteWhileCurrent(TurnoutWrite,null):TurnoutWrite();
		}

		HardwareWriteResult TurnoutWrite()=>feedback.WriteTurnoutWhileCurrent(input!,TurnoutFeedbackAddress.Native(ConnectionId,address),position,TurnoutWriteAcceptance.StationAnswers,PolicyWrite);

		HardwareWriteResult PolicyWrite()
		{
			if(!Live)return HardwareWriteResult.Refuse("connection_not_actuating");
			return device?.Direct is{} direct?direct.WriteWhilePolicyCurrent(SwitchWrite):SwitchWrite();
		}

		HardwareWriteResult SwitchWrite()
		{
			// The fourth field carries the switch time. Answer uses it as the delay when it is
			// 1..300000 ms, and otherwise uses 2500 ms.
			var command=WriteHost("SW",address,position==TurnoutPosition.Reverse?1:0,switchMs);
			if(command.Accepted&&!ReferenceEquals(fence.Source,this))return new HardwareWriteResult(false,"connection_tenure_lost_after_write",true);
			return command;
		}
	}

	public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease,int address,TurnoutPosition position)
	{
		lock(gate)
		{
			// Requires observed track power for this instance and input epoch before the authority
			// is even asked.
			if(!DeviceResetPowerCurrent)return null;var fence=authority.CaptureDeviceResetTurnout(lease,ConnectionId,input!.Epoch,address,position);
			return fence==null?null:new LocoNetTurnoutFence(this,fence,input.Epoch);
		}
	}

	/// <summary>
	/// Holds only after a power-on report received by this instance for the current input. Finish
	/// clears trackPower, so it never survives a restart of the input.
	/// </summary>
	private bool DeviceResetPowerCurrent=>Live&&trackPower is{IsOn:true,Sequence:>0}&&trackPower.ConnectionEpoch==ConnectionEpoch&&trackPower.InputEpoch==input!.Epoch;

	public Guid? CurrentSignalOutputEpoch()
	{
		lock(gate)return Live?input!.Epoch:null;
	}
	public LocoNetSignalOutputFence? CaptureSignalOutputFence(NativeHardwareOperatingLease lease,NativeSignalOutputCommand command,HardwareCommandFence? positive)
	{
		lock(gate)
		{
			// A steady-danger command gets a danger fence from the authority. Any other command
			// needs a positive fence held under the same native manual lease that is still
			// authorised and current.
			if(!Live||command.ConnectionId!=ConnectionId||command.Address is<1 or>2048)return null;
			if(command.IsSteadyDanger)
			{
				var danger=authority.CaptureSignalDanger(lease,input!.Epoch,command);
				return danger==null?null:new(this,input.Epoch,command,null,danger);
			}
			return positive!=null&&ReferenceEquals(positive.NativeManualLease,lease)&&NativeManualRefusal(positive)==null&&authority.IsCurrent(positive)?new(this,input!.Epoch,command,positive,null):null;
		}
	}
	public Task<HardwareWriteResult> SetSignalOutputAsync(NativeSignalOutputCommand command,LocoNetSignalOutputFence fence,Func<Func<HardwareWriteResult>,HardwareWriteResult> writeWhileCurrent,CancellationToken cancellation=default)
	{
		lock(gate)
		{
			// The fence must match the command and hold exactly one of a positive or a danger
			// permit, matching IsSteadyDanger.
			if(!ReferenceEquals(fence.Source,this)||fence.Command!=command||command.ConnectionId!=ConnectionId||command.Address is<1 or>2048||command.IsSteadyDanger!=(fence.Danger!=null)||(fence.Positive==null)==(fence.Danger==null))
				return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
			if(!Live||fence.InputEpoch!=input!.Epoch)return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
			// `entered` makes sure the SIG frame is written at most once through the nested
			// wrappers. An accepted result without a write is turned into
			// signal_output_not_written.
			bool entered=false;
			var result=fence.Danger is {} danger
				?authority.WriteSignalDanger(danger,input.Epoch,command,()=>writeWhileCurrent(()=>feedback.WriteWhileCurrent(input!,()=>
				{
					if(entered)return HardwareWriteResult.Refuse("signal_output_already_written");
					if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
					if(!Live)return HardwareWriteResult.Refuse("connection_not_actuating");
					if(fence.Positive is {} positive&&NativeManualRefusal(positive) is {} cause)return HardwareWriteResult.Refuse(cause);
					entered=true;return WriteHost("SIG",command.Address,command.Thrown?1:0);
				})))
				:authority.Write(fence.Positive!,()=>writeWhileCurrent(()=>feedback.WriteWhileCurrent(input!,()=>
				{
					if(entered)return HardwareWriteResult.Refuse("signal_output_already_written");
					if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
					if(!Live)return HardwareWriteResult.Refuse("connection_not_actuating");
					if(fence.Positive is {} positive&&NativeManualRefusal(positive) is {} cause)return HardwareWriteResult.Refuse(cause);
					entered=true;return WriteHost("SIG",command.Address,command.Thrown?1:0);
				})));
			if(result.Accepted&&!entered)return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
			if(result.EffectUncertain)Fault("transport_write_failed");else if(result.Reason=="sensor_input_tenure_lost")Fault(result.Reason!);
			return Task.FromResult(result);
		}
	}

	/// <summary>
	/// Throttle input is never available here, which matches Supports refusing CabInput.
	/// </summary>
	public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor)=>
		LocoNetInputBatch.Fail("loconet_input_unavailable",default,default,default,0);

public HardwareWriteResult RequestStatus(CancellationToken cancellation=default)
{
	lock(gate)
	{
		if(!Live)return HardwareWriteResult.Refuse("connection_not_actuating");
		if(cancellation.IsCancellationRequested)return HardwareWriteResult.Refuse("hardware_command_cancelled");
		// Only after the REQ frame is accepted is the full layout report sent, and its result
		// replaces the REQ result.
		var result=WriteHost("REQ");return result.Accepted?Announce(Now(),"requested"):result;
	}
}

	private string? NativeManualRefusal(HardwareCommandFence fence,bool stop=false)
	{
		// Fences without a native manual lease are never refused here. For non-stop commands, the
		// track power must be observed on before the lease's authorisation is read.
		if(fence.NativeManualLease==null)return null;if(!stop&&!DeviceResetPowerCurrent)return "native_manual_track_power_not_on";
		return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
	}

/// <summary>
/// The simulated layout's reaction to host frames, called under `gate`. Position changes are queued
/// with a delay, while speed, function, stop and power are echoed at once as layout reports.
/// </summary>
private void Answer(string verb,int[] fields)
{
	switch(verb)
	{
		case"SW" when fields.Length is 2 or 3:
			var target=fields[1]==0?TurnoutPosition.Normal:TurnoutPosition.Reverse;var delay=TimeSpan.FromMilliseconds(fields.Length==3&&fields[2] is >0 and<=300_000?fields[2]:2_500);
			// When the queue holds 512 rows, the answer is dropped, and that turnout never moves.
			if(pendingFeedback.Count<MaximumPendingFeedback)pendingFeedback.Add((fields[0],target,Now(),delay));
			break;
		case "SPD" when fields.Length==3:locomotives[fields[0]]=(fields[1],fields[2]!=0);WriteLayout("SPD",fields[0],fields[1],fields[2]);break;
		case "FN" when fields.Length==3:WriteLayout("FN",fields[0],fields[1],fields[2]);break;
		case "STOP" when fields.Length==1:var stopped=locomotives.GetValueOrDefault(fields[0]);locomotives[fields[0]]=(0,stopped.Forward);WriteLayout("SPD",fields[0],0,stopped.Forward?1:0);break;
		case "STOP" when fields.Length==0:
			// Only locomotives already known from speed or stop frames are zeroed, in ascending
			// address order, stopping at the first refused report.
			foreach(int address in locomotives.Keys.OrderBy(value=>value).ToArray())
			{var current=locomotives[address];locomotives[address]=(0,current.Forward);if(!WriteLayout("SPD",address,0,current.Forward?1:0).Accepted)return;}
			break;
		case "PWR" when fields.Length==1:powerOn=fields[0]!=0;WriteLayout("PWR",fields[0]);break;
		// Signal frames don't change any simulated state.
		case "SIG":break;
	}
}

/// <summary>
/// The monitor is entered in the constructor and left on the first Dispose, so the guard must be
/// disposed on the thread that created it.
/// </summary>
private sealed class NativeStartupGuard : IDisposable
{
	private readonly object gate;private bool disposed;
	internal NativeStartupGuard(object gate){this.gate=gate;Monitor.Enter(gate);}
	public void Dispose(){if(disposed)return;Monitor.Exit(gate);disposed=true;}
}
}
