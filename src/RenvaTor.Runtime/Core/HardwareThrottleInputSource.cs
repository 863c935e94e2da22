/*
 * Holds one input source's connection id, display name, phase text and connected flag as an
 * immutable record with value equality.
 */
using System;

namespace RenvaTor.Runtime.Core;

internal sealed record HardwareThrottleInputSource(
    Guid ConnectionId,
    string DisplayName,
    string Phase,
    bool Connected)
{
    /// <summary>
    /// The properties are written by hand, so the constructor parameters only seed these fields;
    /// record equality compares them, and with-expressions replace them through the init accessors.
    /// </summary>
    private readonly Guid connectionId = ConnectionId;
    private readonly string displayName = DisplayName;
    private readonly string phase = Phase;
    private readonly bool connected = Connected;

    public Guid ConnectionId
    {
        get => connectionId;
        init => connectionId = value;
    }

    public string DisplayName
    {
        get => displayName;
        init => displayName = value;
    }

    public string Phase
    {
        get => phase;
        init => phase = value;
    }

    public bool Connected
    {
        get => connected;
        init => connected = value;
    }
}
