using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>The physical end of a native continuous train. The numbers remain
/// 0/1 for old membership fields; this enum gives adapters explicit names
/// instead of interpreting raw integers everywhere.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<NativeCompositionEnd>))]
internal enum NativeCompositionEnd { Lead = 0, Rear = 1 }
