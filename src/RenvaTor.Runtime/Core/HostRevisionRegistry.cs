/*
 * Immutable value records that pair inbound protocol text and its byte size with its origin: input
 * epoch, tenure proof, owner and cab source handle.
 */
namespace RenvaTor.Runtime.Core;

internal readonly record struct HostedInboundOrigin(Guid InputEpoch, SourceTenureProof InputProof, IWiThrottleHostedOwner Owner, HostedCabSourceHandle Source);

internal readonly record struct InboundProtocolFrame(string Text, int ByteSize, HostedInboundOrigin Origin);
