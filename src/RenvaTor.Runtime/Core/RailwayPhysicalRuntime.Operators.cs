using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{
}
