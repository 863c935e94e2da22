namespace NorraTia.App.Services;

/// <summary>
/// Seam for the quiesce status client. <see cref="QuiesceStatusView.PollSucceeded"/> and
/// <see cref="QuiesceStatusView.Gates"/> carry the transport fact this client exists to
/// report, so the consumer MUST branch on PollSucceeded before trusting Gates (fail closed
/// on failure, not on the absence of gates). Test-usable without a live host.
/// </summary>
public interface IQuiesceStatusClient
{
    Task<QuiesceStatusView> GetStatusAsync(CancellationToken ct = default);
}

/// <summary>
/// Window-scoped source for the quiesce status. The fetcher feeds this context; presentation
/// consumers read the latest reflected status.
/// </summary>
public interface IQuiesceStatusContext
{
    QuiesceStatusView Status { get; }
    /// <summary>
    /// CanSwitch must not be derived from Gates when the reflected status has PollSucceeded false;
    /// fail closed.
    /// </summary>
    bool CanSwitch { get; }
    string Reason { get; }
    event EventHandler Changed;

    /// <summary>
    /// Each fetcher gets its own publisher, which feeds this context through Reflect.
    /// </summary>
    QuiesceStatusPublisher CreatePublisher();
    void Reflect(QuiesceStatusView status);
}
