/*
 * Three startup-owner request entries each run inside
 * OrganizationOperatorUpgrade.CommandUnderEntryStorageAsync and first take the exclusive lifecycle
 * lease, which is held until the lambda returns. Each entry refuses a request that
 * RejectPortableStorage turns away before it touches the world. The industry and inspection
 * entries then queue their work on IndustrySerializer, wait for the current physical world
 * observation, and read owner state only under gate. In both, an InvalidDataException becomes a
 * refused snapshot rather than a thrown error. The lap-count entry decodes its payload and hands
 * the decoded count to the other CountLapsAsync overload, and every path returns false as the
 * second tuple element.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

// The industry, inspection and lap-count request entries of NativePhysicalOrganizationRuntimeLayout.Startup,
// written against another version (entry-storage commands, portable storage, lifecycle network results).
// Nothing calls them: the owner's ChangeIndustryAsync, ChangeInspectionAsync and ProcessControlAsync serve
// those requests. Kept here verbatim, out of the build by rule.
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner {
    /// <summary>
    /// A storage refusal returns a frame with success false and no snapshot; otherwise the frame is
    /// successful and its snapshot may itself carry a refusal reason.
    /// </summary>
    internal Task<PhysicalIndustryResult> IndustryAsync(
        PhysicalIndustryRequest request,
        string? path,
        Guid actor,
        CancellationToken cancellation = default,
        Func<string?>? authorization = null) =>
        OrganizationOperatorUpgrade.CommandUnderEntryStorageAsync(async () => {
            using var lifecycle = await ExclusiveAsync().ConfigureAwait(false);
            var refusal = RejectPortableStorage(path, request);
            if(refusal is not null) {
                return (IndustryFrame(false, null, refusal), false);
            }
            cancellation.ThrowIfCancellationRequested();
            PhysicalIndustrySnapshot? successful = null;
            PhysicalIndustryRequest observed = request;
            await IndustrySerializer.RunAsync(async () => {
                cancellation.ThrowIfCancellationRequested();
                await WaitPhysicalWorldObservationAsync(cancellation).ConfigureAwait(false);
                try {
                    cancellation.ThrowIfCancellationRequested();
                    lock(gate) {
                        // Released takes precedence over control ending: with both set, the
                        // snapshot reason is native_physical_startup_released.
                        if(released || controlEnding) {
                            successful = IndustrySnapshot(request, released
                                ? "native_physical_startup_released"
                                : "native_physical_control_ending");
                            return;
                        }
                        if(!controlActive) {
                            successful = IndustrySnapshot(request);
                            return;
                        }
                        // A contract creation that the mutation check refuses gets a plain
                        // snapshot, without the refusal text.
                        if(request.Action == PhysicalIndustryActions.CreateContract
                                && IndustryMutationRefusal() is not null) {
                            successful = IndustrySnapshot(request);
                            return;
                        }
                        // The control generation is copied into the request while under the gate,
                        // so the handler is given the generation read here rather than one read
                        // after the lock is left.
                        observed = request with {
                            IfManualMovementGeneration = controlGeneration
                        };
                    }
                    // Payload decoding runs outside the gate; a decode refusal yields a snapshot
                    // of the observed request with that reason, and only a clean decode reaches
                    // HandleIndustry.
                    successful = DecodeIndustry(request.Payload, out var file) is { } payloadRefusal
                        ? IndustrySnapshot(observed, payloadRefusal)
                        : HandleIndustry(observed, file!, actor, authorization);
                } catch(InvalidDataException error) {
                    successful = IndustrySnapshot(observed, error.Message);
                }
            }).ConfigureAwait(false);
            // Cancellation after the serialized work throws instead of returning the result
            // already computed.
            cancellation.ThrowIfCancellationRequested();
            // A null result from HandleIndustry falls back to a plain snapshot of the observed
            // request.
            return (IndustryFrame(true, successful ?? IndustrySnapshot(observed), null), false);
        });

    internal Task<PhysicalInspectionResult> InspectionAsync(
        PhysicalInspectionRequest request,
        string? path,
        Guid actor,
        CancellationToken cancellation = default,
        Func<string?>? authorization = null) =>
        OrganizationOperatorUpgrade.CommandUnderEntryStorageAsync(async () => {
            using var lifecycle = await ExclusiveAsync().ConfigureAwait(false);
            if(RejectPortableStorage(path, request) is { } refusal) {
                return (InspectionFrame(false, null, refusal), false);
            }
            cancellation.ThrowIfCancellationRequested();
            PhysicalInspectionSnapshot? successful = null;
            await IndustrySerializer.RunAsync(async () => {
                cancellation.ThrowIfCancellationRequested();
                await WaitPhysicalWorldObservationAsync(cancellation).ConfigureAwait(false);
                try {
                    cancellation.ThrowIfCancellationRequested();
                    lock(gate) {
                        successful = InspectionSnapshot(request, actor);
                    }
                } catch(InvalidDataException error) {
                    // The refused snapshot is taken again under the gate, carrying the exception's
                    // message.
                    lock(gate) {
                        successful = InspectionSnapshot(request, actor, error.Message);
                    }
                }
            }).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            return (InspectionFrame(true, successful, null), false);
        });

    internal Task<PhysicalControlResult> CountLapsAsync(
        PhysicalControlRequest request, string? path,
        CancellationToken cancellation = default) =>
        OrganizationOperatorUpgrade.CommandUnderEntryStorageAsync(async () => {
            using var lifecycle = await ExclusiveAsync().ConfigureAwait(false);
            // The payload is decoded before the storage check, but a storage refusal still wins
            // over a decode error when both occur.
            var decoded = LifecycleNetworkResults.Decode(request.Payload);
            var outcome = RejectPortableStorage(path, request) is { } storage
                ? LifecycleNetworkResults.Control(LapUnavailable, storage)
                : decoded.Error is not null
                    ? LifecycleNetworkResults.Control(LapUnavailable, decoded.Error)
                    : await CountLapsAsync(
                        request, decoded.Value?.CountLaps, cancellation).ConfigureAwait(false);
            return (outcome, false);
        });

}
