using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{
}
