/*
 * Checks track-work snapshots and the acknowledgements returned for commands against them. IsValid
 * enforces size limits and cross-references between blocks, work items, events and protected
 * blocks, and replays each work item's event log through Coherent to confirm its status,
 * generation and assignee. MatchesPrior checks a command against the snapshot it was issued from.
 * MatchesLedger checks that the new snapshot differs from the previous one by exactly one event
 * appended to the targeted work item, with every other item unchanged. MatchesAcknowledgement
 * chains these checks for write commands and only validates the returned state for reads.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationTrackWorkValidation
{
   /// <summary>
   /// Event and allowed-action names; "read" is not among them, so it never appears as a recorded
   /// event.
   /// </summary>
   private static readonly string[] Actions = ["request", "claim", "release-assignment", "protect", "start", "report-clear", "release-protection", "cancel"];
   private static readonly string[] Statuses = ["requested", "protected", "working", "clear-reported", "released", "cancelled"];

   /// <summary>
   /// Null counts as valid; any other text must pass the protocol's text check.
   /// </summary>
   private static bool OptionalText(string? text) => text is null || SimulationTrackWorkProtocol.ValidText(text);

   /// <summary>
   /// A default array never matches, not even another default one, and order matters, so [a, b]
   /// differs from [b, a].
   /// </summary>
   private static bool SameBlocks(ImmutableArray<Guid> left, ImmutableArray<Guid> right) => !left.IsDefault && !right.IsDefault && left.SequenceEqual(right);

   /// <summary>
   /// Compares every field except WorkId and AllowedActions, so an untouched work item may still
   /// change its allowed actions between snapshots.
   /// </summary>
   private static bool SameUnrelated(SimulationTrackWork left, SimulationTrackWork right) => SameBlocks(left.BlockIds, right.BlockIds) && left.Description == right.Description && left.Status == right.Status && left.AssignedOperatorId == right.AssignedOperatorId && left.AssignmentGeneration == right.AssignmentGeneration && left.Events.SequenceEqual(right.Events);

   /// <summary>
   /// The session's CompletedTick becomes the upper bound for this session's event ticks.
   /// </summary>
   public static bool IsValid(SimulationTrackWorkSnapshot value, SimulationSessionSnapshot session) => IsValid(value, session.SessionId, session.CompletedTick);

   public static bool IsValid(SimulationTrackWorkSnapshot value, Guid sessionId, long? completedTick = null)
   {
      // Revision starts at 1 for a snapshot with no events, and SavedRevision must lie between 0
      // and Revision.
      if (value.SessionId != sessionId || value.Revision < 1 || value.SavedRevision < 0 || value.SavedRevision > value.Revision
         || value.Blocks.IsDefault || value.Blocks.Length > 4096 || value.Work.IsDefault || value.Work.Length > 64
         || value.ProtectedBlockIds.IsDefault || value.ProtectedBlockIds.Length > 4096 || !OptionalText(value.RequestReason)) return false;
      // Block ids must be non-empty and unique; names must be non-blank, at most 512 characters
      // and free of control characters.
      var blockIds = new HashSet<Guid>();
      foreach (SimulationTrackWorkBlock? block in value.Blocks)
         if (block is null || block.BlockId == Guid.Empty || !blockIds.Add(block.BlockId) || string.IsNullOrWhiteSpace(block.Name)
            || block.Name.Length > 512 || block.Name.Any(char.IsControl)) return false;
      // Each protected id must name a known block and appear only once.
      if (value.ProtectedBlockIds.Any(id => id == Guid.Empty || !blockIds.Contains(id)) || value.ProtectedBlockIds.Distinct().Count() != value.ProtectedBlockIds.Length) return false;
      var workIds = new HashSet<Guid>();
      var eventIds = new HashSet<Guid>();
      var sequences = new HashSet<long>();
      var restricted = new HashSet<Guid>();
      var totalEvents = 0;
      foreach (SimulationTrackWork? work in value.Work)
      {
         // totalEvents is accumulated inside the condition, so the 1024 limit covers all work
         // items together, not just each one.
         if (work is null || work.WorkId == Guid.Empty || !workIds.Add(work.WorkId) || work.BlockIds.IsDefaultOrEmpty || work.BlockIds.Length > 64
            || work.BlockIds.Any(id => id == Guid.Empty || !blockIds.Contains(id)) || work.BlockIds.Distinct().Count() != work.BlockIds.Length
            || !SimulationTrackWorkProtocol.ValidText(work.Description) || !Statuses.Contains(work.Status)
            || work.AssignedOperatorId == Guid.Empty || work.AssignmentGeneration < 0
            || (work.AssignedOperatorId is not null && work.AssignmentGeneration < 1) || work.AllowedActions.IsDefault
            || work.AllowedActions.Any(action => !Actions.Contains(action)) || work.AllowedActions.Distinct().Count() != work.AllowedActions.Length
            || work.Events.IsDefaultOrEmpty || work.Events.Length > 1024 || (totalEvents += work.Events.Length) > 1024 || !Coherent(work, sessionId)) return false;
         // Blocks of work items whose status restricts them are collected here and compared with
         // ProtectedBlockIds at the end.
         if (SimulationTrackWorkProtocol.Restricts(work.Status)) restricted.UnionWith(work.BlockIds);
         // Starting at 0 forces every sequence to be positive and strictly increasing within one
         // work item.
         long previous = 0;
         foreach (SimulationTrackWorkEvent? item in work.Events)
         {
            // Sequences must also be unique across all work items and no greater than Revision.
            // Ticks are capped only for events from this session, and only once a completed tick
            // is known.
            if (item is null || item.EventId == Guid.Empty || !eventIds.Add(item.EventId) || item.WorkId != work.WorkId
               || item.Sequence <= previous || item.Sequence > value.Revision || !sequences.Add(item.Sequence)
               || item.SessionId == Guid.Empty || item.Tick < 0 || (item.SessionId == sessionId && completedTick is not null && item.Tick > completedTick.Value)
               || item.OperatorId == Guid.Empty || item.AssignmentGeneration < 0 || item.AssignmentGeneration > work.AssignmentGeneration
               || !Actions.Contains(item.Action) || item.Role != SimulationTrackWorkProtocol.Role(item.Action) || !OptionalText(item.Text)) return false;
            previous = item.Sequence;
         }
      }
      // Each revision after the first adds exactly one event, so Revision 5 needs four events in
      // total.
      if (totalEvents != value.Revision - 1) return false;
      // Together with the count check, the sequences are exactly 2..Revision: for Revision 4 there
      // are three events numbered 2, 3 and 4, which leaves no room for sequence 1.
      for (long revision = 2; revision <= value.Revision; revision++) if (!sequences.Contains(revision)) return false;
      // The protected set must equal the union of blocks held by restricting work items.
      return restricted.SetEquals(value.ProtectedBlockIds);
   }

   /// <summary>
   /// A read only needs the same session. A request must use a new work id, and any other action
   /// must target an existing item at the command's assignment generation.
   /// </summary>
   public static bool MatchesPrior(SimulationTrackWorkSnapshot prior, SimulationTrackWorkCommand command)
   {
      if (!SimulationTrackWorkProtocol.ValidCommand(command) || prior.SessionId != command.SessionId) return false;
      if (command.Action == "read") return true;
      if (prior.Revision != command.ExpectedRevision) return false;
      if (command.Action == "request") return prior.Work.All(work => work.WorkId != command.WorkId);
      SimulationTrackWork? work = prior.Work.FirstOrDefault(work => work.WorkId == command.WorkId);
      return work is not null && work.AssignmentGeneration == command.AssignmentGeneration && !work.BlockIds.IsDefaultOrEmpty;
   }

   /// <summary>
   /// A read acknowledgement only needs a valid returned state for the same session; a write also
   /// needs a known operator and a valid previous snapshot that the command matches.
   /// </summary>
   public static bool MatchesAcknowledgement(SimulationSessionResult result, SimulationTrackWorkCommand command, Guid? operatorId, SimulationTrackWorkSnapshot? previous = null)
   {
      if (!SimulationTrackWorkProtocol.ValidCommand(command) || result.Session is not SimulationSessionSnapshot session || session.SessionId != command.SessionId
         || result.TrackWork is not SimulationTrackWorkSnapshot state || !IsValid(state, session)) return false;
      if (command.Action == "read") return true;
      return operatorId is not null && operatorId != Guid.Empty && previous is not null && IsValid(previous, session)
         && MatchesPrior(previous, command) && MatchesLedger(state, command, operatorId, previous);
   }

   /// <summary>
   /// Requires the new state to be exactly ExpectedRevision + 1 and fully saved; the long.MaxValue
   /// guard stops that addition from overflowing. The changed item's last event must carry the new
   /// revision and the command's session, action and text. With no operatorId, the operator
   /// comparison is skipped because the event is compared with itself. A claim raises the
   /// generation, so command generation 3 gives event generation 4; other actions keep it, with
   /// null read as 0.
   /// </summary>
   public static bool MatchesLedger(SimulationTrackWorkSnapshot state, SimulationTrackWorkCommand command, Guid? operatorId, SimulationTrackWorkSnapshot previous)
   {
      if (!SimulationTrackWorkProtocol.ValidCommand(command) || state.SessionId != command.SessionId || previous.SessionId != state.SessionId || previous.Revision != command.ExpectedRevision
         || command.ExpectedRevision == long.MaxValue || state.Revision != command.ExpectedRevision + 1 || state.SavedRevision != state.Revision
         || state.Work.FirstOrDefault(work => work.WorkId == command.WorkId) is not SimulationTrackWork changed || changed.Events.IsEmpty || changed.Events[^1] is not SimulationTrackWorkEvent final
         || final.Sequence != state.Revision || final.SessionId != command.SessionId || final.Action != command.Action || final.Text != command.Text
         || final.Role != SimulationTrackWorkProtocol.Role(command.Action) || final.OperatorId != (operatorId ?? final.OperatorId)
         || final.AssignmentGeneration != (command.Action == "claim" ? command.AssignmentGeneration + 1 : command.AssignmentGeneration ?? 0)
         || final.AssignmentGeneration != changed.AssignmentGeneration || state.Work.Length != previous.Work.Length + (command.Action == "request" ? 1 : 0)
         || previous.Work.Any(old =>
         {
            // Every earlier work item must survive. Unrelated ones must be unchanged, and the
            // targeted one keeps its blocks and description and gains exactly one event after its
            // unchanged history. A newly requested item is not in previous, so only the length
            // check above covers it.
            SimulationTrackWork? current = state.Work.FirstOrDefault(work => work.WorkId == old.WorkId);
            return current is null || (old.WorkId != changed.WorkId && !SameUnrelated(current, old))
               || (old.WorkId == changed.WorkId && (!SameBlocks(current.BlockIds, old.BlockIds) || current.Description != old.Description
                  || current.Events.Length != old.Events.Length + 1 || !current.Events.Take(old.Events.Length).SequenceEqual(old.Events)));
         })) return false;
      // The actor is the given operator, or else whoever the final event names.
      Guid actor = operatorId ?? final.OperatorId;
      // Outcome checks per action: protect, start and report-clear must leave all the item's
      // blocks protected. Release-protection may leave a block protected only while another
      // restricting item still covers it. Cancel is accepted only from the requested status.
      return command.Action switch
      {
         "request" => changed.Status == "requested" && changed.AssignedOperatorId is null && SameBlocks(changed.BlockIds, command.BlockIds) && changed.Description == command.Text && previous.ProtectedBlockIds.SequenceEqual(state.ProtectedBlockIds),
         "claim" => changed.AssignedOperatorId == actor && previous.ProtectedBlockIds.SequenceEqual(state.ProtectedBlockIds),
         "release-assignment" => changed.AssignedOperatorId is null && previous.ProtectedBlockIds.SequenceEqual(state.ProtectedBlockIds),
         "protect" => changed.Status == "protected" && changed.AssignedOperatorId == actor && changed.BlockIds.All(state.ProtectedBlockIds.Contains),
         "start" => changed.Status == "working" && changed.AssignedOperatorId == actor && changed.BlockIds.All(state.ProtectedBlockIds.Contains),
         "report-clear" => changed.Status == "clear-reported" && changed.AssignedOperatorId == actor && changed.BlockIds.All(state.ProtectedBlockIds.Contains),
         "release-protection" => changed.Status == "released" && changed.AssignedOperatorId is null && !changed.BlockIds.Any(id => state.ProtectedBlockIds.Contains(id) && !state.Work.Any(other => other.WorkId != changed.WorkId && SimulationTrackWorkProtocol.Restricts(other.Status) && other.BlockIds.Contains(id))),
         "cancel" => changed.Status == "cancelled" && changed.AssignedOperatorId is null && previous.Work.FirstOrDefault(work => work.WorkId == changed.WorkId) is { Status: "requested" } && previous.ProtectedBlockIds.SequenceEqual(state.ProtectedBlockIds),
         _ => false
      };
   }

   /// <summary>
   /// Replays the event log as a state machine and compares the result with the stored status,
   /// generation and assignee.
   /// </summary>
   private static bool Coherent(SimulationTrackWork work, Guid sessionId)
   {
      string? status = null;
      long generation = 0;
      bool requested = false;
      Guid? assignedSession = null;
      Guid? assignedOperator = null;
      foreach (SimulationTrackWorkEvent item in work.Events)
      {
         // A request must come first, exactly once, at generation 0, with text equal to the
         // description.
         if (item.Action == "request") { if (requested || status is not null || item.AssignmentGeneration != 0 || item.Text != work.Description) return false; requested = true; status = "requested"; generation = 0; assignedSession = assignedOperator = null; continue; }
         // Every later event needs a prior request and an unfinished status.
         if (!requested || status is null || SimulationTrackWorkProtocol.Finished(status)) return false;
         // A claim raises the generation by one and replaces any current assignee without checking
         // for one.
         if (item.Action == "claim") { if (item.AssignmentGeneration != generation + 1) return false; generation = item.AssignmentGeneration; assignedSession = item.SessionId; assignedOperator = item.OperatorId; continue; }
         // Every other action must come from the current assignee's session and operator at the
         // current generation.
         if (assignedOperator is null || assignedSession is null || item.SessionId != assignedSession || item.OperatorId != assignedOperator || item.AssignmentGeneration != generation) return false;
         if (item.Action == "release-assignment") { assignedSession = assignedOperator = null; continue; }
         switch (item.Action)
         {
            case "protect": if (status != "requested") return false; status = "protected"; break;
            case "start": if (status != "protected") return false; status = "working"; break;
            // Both report-clear and cancel must carry text.
            case "report-clear": if (status != "working" || item.Text is null) return false; status = "clear-reported"; break;
            case "release-protection": if (status != "clear-reported") return false; status = "released"; assignedSession = assignedOperator = null; break;
            case "cancel": if (status != "requested" || item.Text is null) return false; status = "cancelled"; assignedSession = assignedOperator = null; break;
            default: return false;
         }
      }
      // The replayed status and generation must equal the stored ones.
      if (!requested || status != work.Status || generation != work.AssignmentGeneration) return false;
      // A finished item must have no assignee and no allowed actions.
      if (SimulationTrackWorkProtocol.Finished(status)) return work.AssignedOperatorId is null && work.AllowedActions.IsDefaultOrEmpty;
      // An unassigned item passes; an assigned one must match the replayed assignee, and that
      // claim must have come from this session.
      return work.AssignedOperatorId is not { } current || (current == assignedOperator && sessionId == assignedSession);
   }
}
