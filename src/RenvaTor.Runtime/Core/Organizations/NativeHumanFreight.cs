/*
 * Applies industry work commands to an immutable industry state and refuses car pickups that
 * active work holds. Propose checks identity, expected revision and confirmation, then branches on
 * the action text: start adds a work entry and its incoming cars, advance appends a cycle and
 * counts down working entries, and complete or cancel closes one entry. Each accepted command
 * raises Revision by one, and the result must pass NativeSimulationIndustryState.Validate before
 * it is handed out through next. Refusals come back as short error codes with next left null.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Current human itinerary progress.</summary>
internal sealed record NativeHumanItineraryProgress(
    NativeSimulationScheduleTraversalState State,
    double RemainingDistanceMm,
    bool Arrived,
    bool Paused,
    ImmutableArray<int> DepartedLegs);


/// <summary>Active-industry mutation owner; the server supplies one complete layout scope.</summary>
internal static class NativeIndustryWorkOwner
{
    /// <summary>
    /// Returns null and sets next on success, or returns an error code with next null; the two
    /// caller-supplied validators can add their own refusal codes for new or existing services.
    /// </summary>
    internal static string? Propose(
        NativeSimulationIndustryState state,
        SimulationIndustryCommand command,
        Guid actor,
        long tick,
        DateTimeOffset operationsTime,
        Func<SimulationIndustryServiceRequest, string?> validateStart,
        Func<SimulationIndustryServiceRequest, string?> validateExisting,
        out NativeSimulationIndustryState? next)
    {
        next = null;
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(validateStart);
        ArgumentNullException.ThrowIfNull(validateExisting);
        if (command.SessionId == Guid.Empty || actor == Guid.Empty)
            return "simulation_industry_identity_invalid";
        // A command built against any revision other than the current one is refused, so two
        // proposals made from the same state cannot both apply.
        if (command.ExpectedRevision != state.Revision)
            return "simulation_industry_revision_changed";
        if (!command.Confirmed)
            return "simulation_industry_confirmation_required";

        NativeSimulationIndustryState result;
        if (command.Action == "start")
        {
            if (command.WorkId is not null || !NativeSimulationIndustryState.ValidService(command.Service))
                return "simulation_industry_service_invalid";
            var service = command.Service!;
            string? startError = validateStart(service);
            if (startError is not null) return startError;
            if (state.Work.Any(entry => entry.Work.Service.WorkId == service.WorkId))
                return "simulation_industry_work_exists";
            // Cars are keyed by rolling stock id, so a car that is already known must already hold
            // exactly the incoming state this service would give it; an unknown car is added.
            var cars = state.Cars.ToDictionary(car => car.RollingStockId);
            foreach (Guid carId in service.CarIds)
            {
                SimulationIndustryCarState incoming = NativeSimulationIndustryState.Incoming(service, carId);
                if (cars.TryGetValue(carId, out SimulationIndustryCarState current) && current != incoming)
                    return "simulation_industry_cargo_mismatch";
                cars[carId] = incoming;
            }
            // The upper bound of GetInt32 is exclusive, so the +1 lets the count range over
            // MinimumCycles to MaximumCycles inclusive. Example: with 500 cycles already recorded,
            // 12 more fit, so a draw of 13 is refused by the check below.
            int cycles = RandomNumberGenerator.GetInt32(service.MinimumCycles, service.MaximumCycles + 1);
            // Reserve capacity in the cycle ledger before creating this work.
            if (cycles > 512 - state.Cycles.Length)
                return "simulation_industry_capacity_exceeded";
            // A draw of zero cycles makes the work ready at once, so it can be completed without
            // any advance.
            var work = new SimulationIndustryWork(
                service,
                command.SessionId,
                actor,
                tick,
                cycles,
                cycles,
                cycles == 0 ? "ready" : "working",
                null,
                null,
                null);
            // The new entry stores the current cycle count, and the cars are rewritten sorted by
            // id.
            result = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.Add(new NativeSimulationIndustryWork(work, state.Cycles.Length, null)),
                Cars = [.. cars.Values.OrderBy(car => car.RollingStockId)],
            };
        }
        else if (command.Action == "advance")
        {
            // An advance request names neither a service nor a work id and carries a real UTC time.
            if (command.Service is not null || command.WorkId is not null || operationsTime == DateTimeOffset.MinValue
                || operationsTime.Offset != TimeSpan.Zero)
                return "simulation_industry_command_invalid";
            // Each advance appends a cycle numbered one past the current count and ticks down only
            // working entries. An entry with 2 remaining goes to 1 and stays working, then goes to
            // 0 and becomes ready. Entries in any other status are copied as they are.
            result = state with
            {
                Revision = state.Revision + 1,
                Cycles = state.Cycles.Add(new SimulationIndustryCycle(
                    state.Cycles.Length + 1, command.SessionId, actor, tick, operationsTime)),
                Work = [.. state.Work.Select(entry => entry.Work.Status == "working"
                    ? entry with
                    {
                        Work = entry.Work with
                        {
                            RemainingCycles = entry.Work.RemainingCycles - 1,
                            Status = entry.Work.RemainingCycles == 1 ? "ready" : "working",
                        },
                    }
                    : entry)],
            };
        }
        else if (command.Action is "complete" or "cancel")
        {
            if (command.Service is not null || command.WorkId is not Guid targetId || targetId == Guid.Empty)
                return "simulation_industry_command_invalid";
            // The index of the first matching entry is kept so that SetItem below replaces that
            // entry in place.
            int index = -1;
            for (int i = 0; i < state.Work.Length; i++)
                if (state.Work[i].Work.Service.WorkId == targetId) { index = i; break; }
            if (index < 0) return "simulation_industry_work_unknown";
            NativeSimulationIndustryWork entry = state.Work[index];
            // Only working or ready entries can be closed: cancel accepts either status, while
            // complete needs ready.
            if (entry.Work.Status is not ("working" or "ready"))
                return "simulation_industry_work_finished";
            bool complete = command.Action == "complete";
            if (complete && entry.Work.Status != "ready")
                return "simulation_industry_dwell_required";
            string? validationError = validateExisting(entry.Work.Service);
            if (validationError is not null) return validationError;
            // The finish records the cycle count at this moment, along with who finished the work,
            // in which session and at which tick.
            NativeSimulationIndustryWork finished = entry with
            {
                FinishedCycleSequence = state.Cycles.Length,
                Work = entry.Work with
                {
                    Status = complete ? "completed" : "cancelled",
                    FinishedSessionId = command.SessionId,
                    FinishedBy = actor,
                    FinishedTick = tick,
                },
            };
            result = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.SetItem(index, finished),
                // Completion turns this service's cars outgoing; cancellation leaves them as they are.
                Cars = complete ? [.. state.Cars.Select(car =>
                    entry.Work.Service.CarIds.Contains(car.RollingStockId)
                        ? NativeSimulationIndustryState.Outgoing(entry.Work.Service, car.RollingStockId)
                        : car)] : state.Cars,
            };
        }
        else return "simulation_industry_command_invalid";

        // An InvalidDataException from Validate becomes the returned refusal, so a result that
        // breaks the state rules is dropped and next stays null.
        try
        {
            NativeSimulationIndustryState.Validate(result, state.LayoutId);
        }
        catch (InvalidDataException error)
        {
            return error.Message;
        }
        next = result;
        return null;
    }

    /// <summary>Refuses a pickup of cars that an outstanding incoming or outgoing service owns.</summary>
    internal static string? PickupRefusal(
        NativeSimulationIndustryState state,
        IEnumerable<Guid> selectedCars)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A set that is passed in is used as it is; any other sequence is copied into a HashSet
        // once, so each membership test is cheap.
        var ids = selectedCars as ISet<Guid> ?? selectedCars.ToHashSet();
        // Only working or ready work holds its cars; completed or cancelled work does not block a
        // pickup.
        return state.Work.Any(entry =>
            entry.Work.Status is "working" or "ready" && entry.Work.Service.CarIds.Any(ids.Contains))
            ? "simulation_industry_car_held"
            : null;
    }
}
