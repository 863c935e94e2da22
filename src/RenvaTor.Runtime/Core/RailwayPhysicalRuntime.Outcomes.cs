using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{
}
