using System.Diagnostics.CodeAnalysis;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Connects the Studio Hardware Learn workspace to the local bounded hardware-learn session exposed by the
/// in-process Studio command sender. Every route begins with START; observation never writes electrical or
/// signaling state, and <see cref="HardwareLearnMode.Passive"/> only listens.
/// </summary>
public interface IHardwareLearnerClient
{
    /// <summary>True when a local command endpoint is wired; the UI must disable START with honest copy when false.</summary>
    bool IsConfigured { get; }

    /// <summary>Opens one bounded hardware-learn session for the active layout.</summary>
    Task<HardwareLearnMutationResult> StartAsync(HardwareLearnStartRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads the authoritative current state of one bounded hardware-learn session.</summary>
    Task<HardwareLearnSnapshot> GetStatusAsync(Guid learnSessionId, CancellationToken cancellationToken = default);

    /// <summary>Ends the bounded hardware-learn session safely (no electrical/signaling writes).</summary>
    Task<HardwareLearnMutationResult> StopAsync(Guid learnSessionId, CancellationToken cancellationToken = default);
}
