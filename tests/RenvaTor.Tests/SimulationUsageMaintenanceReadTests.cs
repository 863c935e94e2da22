using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The head's check of a mechanic read: the backend sends the layout's whole mechanical ledger with each train's read.
public sealed class SimulationUsageMaintenanceReadTests
{
    [Fact]
    public void AReadKeepsMaintenanceOpenOnAnEngineOutsideTheTrain()
    {
        Guid session = Guid.NewGuid(), train = Guid.NewGuid(), coach = Guid.NewGuid(), gp9 = Guid.NewGuid(), order = Guid.NewGuid();
        // Maintenance usage opened on the GP9, read for a train (the cut left by a set-out) that no longer holds it:
        // the backend lists it with no actions and the reason simulation_mechanic_locomotive_not_in_train.
        var opened = new SimulationMechanicEvent(Guid.NewGuid(), 2, order, session, 5, Guid.NewGuid(), 0, "create",
            "Interval service due", null, null, null);
        var snapshot = new SimulationMechanicSnapshot(session, train, 2, 2,
            [new(coach, "Coach 501", "SV", "501", "PassengerCar", false, 0)],
            [new(order, gp9, "maintenance", "AirBrakes", "reported", null, 0, [opened], [], "simulation_mechanic_locomotive_not_in_train")],
            [new(gp9, "reported", null, order, "Interval service due")], [], false, "simulation_mechanic_available_locomotive_required", null, null);
        Assert.True(SimulationMechanicValidation.IsValid(snapshot, session, true, 10));
    }
}
