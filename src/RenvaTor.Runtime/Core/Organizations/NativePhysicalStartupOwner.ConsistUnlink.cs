/*
 * Unlinks one member locomotive from a LocoNet consist for an actor who holds the control claim on
 * that train. The method first waits on the mutation semaphore and then on worldObservation,
 * checks the claim and consist membership under gate, and then asks the hardware to unlink. A null
 * return means the unlink was confirmed, and any other outcome comes back as a reason string.
 * Cancellation is not caught and propagates once the semaphores are released.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    internal async Task<string?> UnlinkConsistAsync(TrainMovementUnlinkRequest request, Guid actor, Func<string?> authorization, CancellationToken cancellation)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(continueOnCapturedContext: false);
        // This tracks whether worldObservation was acquired, so the outer finally releases it only
        // if the second wait succeeded and not if that wait was cancelled.
        var observing = false;
        try
        {
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(continueOnCapturedContext: false);
            observing = true;
            RequireAvailable();
            RequireSource();
            string? hold;
            lock (gate)
            {
                // Any non-null text from the caller's authorization callback is returned unchanged
                // as the refusal reason.
                string? text = authorization();
                if (text != null)
                {
                    return text;
                }
                if (!controlActive || controlEnding)
                {
                    return "native_physical_control_inactive";
                }
                if (!controls.TryGetValue(request.TrainId, out var value) || value.Actor != actor)
                {
                    return "native_physical_control_claim_required";
                }
                SoftwareConsistDefinition? definition = world.Capture().Consists.Values.Select((NativeWorldConsist row) => row.Binding.Definition).FirstOrDefault((SoftwareConsistDefinition definition) => definition != null && definition.OutputConnectionId == request.ConnectionId);
                // The unlink goes ahead only if the consist driving request.ConnectionId belongs
                // to this train and lists the member address among its power units. The hardware
                // must also still report a link with the same connection, member address and top
                // slot.
                if (definition == null || definition.TrainId != request.TrainId || !definition.PowerUnits.Any((ConsistPowerUnit unit) => unit.RealDccAddress == request.MemberAddress) || !hardware.CaptureConsistLinks().Any(link => link.ConnectionId == request.ConnectionId && link.MemberAddress == request.MemberAddress && link.TopSlot == request.TopSlot))
                {
                    return "loconet_consist_member_not_this_train";
                }
                // Only the power-off hold is carried out of the lock; it is lifted around the
                // unlink and re-applied afterwards.
                hold = (controlHold == PowerOffHold) ? controlHold : null;
            }
            if (hold != null)
            {
                HardwareWriteResult hardwareWriteResult = hardware.TryBeginManualControl(lease, cancellation, authorization, allowPowerOffPreparation: true, trainId: request.TrainId);
                if (!hardwareWriteResult.Accepted)
                {
                    return hardwareWriteResult.Reason ?? "native_manual_output_held";
                }
            }
            try
            {
                LocoNetConsistUnlinkResult result = await hardware.UnlinkConsistAsync(lease, request.TrainId, request.ConnectionId, request.MemberAddress, request.TopSlot, cancellation).ConfigureAwait(continueOnCapturedContext: false);
                return (!result.Result.Accepted) ? (result.Result.Reason ?? "loconet_consist_unlink_not_confirmed") : null;
            }
            finally
            {
                if (hold != null)
                {
                    // This is called without the cancellation token, so the hold is re-applied
                    // even when the unlink failed or was cancelled.
                    await hardware.HoldManualControlAsync(lease, hold).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }
        catch (InvalidDataException ex)
        {
            // An InvalidDataException raised anywhere in the try is reported as its message
            // instead of being thrown.
            return ex.Message;
        }
        finally
        {
            if (observing)
            {
                worldObservation.Release();
            }
            mutation.Release();
        }
    }
}
