using System;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// An attached mirror: the engine URL it points at and the delegate that opens
/// the channel to it.
/// </summary>
/// <param name="Url">The mirror's engine URL.</param>
/// <param name="CreateChannel">Opens a channel to the mirror.</param>
internal sealed record OpsRealtimeMirrorAttachment(string Url, Func<IOpsRealtimeChannel> CreateChannel);
