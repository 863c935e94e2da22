/*
 * Two value-equality records pair a simulation dispatcher request, or an engineer job's Guid, with
 * a title string.
 */
using RenvaTor.Runtime.Contracts;
using System;

namespace NorraTia.App.ViewModels;

public sealed record SimulationDispatcherRequestChoice(
	SimulationDispatcherRequest Request,
	string Title);

public sealed record SimulationEngineerJobChoice(Guid JobId, string Title);
