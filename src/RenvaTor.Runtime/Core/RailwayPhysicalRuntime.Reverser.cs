using System.Collections.Immutable;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

public sealed partial class RailwayPhysicalRuntime
{

}
