using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class WiThrottleListenerRuntime {
    // Every access to the registry and the refusal flag is made under the gate the runtime already
    // mutates its state under, so these read members cost nothing to add.
    internal WiThrottleListenerSnapshot Snapshot() {
        string bind;
        int configuredPort, activePort;
        WiThrottleListenerPhase currentPhase;
        string? currentReason;
        Guid connectionEpoch, inputEpoch;
        bool releasedSocket;
        int sessions;
        long written, read;
        SourceTenureProof retainedConnectionProof, retainedInputProof;
        System.Net.IPAddress? consistentBoundAddress;
        AddressFamily consistentBoundFamily;
        bool consistentDual;
        lock (gate) {
            bind = options.BindAddress;
            configuredPort = options.Port;
            activePort = boundPort;
            currentPhase = phase;
            currentReason = reason;
            connectionEpoch = this.connectionEpoch;
            inputEpoch = this.inputEpoch;
            releasedSocket = listenerReleased;
            // Sessions that are closing are not counted.
            sessions = clients.Count(row => !row.IsClosing);
            written = linesWritten;
            read = linesRead;
            retainedConnectionProof = connectionProof;
            retainedInputProof = inputProof;
            // Capture the consistent triple while the gate still guarantees they describe the
            // same bind, so a concurrent start cannot mix the new address with the old family.
            consistentBoundAddress = boundAddress;
            consistentBoundFamily = boundFamily;
            consistentDual = boundDualMode;
        }

        // Discovery is captured outside the listener gate; it takes the gate itself.
        var discoveryCaptured = CaptureDiscoverySnapshot();
        return new WiThrottleListenerSnapshot(
            connectionId,
            connectionEpoch,
            inputEpoch,
            currentPhase,
            currentReason,
            bind,
            configuredPort,
            activePort,
            CaptureReachableEndpoints(consistentBoundAddress, activePort, consistentBoundFamily, consistentDual),
            discoveryCaptured?.Advertised ?? false,
            sessions,
            written,
            read,
            releasedSocket) {
            ConnectionProof = retainedConnectionProof,
            InputProof = retainedInputProof,
            Discovery = discoveryCaptured
        };
    }

    // Cab input is read only while the listener holds both current tenure proofs.
    internal CabInputBatch ReadCabInput(CabInputCursor cursor) {
        Guid capturedEpoch, capturedInputEpoch;
        SourceTenureProof? capturedProof, capturedInputProof;
        lock (gate) {
            // Both proofs must still be valid; any retirement since the last read fails the read.
            if (phase != WiThrottleListenerPhase.Listening || listenerReleased ||
                connectionProof is not { IsValid: true } || inputProof is not { IsValid: true }) {
                return CabInputBatch.Fail("loconet_input_unavailable");
            }

            capturedEpoch = connectionEpoch;
            capturedInputEpoch = inputEpoch;
            capturedProof = connectionProof;
            capturedInputProof = inputProof;
        }

        // Copy only after both current proofs were captured. The history repeats the immediate tenure
        // equality while holding its own reader gate, so a concurrent replacement cannot produce a
        // mixture instead of the explicit invalid/invalidated read contract.
        return history.Read(cursor, capturedEpoch, capturedInputEpoch, capturedProof, capturedInputProof);
    }
}
