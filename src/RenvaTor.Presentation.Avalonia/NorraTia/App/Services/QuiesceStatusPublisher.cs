namespace NorraTia.App.Services;

/// <summary>
/// One fetcher's way into the quiesce status context.
/// </summary>
public sealed class QuiesceStatusPublisher
{
    private readonly IQuiesceStatusContext context;

    public QuiesceStatusPublisher(IQuiesceStatusContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        this.context = context;
    }

    public void Publish(QuiesceStatusView status) => context.Reflect(status);
}
