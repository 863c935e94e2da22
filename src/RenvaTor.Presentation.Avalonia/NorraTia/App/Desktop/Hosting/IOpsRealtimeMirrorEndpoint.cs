namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Where the desktop attaches to an ops session's realtime mirror: the authority it talks to,
/// whether a mirror is configured, the sentence shown when it is not, and the attachment for one
/// ops session (null when none can be made).
/// </summary>
internal interface IOpsRealtimeMirrorEndpoint
{
    string AuthorityServer { get; }

    bool IsConfigured { get; }

    string UnavailableMessage { get; }

    OpsRealtimeMirrorAttachment? Attach(Guid opsSessionId, bool asLayoutHost);
}
