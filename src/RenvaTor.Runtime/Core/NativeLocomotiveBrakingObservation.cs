/*
 * Holds one recorded braking test for a powered formation, as a JSON record that rejects unknown
 * properties and requires every property to be present. Validate checks the record from the inside
 * out. It checks the identifiers and scope first, then the speed binding and the formation. Next
 * come the receipts of the running and service-stop phases, matched against the formation's
 * powered locomotives. The timeline between the commands, the braking trigger, the rest
 * observation and completion comes last. Later steps rely on earlier ones: the receipt checks
 * index into the formation, and the clock check reads Reference and Rest only after they pass
 * their own validation.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveBrakingObservation(
    [property: JsonRequired] Guid ObservationId,
    [property: JsonRequired] Guid SourceVariantId,
    [property: JsonRequired] NativeSessionScope Scope,
    [property: JsonRequired] Guid SessionId,
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] Guid OperatorId,
    [property: JsonRequired] NativeLocomotiveSpeedBinding OriginalBinding,
    [property: JsonRequired] NativeDynamicCalibrationFormation OriginalFormation,
    [property: JsonRequired] string BaselineIdentity,
    [property: JsonRequired] bool TrainForward,
    [property: JsonRequired] DateTimeOffset StartedAtUtc,
    [property: JsonRequired] DateTimeOffset CompletedAtUtc,
    [property: JsonRequired] ImmutableArray<NativeBrakingUnitReceipt> RunningReceipts,
    [property: JsonRequired] ImmutableArray<NativeBrakingUnitReceipt> ServiceStopReceipts,
    [property: JsonRequired] NativeBrakingPhysicalReference Reference,
    [property: JsonRequired] NativeBrakingRestObservation Rest,
    [property: JsonRequired] NativeBrakingLoadEvidence Load)
{
  internal void Validate()
  {
    if (ObservationId == Guid.Empty || SourceVariantId == Guid.Empty
        || SessionId == Guid.Empty || TrainId == Guid.Empty
        || OperatorId == Guid.Empty)
      throw new InvalidDataException("native_braking_observation_invalid");
    ArgumentNullException.ThrowIfNull(Scope);
    if (Scope.MountId == Guid.Empty || Scope.OrganizationId == Guid.Empty
        || Scope.LayoutId == Guid.Empty || Scope.RuntimeId == Guid.Empty
        || Scope.CatalogRevision < 0 || Scope.DefinitionRevision < 0)
      throw new InvalidDataException("native_braking_observation_invalid");
    ArgumentNullException.ThrowIfNull(OriginalBinding);
    OriginalBinding.Validate(OriginalBinding.LocomotiveId);
    if (OriginalBinding.UnavailableReason is not null)
      throw new InvalidDataException("native_speed_profile_binding_invalid");
    ValidateFormation();
    if (!NativeCalibrationBaselineIdentity.IsBound(BaselineIdentity))
      throw new InvalidDataException("native_braking_observation_invalid");
    // Both timestamps must carry a zero offset and positive ticks. A run may take no time, so
    // CompletedAtUtc may equal StartedAtUtc.
    if (StartedAtUtc.Offset != TimeSpan.Zero
        || StartedAtUtc.UtcTicks <= 0
        || CompletedAtUtc.Offset != TimeSpan.Zero
        || CompletedAtUtc.UtcTicks <= 0
        || CompletedAtUtc < StartedAtUtc)
      throw new InvalidDataException("native_braking_clock_invalid");
    // Each phase already rejects its own repeated acknowledgement IDs. The union count catches a
    // repeat across phases: with two powered locomotives there are 2 + 2 = 4 receipts, and one
    // stop receipt reusing a running ID leaves a union of 3.
    var ids = RequireReceipts(RunningReceipts, true);
    var requiredStops = RequireReceipts(ServiceStopReceipts, false);
    ids.UnionWith(requiredStops);
    if (ids.Count != RunningReceipts.Length + ServiceStopReceipts.Length)
      throw new InvalidDataException("native_braking_command_invalid");
    // Indexing the first receipt is sound only here, because RequireReceipts has already tied each
    // phase's length to a non-empty powered list.
    RequirePhaseCorrespondence();
    ArgumentNullException.ThrowIfNull(Reference);
    Reference.Validate(Scope.LayoutId);
    ArgumentNullException.ThrowIfNull(Rest);
    Rest.Validate();
    ArgumentNullException.ThrowIfNull(Load);
    Load.Validate();
    RequireClockOrder();
  }

  /// <summary>
  /// Runs the full check first, then ties the record to the caller's organization and locomotive.
  /// Empty arguments are rejected.
  /// </summary>
  internal void Validate(Guid organizationId, Guid locomotiveId)
  {
    Validate();
    if (organizationId == Guid.Empty || locomotiveId == Guid.Empty
        || Scope.OrganizationId != organizationId
        || OriginalBinding.LocomotiveId != locomotiveId)
      throw new InvalidDataException("native_braking_observation_invalid");
    OriginalBinding.Validate(locomotiveId);
  }

  private void ValidateFormation()
  {
    ArgumentNullException.ThrowIfNull(OriginalFormation);
    // The stored hash must equal the identity recomputed from Members. Provenance must be 1 to 100
    // characters with no control characters.
    if (OriginalFormation.Members.IsDefaultOrEmpty
        || OriginalFormation.PoweredLocomotiveIds.IsDefaultOrEmpty
        || OriginalFormation.Hash
            != NativeDynamicCalibrationFormation.MemberIdentity(
                OriginalFormation.Members)
        || OriginalFormation.Revision < 0
        || string.IsNullOrEmpty(OriginalFormation.Provenance)
        || OriginalFormation.Provenance.Length > 100
        || OriginalFormation.Provenance.Any(char.IsControl))
      throw new InvalidDataException("native_braking_formation_invalid");
    var ids = new HashSet<Guid>();
    var locos = new Dictionary<Guid, NativeDynamicCalibrationUnit>();
    foreach (var member in OriginalFormation.Members)
    {
      if (member is null || member.RollingStockId == Guid.Empty
          || !ids.Add(member.RollingStockId))
        throw new InvalidDataException("native_braking_formation_invalid");
      if (member.IsLocomotive)
      {
        // The pattern `is not >= 0` fails for a negative address and also for a missing one. Every
        // locomotive needs a facing direction, an address and a non-empty connection.
        if (member.FacingForward is null || member.DecoderAddress is not >= 0
            || member.ConnectionId is null
            || member.ConnectionId == Guid.Empty
            || !locos.TryAdd(member.RollingStockId, member))
          throw new InvalidDataException("native_braking_formation_invalid");
      }
    }
    var powered = new HashSet<Guid>();
    foreach (var id in OriginalFormation.PoweredLocomotiveIds)
    {
      if (!locos.ContainsKey(id) || !powered.Add(id))
        throw new InvalidDataException("native_braking_formation_invalid");
    }
    // Powered IDs are unique locomotives, so equal counts mean every locomotive in the formation
    // is powered. The bound locomotive must be one of them.
    if (powered.Count != locos.Count || !powered.Contains(OriginalBinding.LocomotiveId))
      throw new InvalidDataException("native_braking_formation_invalid");
  }

  private HashSet<Guid> RequireReceipts(ImmutableArray<NativeBrakingUnitReceipt> receipts,
    bool running)
  {
    // Each phase needs exactly one receipt per powered locomotive.
    if (receipts.IsDefault || receipts.Length != OriginalFormation.PoweredLocomotiveIds.Length)
      throw new InvalidDataException("native_braking_command_invalid");
    var ids = new HashSet<Guid>();
    var locos = new HashSet<Guid>();
    foreach (var receipt in receipts)
    {
      ArgumentNullException.ThrowIfNull(receipt);
      // The flag tells the receipt which phase it belongs to: true for running, false for service
      // stop.
      receipt.Validate(running);
      if (!ids.Add(receipt.AcknowledgementId)
          || !locos.Add(receipt.Command.LocomotiveId))
        throw new InvalidDataException("native_braking_command_invalid");
      // Member IDs are unique after ValidateFormation, so at most one row matches.
      var member = OriginalFormation.Members.SingleOrDefault(
        row => row.RollingStockId == receipt.Command.LocomotiveId);
      // The command must reach the member's own connection and decoder address, in the direction
      // that UnitForward derives for that unit.
      if (member is null || !member.IsLocomotive
          || !OriginalFormation.PoweredLocomotiveIds.Contains(member.RollingStockId)
          || receipt.Command.ConnectionId != member.ConnectionId
          || receipt.Command.Address != member.DecoderAddress
          || receipt.Command.Forward != UnitForward(member))
        throw new InvalidDataException("native_braking_command_invalid");
    }
    if (locos.Count != OriginalFormation.PoweredLocomotiveIds.Length
        || OriginalFormation.PoweredLocomotiveIds.Any(id => !locos.Contains(id)))
      throw new InvalidDataException("native_braking_command_invalid");
    // Returns the phase's acknowledgement IDs so Validate can check them for overlap across
    // phases.
    return ids;
  }

  private void RequirePhaseCorrespondence()
  {
    var running = RunningReceipts[0].ControlGeneration;
    var service = ServiceStopReceipts[0].ControlGeneration;
    // All receipts in a phase share one control generation, and the stop generation must be
    // strictly higher. Running 7 with stop 8 passes; running 7 with stop 7 throws.
    if (RunningReceipts.Any(row => row.ControlGeneration != running)
        || ServiceStopReceipts.Any(row => row.ControlGeneration != service)
        || service <= running)
      throw new InvalidDataException("native_braking_command_invalid");
    // For each powered locomotive, the stop command must target the same connection, address and
    // direction as its running command. Single cannot fail here, because each locomotive appears
    // once per phase.
    foreach (var id in OriginalFormation.PoweredLocomotiveIds)
    {
      var started = RunningReceipts.Single(row => row.Command.LocomotiveId == id).Command;
      var stopped = ServiceStopReceipts.Single(row => row.Command.LocomotiveId == id).Command;
      if (started.ConnectionId != stopped.ConnectionId
          || started.Address != stopped.Address || started.Forward != stopped.Forward)
        throw new InvalidDataException("native_braking_command_invalid");
    }
  }

  private void RequireClockOrder()
  {
    var latestStartAck = RunningReceipts.Max(row => row.AcknowledgedAtUtc);
    var earliestStart = ServiceStopReceipts.Max(row => row.AcknowledgedAtUtc);
    var earliestStop = ServiceStopReceipts.Min(row => row.AcknowledgedAtUtc);
    // The start time is no later than the trigger, and every running acknowledgement falls
    // strictly before it. The trigger falls strictly before every stop acknowledgement. The latest
    // stop acknowledgement precedes both the rest observation and completion, and rest is no later
    // than completion. For example, start 10:00:00, running ack 10:00:01, trigger 10:00:05, stop
    // acks 10:00:06 to 10:00:07, rest 10:00:09 and completion 10:00:10 pass.
    if (StartedAtUtc > Reference.TriggeredAtUtc || latestStartAck >= Reference.TriggeredAtUtc
        || Reference.TriggeredAtUtc >= earliestStop
        || earliestStart >= Rest.ObservedAtUtc || earliestStart >= CompletedAtUtc
        || Rest.ObservedAtUtc > CompletedAtUtc)
      throw new InvalidDataException("native_braking_clock_invalid");
  }

  /// <summary>
  /// A forward-facing unit runs with the train's direction and a reversed unit runs against it. A
  /// null facing counts as reversed, but ValidateFormation rejects null for locomotives.
  /// </summary>
  private bool UnitForward(NativeDynamicCalibrationUnit member)
    => member.FacingForward == true ? TrainForward : !TrainForward;
}
