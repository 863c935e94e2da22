using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{

}
