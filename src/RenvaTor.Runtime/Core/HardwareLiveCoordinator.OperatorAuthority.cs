/*
 * Pairs an operator's user and organization ids; IsPresent needs both non-empty, and ToString is
 * fixed so neither id appears in string output.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal readonly record struct HardwareOperatorIdentity(Guid UserId, Guid OrganizationId)
{
    internal bool IsPresent => UserId != Guid.Empty && OrganizationId != Guid.Empty;
    public override string ToString() => "HardwareOperatorIdentity(redacted)";
}
