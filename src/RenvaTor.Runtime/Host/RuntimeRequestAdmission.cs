/*
 * Gates each incoming HTTP request through admission and tracks it until its pipeline finishes.
 * Under one lock, a request is refused if the owner is stopping, if ordinary capacity is full, if
 * it is unrouted and not a native phone command POST, or if its identity is already tracked. An
 * admitted request becomes a RequestWork indexed by its context, by its RuntimeRequestUse handle
 * and by any verified bearer. Route code gets the handle through RequireUse and calls the
 * authentication methods, each of which rechecks under the gate that the request is still open,
 * not aborted and the owner not stopping. Stop cancels every open request, and Drained completes,
 * or faults with the first cleanup failure, once the last request has been removed.
 */
namespace RenvaTor.Runtime.Host;

internal sealed class RuntimeRequestAdmissionOwner : IAsyncDisposable
{
    /// <summary>
    /// Stack of CallbackFrame entries for authentication calls and cancellation delivery in the
    /// current async flow. RequireExternalJoin walks it to detect a drain join made from inside
    /// this owner's own work.
    /// </summary>
    private static readonly AsyncLocal<CallbackFrame?> callbacks = new();

    /// <summary>
    /// The configured maximum must lie between 1024 and 4096. Ordinary requests are capped at the
    /// maximum minus the 32 reserved slots, so the default leaves 992 ordinary slots, while
    /// immediate requests may fill the rest.
    /// </summary>
    internal const int DefaultMaximumActiveRequests = 1024;
    internal const int MaximumActiveRequestsLimit = 4096;
    internal const int ReservedImmediateRequests = 32;

    private readonly object gate = new();
    private readonly Guid instanceId;
    private readonly RenvaTor.Runtime.Core.SidecarJwtSigner signer;
    private readonly RenvaTor.Runtime.Core.SidecarAuthentication authentication;
    private readonly int maximumActiveRequests;
    /// <summary>
    /// All three maps point at the same RequestWork objects and compare keys by reference. contexts
    /// and uses are added and removed together; verifications holds only works whose current
    /// Verified value is set.
    /// </summary>
    private readonly Dictionary<Microsoft.AspNetCore.Http.HttpContext, RequestWork> contexts =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<RuntimeRequestUse, RequestWork> uses =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<RuntimeVerifiedRequest, RequestWork> verifications =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Drained from running inline while
    /// CompleteDrain still holds the gate.
    /// </summary>
    private readonly TaskCompletionSource drained = Signal();
    /// <summary>
    /// Counts only admitted non-immediate requests; immediate ones are bounded solely by the uses
    /// count.
    /// </summary>
    private int ordinaryRequests;
    private bool stopping;
    /// <summary>
    /// Set once by the first failed cancellation close; CompleteDrain then faults Drained with it
    /// instead of completing it.
    /// </summary>
    private Exception? firstCleanupFailure;

    internal RuntimeRequestAdmissionOwner(
        Guid instanceId,
        RenvaTor.Runtime.Core.SidecarJwtSigner signer,
        RenvaTor.Runtime.Core.SidecarAuthentication authentication,
        int maximumActiveRequests = DefaultMaximumActiveRequests)
    {
        // Because the lower bound equals the default, the maximum can be raised but never set
        // below 1024. An empty instance id is rejected because RequireWorkCurrent compares each
        // work's id against this one.
        if (instanceId == Guid.Empty || maximumActiveRequests is < DefaultMaximumActiveRequests
            or > MaximumActiveRequestsLimit)
        {
            throw new ArgumentException("runtime_request_configuration_invalid");
        }

        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(authentication);
        this.instanceId = instanceId;
        this.signer = signer;
        this.authentication = authentication;
        this.maximumActiveRequests = maximumActiveRequests;
        // Reads the exception of a faulted drain task so that it is not reported as unobserved.
        Observe(drained.Task);
    }

