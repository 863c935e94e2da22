/*
 * Records that pair a simulation manual-switch choice, either an actor or a prepared request, with
 * its display title.
 */
namespace NorraTia.App.ViewModels;

using System;
using global::RenvaTor.Runtime.Contracts;

public sealed record SimulationManualSwitchActorChoice(
    string Role,
    Guid? JobId,
    long? AssignmentGeneration,
    string Title);

public sealed record SimulationManualSwitchRequestChoice(
    SimulationManualSwitchRequest Request,
    string Title);
