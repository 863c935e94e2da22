/*
 * Owns the phone HTTPS listener for its lifetime: it opens the certificate store, builds the app,
 * starts it, and publishes the endpoint once the bound port is known. Disposal runs once, whoever
 * calls it and however often: it clears the published endpoint, stops and disposes the app, then
 * releases the store. Each cleanup step runs even if an earlier step fails, and the first fault or
 * an aggregate of all faults is rethrown at the end. If startup fails, whatever was created so far
 * is cleaned up the same way before the exception propagates.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using RenvaTor.Runtime.Core;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;

namespace RenvaTor.Runtime.Host;

internal sealed class RuntimePhoneListener : IAsyncDisposable
{
    private readonly RuntimeProcessState state;
    private readonly NativePhoneCertificateStore store;
    private readonly WebApplication app;
    /// <summary>
    /// Holds the single disposal task, so later DisposeAsync calls await the same work instead of
    /// repeating it.
    /// </summary>
    private Task? disposal;
    private readonly object disposalGate = new();

    internal string CertificateSha256 { get; private set; } = "";

    private RuntimePhoneListener(RuntimeProcessState state, NativePhoneCertificateStore store,
        WebApplication app, string advertisedHost, NativePhoneWebBundle.Plan webBundle)
    {
        this.state = state;
        this.store = store;
        this.app = app;
        AdvertisedHost = advertisedHost;
        WebBundle = webBundle;
    }

    internal string AdvertisedHost { get; }
    internal NativePhoneWebBundle.Plan WebBundle { get; }
    internal int TlsPort { get; private set; }

    internal static async Task<RuntimePhoneListener> StartAsync(
        RuntimeProcessState state, string advertisedHost, int port, Action storageFailure)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(advertisedHost);
        // Port 0 is accepted; the actual port is read back from the server after it starts.
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The store belongs to this method until the listener is built; after that the listener's
        // disposal releases it.
        NativePhoneCertificateStore store = state.OpenPhoneCertificates(advertisedHost);
        RuntimePhoneListener? listener = null;
        try
        {
            (WebApplication app, NativePhoneWebBundle.Plan webBundle) = RuntimePhoneApplication.Create(
                state, store.Certificate, advertisedHost, port, storageFailure);
            listener = new RuntimePhoneListener(state, store, app, advertisedHost, webBundle);
            await app.StartAsync().ConfigureAwait(false);
            // Single() throws unless exactly one bound address is reported; that address holds the
            // real port when 0 was requested.
            var address = new Uri(app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()!.Addresses.Single());
            if (address.Port is < 1 or > 65535) throw new InvalidOperationException("phone_listener_port_unavailable");
            listener.TlsPort = address.Port;
            listener.CertificateSha256 = store.Fingerprint;
            // Commit readers only after the final kernel-chosen TLS port is
            // known.
            state.PublishPhoneEndpoint(new NativePhoneEndpoint(
                advertisedHost, listener.TlsPort, store.Fingerprint));
            return listener;
        }
        catch
        {
            // A built listener tears down the app and store together; otherwise only the store
            // exists to release.
            if (listener is not null) await listener.DisposeAsync().ConfigureAwait(false);
            else store.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Signals shutdown without waiting for it; disposal performs the awaited stop.
    /// </summary>
    internal void RequestStop() => app.Lifetime.StopApplication();

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (disposalGate)
        {
            if (disposal is not null) return new ValueTask(disposal);
            // Continuations run asynchronously, so callers awaiting disposal are not resumed
            // inline on the disposing thread.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        return new ValueTask(DisposeAndSettleAsync(completion));
    }

    private async Task DisposeAndSettleAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeOwnedAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
            // The first caller sees the fault from its own task, and later callers see the same
            // fault through the completion.
            throw;
        }
    }

    private async Task DisposeOwnedAsync()
    {
        Exception? failure = null;
        try
        {
            // The endpoint is cleared first so it is no longer published while the server shuts
            // down.
            state.ClearPhoneEndpoint();
        }
        catch (Exception error)
        {
            failure = error;
        }
        try
        {
            await app.StopAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Two failures nest, so a clear failure and a stop failure become an
            // AggregateException of both, and a third failure wraps that aggregate again.
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        try
        {
            await app.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        try
        {
            // The store, whose certificate the server was built with, is released only after the
            // app is stopped and disposed.
            store.Dispose();
        }
        catch (Exception error)
        {
            failure = failure is null ? error : new AggregateException(failure, error);
        }
        // Preserve the real startup or listener fault after all owned
        // cleanup has had its chance to run.
        if (failure is not null)
            ExceptionDispatchInfo.Throw(failure);
    }
}
