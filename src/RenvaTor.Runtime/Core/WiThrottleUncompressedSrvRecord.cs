using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// An SRV record whose target name is written without name compression, as RFC 2782 requires for
/// SRV targets; some WiThrottle clients cannot follow a compressed target.
/// </summary>
internal sealed class WiThrottleUncompressedSrvRecord : SRVRecord
{
    public override void WriteData(WireWriter writer)
    {
        writer.WriteUInt16(Priority);
        writer.WriteUInt16(Weight);
        writer.WriteUInt16(Port);
        writer.WriteDomainName(Target, uncompressed: true);
    }
}
