using System.Collections.Immutable;
using RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{
}
