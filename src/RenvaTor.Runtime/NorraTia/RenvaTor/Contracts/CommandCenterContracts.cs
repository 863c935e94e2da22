/*
 * Names why pairing can fail and whether paired capabilities were declared; the failure reasons
 * are written to JSON as their member names.
 */
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PairingErrorReason
{
    InvalidCode,
    CodeExpired,
    CodeAlreadyUsed,
    VersionMismatch,
    PairingCodeRequired,
    PairingClosed,
    SessionTenureChanged,
    RequestError,
    ProtocolError,
    Transport,
}

public enum PairedCapabilityDeclarationState
{
    Undeclared,
    Declared,
    Unreadable,
}
