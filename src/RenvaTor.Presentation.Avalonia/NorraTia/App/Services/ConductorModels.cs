namespace NorraTia.App.Services;

// The conductor catalog's read models named by IConductorCatalog.

/// <summary>One step of a train's conductor procedure stack.</summary>
public sealed record ConductorProcedureStep(string Text);

/// <summary>One card of a train's switchlist.</summary>
public sealed record ConductorSwitchlistCard(System.Guid CardId);

/// <summary>The conductor's summary of one train.</summary>
public sealed record ConductorTrainSummary(System.Guid TrainId);
