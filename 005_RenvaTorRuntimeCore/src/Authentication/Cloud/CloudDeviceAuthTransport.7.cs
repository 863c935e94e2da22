namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Collections.Immutable;
using System.Net.Http;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// 8 MiB response cap shared by every catalog and panel request in this file.
    /// </summary>
    internal const int MaximumDriverUsageBatchBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Property names accepted as the array wrapper around catalog rows.
    /// </summary>
    private static readonly string[] ItemWrappers = ["rows", "items", "value"];
}