    internal bool IsStopping
    {
        get
        {
            lock (this.gate)
            {
                return this.stopping;
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when read from inside this owner's authentication call or
    /// cancellation delivery, where awaiting the drain would wait on the request that is running
    /// the code.
    /// </summary>
    internal Task Drained
    {
        get
        {
            RequireExternalJoin();
            return this.drained.Task;
        }
    }

    internal async Task RunAsync(
        Microsoft.AspNetCore.Http.HttpContext context,
        Microsoft.AspNetCore.Http.RequestDelegate next,
        Func<Microsoft.AspNetCore.Http.HttpContext, RuntimeRequestAdmissionException, Task>? onAdmissionRefused = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);
        // route is null when there is no endpoint or no route diagnostics metadata. Such requests
        // are admitted only as POSTs to a native phone command path.
        var route = context.GetEndpoint()?.Metadata.GetMetadata<
            Microsoft.AspNetCore.Http.Metadata.IRouteDiagnosticsMetadata>()?.Route;
        var method = context.Request.Method;
        var path = context.Request.Path.Value ?? string.Empty;
        // Immediate requests are the routed GETs of health, engine state and workspace, and
        // pure-stop POSTs. They never count toward ordinary capacity.
        var immediate = route is not null && IsImmediate(method, path);
        // Created before taking the lock, so even a refused request owns a cancellation source and
        // a use handle.
        var work = new RequestWork(context, this.instanceId, method, path);

        RuntimeRequestAdmissionException? refusal = null;
        lock (this.gate)
        {
            // The checks run in a fixed order: stopping, ordinary capacity, closed route, total
            // capacity, identity. With the default maximum and 992 ordinary requests active, a
            // 993rd ordinary request gets 503, while an immediate one is still admitted until uses
            // holds 1024 entries.
            if (this.stopping)
            {
                refusal = Refuse("runtime_stopping", 503);
            }
            else if (!immediate && this.ordinaryRequests >= this.maximumActiveRequests - ReservedImmediateRequests)
            {
                refusal = Refuse("runtime_ordinary_capacity", 503);
            }
            else if (route is null && (!Microsoft.AspNetCore.Http.HttpMethods.IsPost(method)
                || !RenvaTor.Runtime.Contracts.NativePhoneCommandProtocol.IsCommand(path)))
            {
                refusal = Refuse("runtime_route_closed", 404);
            }
            else if (this.uses.Count >= this.maximumActiveRequests)
            {
                refusal = Refuse("runtime_capacity_invalid", 500);
            }
            else if (!this.contexts.TryAdd(context, work) || !this.uses.TryAdd(work.Use, work))
            {
                refusal = Refuse("runtime_identity_invalid", 500);
            }
            else
            {
                // Forwards a client abort into the request's own token through
                // RequestCancellation, which schedules delivery off this thread. The static lambda
                // takes its state as a record instead of capturing variables.
                work.ParentCancellation = context.RequestAborted.Register(
                    static state =>
                    {
                        var request = (CancellationRequest)state!;
                        request.Owner.RequestCancellation(request.Work);
                    },
                    new CancellationRequest(this, work),
                    useSynchronizationContext: false);
                if (!immediate)
                {
                    try
                    {
                        this.ordinaryRequests = checked(this.ordinaryRequests + 1);
                    }
                    catch (Exception error)
                    {
                        refusal = Refuse("runtime_capacity_invalid", 500);
                        InternalDiagnostics.Error(
                            "runtime request ordinary capacity could not reserve",
                            error);
                    }
                }

                // Rolls back the map entries and the abort registration, cancels the request's own
                // token and rechecks the drain, so a refused request leaves nothing tracked.
                if (refusal is not null)
                {
                    this.contexts.Remove(context);
                    this.uses.Remove(work.Use);
                    work.ParentCancellation.Dispose();
                    RequestCancellation(work);
                    CompleteDrain();
                }
                else
                {
                    // Caller is recorded only on success. RequireWorkCurrent refuses any work
                    // whose CallerCaptured flag is still false.
                    work.Caller = context.RequestAborted;
                    work.CallerCaptured = true;
                }
            }
        }

        if (refusal is not null)
        {
            // An immediate route refused because the owner is stopping gets its 503 written
            // directly, bypassing the refusal handler and the exception.
            if (refusal.Reason == "runtime_stopping"
                && route is not null
                && IsImmediate(method, path))
            {
                context.Response.StatusCode = refusal.StatusCode;
                await context.Response.CompleteEdgeAsync("runtime_stopping").ConfigureAwait(false);
                return;
            }

            // Without a handler, the refusal propagates to whoever called RunAsync.
            if (onAdmissionRefused is null)
            {
                throw refusal;
            }

            await onAdmissionRefused(context, refusal).ConfigureAwait(false);
            return;
        }

        try
        {
            await next(context).ConfigureAwait(false);
            // A client that aborted while the pipeline ran gets no completed response; the
            // OperationCanceledException falls into the catch below.
            work.Caller.ThrowIfCancellationRequested();
            await context.Response.CompleteEdgeAsync().ConfigureAwait(false);
        }
        catch
        {
            // Once the request's own token is cancelled, by a client abort or by Stop, any failure
            // ends the request quietly. Other failures propagate.
            if (work.Cancellation.IsCancellationRequested)
            {
                return;
            }

            throw;
        }
        finally
        {
            // Cleanup order matters. Closing the pipeline first makes RequireWorkCurrent refuse
            // further authentication calls. Cancellation is then delivered and awaited, and the
            // work is removed from the maps only last, so Stop still sees and cancels it during
            // cleanup and Drained cannot complete before the token source is disposed.
            lock (this.gate)
            {
                work.PipelineOpen = false;
                // The positive check keeps the counter from going below zero.
                if (!immediate && this.ordinaryRequests > 0)
                {
                    this.ordinaryRequests -= 1;
                }
            }

            RequestCancellation(work);
            try
            {
                await CloseCancellationAsync(work).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The first failure to close a request's cancellation faults Drained.
                lock (this.gate) this.firstCleanupFailure ??= error;
                throw;
            }
            finally
            {
                lock (this.gate)
                {
                    // Runs even when closing failed, so a failed cleanup still lets the drain
                    // finish, but faulted.
                    this.contexts.Remove(context);
                    this.uses.Remove(work.Use);
                    ClearVerification(work);
                    CompleteDrain();
                }
            }
        }
    }

    /// <summary>
    /// Hands the route its use handle only while the pipeline is open and the instance id matches.
    /// Unlike RequireCurrent, it does not check for stopping.
    /// </summary>
    internal RuntimeRequestUse RequireUse(Microsoft.AspNetCore.Http.HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (this.gate)
        {
            if (!this.contexts.TryGetValue(context, out var work)
                || !work.PipelineOpen
                || work.InstanceId != this.instanceId)
            {
                throw InvalidRequest();
            }

            return work.Use;
        }
    }

    internal void RequireCurrent(RuntimeRequestUse use)
    {
        lock (this.gate)
        {
            RequireUseCurrent(use);
        }
    }

    /// <summary>
    /// A verified request counts as current only while it is still the work's Verified value. A
    /// later VerifyBearer or Refresh clears it, after which the older object is refused with 409.
    /// </summary>
    internal void RequireCurrent(RuntimeVerifiedRequest verified)
    {
        lock (this.gate)
        {
            RequireRunning();
            if (verified is null || !this.verifications.TryGetValue(verified, out var work)
                || !ReferenceEquals(work.Verified, verified))
            {
                throw InvalidRequest();
            }

            RequireWorkCurrent(work);
        }
    }

    /// <summary>
    /// Any previous verification is cleared first, so a failed check leaves the request unverified.
    /// The signature check runs outside the lock, and the result is recorded only after the request
    /// is rechecked as current.
    /// </summary>
    internal RuntimeVerifiedRequest VerifyBearer(RuntimeRequestUse use)
    {
        var work = BeginAuthentication(use, clearVerification: true);
        // The frame makes Drained and DisposeAsync throw if they are reached from inside this
        // call.
        var callback = EnterCallback();
        try
        {
            RequireLocal(work);
            var token = VerifyCapturedBearer(work);
            var verified = new RuntimeVerifiedRequest(
                token.Identity,
                DateTimeOffset.FromUnixTimeSeconds(token.Expires));
            lock (this.gate)
            {
                RequireWorkCurrent(work);
                this.verifications.Add(verified, work);
                work.Verified = verified;
            }

            return verified;
        }
        finally
        {
            callback.Dispose();
            EndAuthentication(work);
        }
    }

    /// <summary>
    /// Accepted only for a request that has not been verified, sent as POST to the exact pair path
    /// over a direct local connection, with a display of at most 256 characters and a role of at
    /// most 64. RefuseCurrent always throws, so the null-forgiving arguments below are non-null.
    /// </summary>
    internal
    NorraTia.RenvaTor.Contracts.PairResponse PairLocal(
        RuntimeRequestUse use, string? display, string? requestedRole)
    {
        var work = BeginAuthentication(
            use, clearVerification: false, requireUnauthenticated: true);
        var callback = EnterCallback();
        try
        {
            RequireEndpoint(work, "/api/v1/auth/pair");
            RequireLocal(work);
            if (display is null || display.Length > 256 || requestedRole is null
                || requestedRole.Length > 64)
            {
                RefuseCurrent(work, "pair_request_invalid", 400);
            }

            // The domain call runs outside the lock. If the request closed or aborted in the
            // meantime, the recheck throws and the response is discarded.
            var response = this.authentication.PairLocal(display!, requestedRole!);
            lock (this.gate)
            {
                RequireWorkCurrent(work);
            }

            return response;
        }
        finally
        {
            callback.Dispose();
            EndAuthentication(work);
        }
    }

    /// <summary>
    /// Returns the captured header token without checking its signature, and leaves any existing
    /// verification in place. The value is null when the Authorization header did not qualify.
    /// </summary>
    internal string CapturePhoneBearer(RuntimeRequestUse use)
    {
        var work = BeginAuthentication(use, clearVerification: false);
        var callback = EnterCallback();
        try
        {
            CaptureBearer(work);
            lock (this.gate)
            {
                RequireWorkCurrent(work);
                return work.Bearer!;
            }
        }
        finally
        {
            callback.Dispose();
            EndAuthentication(work);
        }
    }

    /// <summary>
    /// Clears verification before starting, so the request carries none afterwards. The signer
    /// checks the captured token both before and after the domain call.
    /// </summary>
    internal NorraTia.RenvaTor.Contracts.PairResponse Refresh(RuntimeRequestUse use)
    {
        var work = BeginAuthentication(use, clearVerification: true);
        var callback = EnterCallback();
        try
        {
            RequireEndpoint(work, "/api/v1/auth/refresh");
            RequireLocal(work);
            var presented = VerifyCapturedBearer(work);
            var response = this.authentication.Refresh(presented);

            // Refresh intentionally races a parallel heartbeat. A stale retained bearer may
            // lawfully receive its domain response or a typed stale-token outcome, and heartbeat
            // adoption still verifies the newly issued replacement in post-commit work. What
            // admission owns here is structural: refresh must verify again from its captured
            // request, and the request identity must remain verification-free after the domain
            // call. A second skew observation cannot undo or retroactively alter the lawful
            // response for the token captured above.
            VerifyCapturedBearer(work);
            lock (this.gate)
            {
                RequireWorkCurrent(work);
            }

            return response;
        }
        finally
        {
            callback.Dispose();
            EndAuthentication(work);
        }
    }

    /// <summary>
    /// Only one authentication call may run per request; a concurrent second call gets 409. When
    /// requireUnauthenticated is set, a request that already holds a verification is refused.
    /// </summary>
    private RequestWork BeginAuthentication(
        RuntimeRequestUse use, bool clearVerification, bool requireUnauthenticated = false)
    {
        lock (this.gate)
        {
            var work = RequireUseCurrent(use);
            if (work.AuthenticationActive)
            {
                throw Refuse("runtime_request_authentication_busy", 409);
            }

            if (requireUnauthenticated && work.Verified is not null)
            {
                throw InvalidRequest();
            }

            var idle = Signal();
            if (clearVerification)
            {
                ClearVerification(work);
            }

            work.AuthenticationIdle = idle;
            work.AuthenticationActive = true;
            return work;
        }
    }

    /// <summary>
    /// Runs in each caller's finally, so the busy flag is cleared and the idle signal completed
    /// even when the call threw.
    /// </summary>
    private void EndAuthentication(RequestWork work)
    {
        lock (this.gate)
        {
            work.AuthenticationActive = false;
            var idle = work.AuthenticationIdle;
            work.AuthenticationIdle = null;
            if (idle is null)
            {
                return;
            }

            idle.TrySetResult();
        }
    }

    private void RequireLocal(RequestWork work)
    {
        // Local authentication endpoints do not read the request body. The identity boundary is
        // the socket, not the no-proxy headers, especially for the plaintext 127.0.0.1 listener.
        if (!RuntimeAuthenticationRoutes.IsDirectLocal(work.Context.Request))
        {
            RefuseCurrent(work, "loopback_only", 403);
        }

        // IsDirectLocal runs outside the lock, so currency is checked again afterwards.
        lock (this.gate)
        {
            RequireWorkCurrent(work);
        }
    }

    /// <summary>
    /// Method and path are compared ordinally and exactly, so a trailing slash or a different case
    /// fails with 409.
    /// </summary>
    private void RequireEndpoint(RequestWork work, string path)
    {
        lock (this.gate)
        {
            RequireWorkCurrent(work);
            if (!string.Equals(work.Method, Microsoft.AspNetCore.Http.HttpMethods.Post, StringComparison.Ordinal)
                || !string.Equals(work.Path, path, StringComparison.Ordinal))
            {
                throw InvalidRequest();
            }
        }
    }

    /// <summary>
    /// The refusal is raised only after the request is confirmed current. If the caller aborted
    /// while the signature was being checked, the result is an OperationCanceledException, not a
    /// 401.
    /// </summary>
    private RenvaTor.Runtime.Core.SidecarToken VerifyCapturedBearer(RequestWork work)
    {
        CaptureBearer(work);
        var token = work.Bearer;
        RenvaTor.Runtime.Core.SidecarToken? verified = null;
        var accepted = token is not null && this.signer.Verify(token, out verified);
        lock (this.gate)
        {
            RequireWorkCurrent(work);
            if (!accepted)
            {
                throw Refuse("invalid_bearer", StatusCodes.Status401Unauthorized);
            }
        }

        return verified!;
    }

    /// <summary>
    /// The header is read once per request; later calls reuse the result even when it was null. A
    /// token is accepted only from exactly one Authorization value of at most 16384 characters that
    /// parses with the Bearer scheme (any case) and has a parameter of 1 to 12288 characters. Two
    /// Authorization headers, for example, leave Bearer null.
    /// </summary>
    private void CaptureBearer(RequestWork work)
    {
        if (work.BearerCaptured)
        {
            return;
        }

        var headers = work.Context.Request.Headers.Authorization;
        string? token = null;
        if (headers.Count == 1
            && headers[0] is { Length: <= 16384 } value
            && System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(value, out var authorization)
            && authorization.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase)
            && authorization.Parameter is
            {
                Length: > 0 and <= 12288
            } bearer)
        {
            token = bearer;
        }

        lock (this.gate)
        {
            RequireWorkCurrent(work);
            work.Bearer = token;
            work.BearerCaptured = true;
        }
    }

    /// <summary>
    /// A request that has closed or aborted throws its own invalid-request or cancellation
    /// exception instead of the given refusal.
    /// </summary>
    private void RefuseCurrent(RequestWork work, string reason, int status)
    {
        lock (this.gate)
        {
            RequireWorkCurrent(work);
            throw Refuse(reason, status);
        }
    }

    internal void RequireExternalJoin()
    {
        // Checks the async-flow stack for frames owned by this instance that are still active.
        // Frames of other owners are ignored.
        for (var callback = callbacks.Value; callback is not null; callback = callback.Parent)
        {
            if (callback.Active && ReferenceEquals(callback.Owner, this))
            {
                throw new InvalidOperationException("runtime_request_reentrant_drain");
            }
        }

        // A second walk covers the thread-static stack, because callbacks registered on a
        // CancellationToken run under the ExecutionContext captured at registration, which cannot
        // see the AsyncLocal frames pushed by DeliverCancellation.
        for (var callback = cancellationCallbacks; callback is not null; callback = callback.Parent)
        {
            if (callback.Active && ReferenceEquals(callback.Owner, this))
            {
                throw new InvalidOperationException("runtime_request_reentrant_drain");
            }
        }
    }

    [ThreadStatic]
    private static CallbackFrame? cancellationCallbacks;

    /// <summary>
    /// Pushes a frame onto the current flow's stack; each caller disposes it in a finally.
    /// </summary>
    private CallbackFrame EnterCallback()
    {
        var frame = new CallbackFrame(this, callbacks.Value);
        callbacks.Value = frame;
        return frame;
    }

    /// <summary>
    /// Dispose marks the frame inactive and pops it only if it is still on top. A frame that is not
    /// on top stays in the chain, but the walks skip it because it is inactive.
    /// </summary>
    private sealed class CallbackFrame(RuntimeRequestAdmissionOwner owner, CallbackFrame? parent)
        : IDisposable
    {
        internal RuntimeRequestAdmissionOwner Owner { get; } = owner;
        internal CallbackFrame? Parent { get; } = parent;
        /// <summary>
        /// Declared volatile because child async flows that captured this frame may read it from
        /// other threads.
        /// </summary>
        internal volatile bool Active = true;

        public void Dispose()
        {
            Active = false;
            if (ReferenceEquals(callbacks.Value, this))
            {
                callbacks.Value = Parent;
            }
        }
    }

    /// <summary>
    /// Delivery is scheduled at most once per request and never after cancellation is closed. The
    /// delivery task is observed here, and CloseCancellationAsync is the only code that awaits it.
    /// </summary>
    private void RequestCancellation(RequestWork work)
    {
        TaskCompletionSource delivery;
        lock (this.gate)
        {
            if (work.CancellationClosed || work.CancellationDelivery is not null)
            {
                return;
            }

            delivery = Signal();
            work.CancellationDelivery = delivery;
            Observe(delivery.Task);
        }

        try
        {
            // Task.Run runs with flow suppressed so the callbacks do not inherit the caller's
            // AsyncLocal state. SuppressFlow throws if flow is already suppressed, which is why
            // that case is handled first.
            if (ExecutionContext.IsFlowSuppressed())
            {
                _ = Task.Run(() => DeliverCancellation(work, delivery));
                return;
            }

            using var flow = ExecutionContext.SuppressFlow();
            _ = Task.Run(() => DeliverCancellation(work, delivery));
        }
        catch (Exception error)
        {
            // Scheduling is not callback delivery. A thread-pool refusal may be observed only by
            // the external cleanup join, never by Stop and never by the caller's ExecutionContext.
            delivery.TrySetException(error);
        }
    }

    /// <summary>
    /// Both frames are pushed, so callbacks running in either context are recognised as belonging
    /// to this owner.
    /// </summary>
    private void DeliverCancellation(RequestWork work, TaskCompletionSource delivery)
    {
        var owner = EnterCallback();
        var previous = cancellationCallbacks;
        var frame = new CallbackFrame(this, previous);
        cancellationCallbacks = frame;
        Exception? failure = null;
        try
        {
            // With throwOnFirstException false, every callback runs and their failures are
            // combined into one AggregateException. That exception faults the delivery task
            // instead of escaping on the thread pool.
            work.Cancellation.Cancel(throwOnFirstException: false);
        }
        catch (Exception error)
        {
            failure = error;
        }
        finally
        {
            frame.Active = false;
            cancellationCallbacks = previous;
            owner.Dispose();
        }

        if (failure is null)
        {
            delivery.TrySetResult();
        }
        else
        {
            delivery.TrySetException(failure);
        }
    }

    /// <summary>
    /// Disposing the registration first waits for a running abort callback to finish.
    /// CancellationClosed is then set so that later RequestCancellation calls return at once. The
    /// source is disposed only after delivery finishes, because Cancel may still be running. When
    /// both registration disposal and source disposal fail, the thrown exception is an
    /// AggregateException of the two, and a third failure nests it further.
    /// </summary>
    private async Task CloseCancellationAsync(RequestWork work)
    {
        Exception? failure = null;
        try
        {
            await work.ParentCancellation.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
        }

        Task delivery;
        lock (this.gate)
        {
            work.CancellationClosed = true;
            delivery = work.CancellationDelivery?.Task ?? Task.CompletedTask;
        }

        try
        {
            await delivery.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = Combine(failure, error);
        }

        try
        {
            work.Cancellation.Dispose();
        }
        catch (Exception error)
        {
            failure = Combine(failure, error);
        }

        if (failure is not null)
        {
            // Rethrows the failure with its original stack trace preserved.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Stopping is checked first, so after Stop every call gets 503 runtime_stopping before any
    /// identity check runs.
    /// </summary>
    private RequestWork RequireUseCurrent(RuntimeRequestUse use)
    {
        RequireRunning();
        if (use is null || !this.uses.TryGetValue(use, out var work))
        {
            throw InvalidRequest();
        }

        RequireWorkCurrent(work);
        return work;
    }

    /// <summary>
    /// The tracked lookup makes sure the work is still the one registered under its use. A client
    /// abort surfaces here as an OperationCanceledException.
    /// </summary>
    private void RequireWorkCurrent(RequestWork work)
    {
        RequireRunning();
        if (!work.PipelineOpen || !work.CallerCaptured || work.InstanceId != this.instanceId
            || !this.uses.TryGetValue(work.Use, out var tracked) || !ReferenceEquals(tracked, work))
        {
            throw InvalidRequest();
        }

        work.Caller.ThrowIfCancellationRequested();
    }

    private void RequireRunning()
    {
        if (this.stopping)
        {
            throw Refuse("runtime_stopping", 503);
        }
    }

    /// <summary>
    /// Must run under the gate, because it changes both the map and the work.
    /// </summary>
    private void ClearVerification(RequestWork work)
    {
        var verified = work.Verified;
        if (verified is not null)
        {
            this.verifications.Remove(verified);
            work.Verified = null;
        }
    }

    /// <summary>
    /// Runs under the gate after every removal and on Stop. It completes the drain only while
    /// stopping with no uses left, and the Try calls make repeated completion harmless.
    /// </summary>
    private void CompleteDrain()
    {
        if (!this.stopping || this.uses.Count != 0)
        {
            return;
        }

        if (this.firstCleanupFailure is not null)
        {
            this.drained.TrySetException(this.firstCleanupFailure);
        }
        else
        {
            this.drained.TrySetResult();
        }
    }
    /// <summary>
    /// Calling Stop again has no effect. Open works are snapshotted under the lock and cancelled
    /// outside it; when none are open, Drained completes right here.
    /// </summary>
    internal void Stop()
    {
        RequestWork[] open;
        lock (this.gate)
        {
            if (this.stopping)
            {
                return;
            }

            open = this.uses.Values.ToArray();
            this.stopping = true;
            // For a closed last owner, Stop is precisely the observation that external drain
            // completion is unnecessary. The join remains available without rechecking ownership.
            CompleteDrain();
        }

        foreach (var work in open)
        {
            RequestCancellation(work);
        }
    }

    /// <summary>
    /// Stopping happens before the join check, so a dispose called from inside this owner's
    /// callback still stops admission before it throws.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Stop();
        RequireExternalJoin();
        return new ValueTask(this.drained.Task);
    }

    /// <summary>
    /// Uses exact ordinal string equality on method and path.
    /// </summary>
    private static bool IsImmediate(string method, string path)
        => (method == Microsoft.AspNetCore.Http.HttpMethods.Get
                && (path == "/api/v1/health" || path == "/api/v1/engine/state"
                    || path == "/api/v1/runtime/workspace"))
            || (method == Microsoft.AspNetCore.Http.HttpMethods.Post
                && RenvaTor.Runtime.Contracts.NativePhoneCommandProtocol.IsPureStop(path));

    /// <summary>
    /// Identity and currency failures share one 409 reason.
    /// </summary>
    private static RuntimeRequestAdmissionException InvalidRequest()
        => Refuse("runtime_request_invalid", 409);

    private static RuntimeRequestAdmissionException Refuse(string reason, int status)
        => new(reason, status);

    private static TaskCompletionSource Signal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static Exception Combine(Exception? first, Exception next)
        => first is null ? next : new AggregateException(first, next);

    /// <summary>
    /// Runs only for faulted tasks, reading Exception so the fault counts as observed.
    /// </summary>
    private static void Observe(Task task)
        => _ = task.ContinueWith(completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Its mutable fields are changed under the owner's gate; only the constructor sets the others.
    /// </summary>
    private sealed class RequestWork
    {
        internal RequestWork(
            Microsoft.AspNetCore.Http.HttpContext context,
            Guid instance,
            string method,
            string path)
        {
            Context = context;
            InstanceId = instance;
            Method = method;
            Path = path;
            // The handle wraps this request's own token, not RequestAborted. That token is
            // cancelled by abort forwarding, by Stop or during cleanup.
            Use = new RuntimeRequestUse(Cancellation.Token);
        }

        internal Microsoft.AspNetCore.Http.HttpContext Context { get; }
        internal Guid InstanceId { get; }
        internal string Method { get; }
        internal string Path { get; }
        internal CancellationTokenSource Cancellation { get; } = new();
        internal RuntimeRequestUse Use { get; }

        internal CancellationToken Caller;
        internal bool CallerCaptured;
        internal bool PipelineOpen = true;
        internal CancellationTokenRegistration ParentCancellation;
        internal TaskCompletionSource? CancellationDelivery;
        internal bool CancellationClosed;
        internal bool AuthenticationActive;
        internal TaskCompletionSource? AuthenticationIdle;
        internal bool BearerCaptured;
        internal string? Bearer;
        internal RuntimeVerifiedRequest? Verified;
    }

    private sealed record CancellationRequest(
        RuntimeRequestAdmissionOwner Owner,
        RequestWork Work);
}

/// <summary>
/// Works as a reference-identity handle for one admitted request. ToString returns fixed text only.
/// </summary>
internal sealed class RuntimeRequestUse(CancellationToken token)
{
    internal CancellationToken Token { get; } = token;

    public override string ToString() => "RuntimeRequestUse(process request lifetime)";
}
