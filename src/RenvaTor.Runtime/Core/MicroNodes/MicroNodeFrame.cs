/*
 * Describes a micro node by protocol, node id and session, with text parsing and formatting for
 * protocols and address kinds, and an immutable frame record that carries an address, kind,
 * timestamp, sequence number, checksum field and payload. Identities match node ids without regard
 * to case. A frame is structurally valid only when its version, source, address, kind and payload
 * size all pass.
 */
using System.Collections.Immutable;
using System.Globalization;
namespace RenvaTor.Runtime.Core.MicroNodes;
internal readonly record struct MicroNodeIdentity(MicroNodeProtocol Protocol,string NodeId,Guid SessionId)
{
 /// <summary>
 /// A segment is 1 to 32 characters of ASCII letters, digits, '-' or '_'. For example "node-7"
 /// passes, "node 7" fails on the space, and null or empty fails at once.
 /// </summary>
 internal static bool IsValidSegment(string value)=>!string.IsNullOrEmpty(value)&&value.Length<=32&&value.All(ch=>char.IsAsciiLetterOrDigit(ch)||ch=='-'||ch=='_');
 internal static MicroNodeProtocol ParseProtocol(string value)=>MicroNodeText.EqualsIgnoreCase(value,"Mqtt")||MicroNodeText.EqualsIgnoreCase(value,"MQTT")?MicroNodeProtocol.Mqtt:MicroNodeText.EqualsIgnoreCase(value,"JsonWebSocket")||MicroNodeText.EqualsIgnoreCase(value,"JSON-WS")?MicroNodeProtocol.JsonWebSocket:MicroNodeText.EqualsIgnoreCase(value,"BinarySerial")||MicroNodeText.EqualsIgnoreCase(value,"Binary-Serial")?MicroNodeProtocol.BinarySerial:MicroNodeProtocol.Unknown;
 internal static MicroNodeAddressKind ParseAddressKind(string value)=>MicroNodeText.EqualsIgnoreCase(value,"Block")?MicroNodeAddressKind.Block:MicroNodeText.EqualsIgnoreCase(value,"Turnout")?MicroNodeAddressKind.Turnout:MicroNodeText.EqualsIgnoreCase(value,"Signal")?MicroNodeAddressKind.Signal:MicroNodeText.EqualsIgnoreCase(value,"PowerDistrict")||MicroNodeText.EqualsIgnoreCase(value,"power_district")?MicroNodeAddressKind.PowerDistrict:MicroNodeText.EqualsIgnoreCase(value,"Custom")?MicroNodeAddressKind.Custom:MicroNodeAddressKind.Unknown;
 internal static string ProtocolToString(MicroNodeProtocol protocol)=>protocol switch{MicroNodeProtocol.Mqtt=>"Mqtt",MicroNodeProtocol.JsonWebSocket=>"JsonWebSocket",MicroNodeProtocol.BinarySerial=>"BinarySerial",_=>string.Empty};
 /// <summary>
 /// Unknown formats as an empty string. ToKey joins the protocol's byte value, the hyphenated
 /// session id and the node id with '|'. It uses the node id exactly as stored, so identities that
 /// Equals treats as equal can give different keys when their ids differ only in case.
 /// </summary>
 internal static string AddressKindToString(MicroNodeAddressKind kind)=>kind switch{MicroNodeAddressKind.Block=>"Block",MicroNodeAddressKind.Turnout=>"Turnout",MicroNodeAddressKind.Signal=>"Signal",MicroNodeAddressKind.PowerDistrict=>"PowerDistrict",MicroNodeAddressKind.Custom=>"Custom",_=>string.Empty};internal bool IsValid=>Protocol!=MicroNodeProtocol.Unknown&&IsValidSegment(NodeId)&&SessionId!=Guid.Empty;internal string ToKey()=>string.Create(CultureInfo.InvariantCulture,$"{(byte)Protocol}|{SessionId:D}|{NodeId??string.Empty}");
 /// <summary>
 /// Replaces record equality so node ids compare case-insensitively, with null read as empty;
 /// GetHashCode uses the matching comparer, so equal identities hash alike.
 /// </summary>
 public bool Equals(MicroNodeIdentity other)=>Protocol==other.Protocol&&SessionId==other.SessionId&&MicroNodeText.EqualsIgnoreCase(NodeId??string.Empty,other.NodeId??string.Empty);
 public override int GetHashCode()=>HashCode.Combine(Protocol,SessionId,MicroNodeText.IgnoreCaseComparer.GetHashCode(NodeId??string.Empty));
}

internal sealed record MicroNodeFrame
{
 internal const byte CurrentProtocolVersion=1;internal const int MaxPayloadBytes=192;private readonly ImmutableArray<byte> payload=ImmutableArray<byte>.Empty;internal byte ProtocolVersion{get;init;}=CurrentProtocolVersion;internal MicroNodeIdentity Source{get;init;}
 internal string Address{get;init;}=string.Empty;internal MicroNodeFrameKind Kind{get;init;}internal ulong TimestampMs{get;init;}internal uint SequenceNumber{get;init;}internal ushort Crc16{get;init;}
 internal ImmutableArray<byte> Payload{get=>payload;init=>payload=value.IsDefault?ImmutableArray<byte>.Empty:value;}internal DateTimeOffset? ReceivedAtUtc{get;init;}
 /// <summary>
 /// Kind must lie after Unknown and no later than Slot, and the payload may hold up to 192 bytes.
 /// Crc16, timestamp and sequence number are not checked here.
 /// </summary>
 internal bool IsStructurallyValid=>ProtocolVersion==CurrentProtocolVersion&&Source.IsValid&&MicroNodeIdentity.IsValidSegment(Address)&&Kind is>MicroNodeFrameKind.Unknown and<=MicroNodeFrameKind.Slot&&Payload.Length<=MaxPayloadBytes;
}
