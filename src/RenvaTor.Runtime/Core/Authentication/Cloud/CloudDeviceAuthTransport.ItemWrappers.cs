/*
 * Lists the property names "rows", "items" and "value" that ParseRollingStock passes to
 * CatalogRows as possible wrappers of the row array.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Collections.Immutable;
using System.Net.Http;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    private static readonly string[] ItemWrappers = ["rows", "items", "value"];
}
