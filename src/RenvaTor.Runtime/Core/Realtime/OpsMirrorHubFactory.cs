namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// Constructs one <see cref="IOpsMirrorHub"/> over a cloud origin, an access token, and an inbound-
/// invocation handler (reasons: CONFIG-CC-SHADOW-CLOUD-01/-CC-SHADOW-CLOUD-02). Composition binds the
/// concrete SignalR implementation; a macOS suite project's own local AOT publish (this
/// machine's required per-RID run, same constraint as the existing precedent core slice - BUILD.md) can
/// never bind the native hub client directly, so the mirror's own behavior - the ops/invoke channel
/// liveness contract and this factory's own injection of whatever invocations the caller registered - stays
/// tested against a fake built on this same seam while the real binding stays a
/// composition-only concern.
/// </summary>
internal delegate IOpsMirrorHub OpsMirrorHubFactory(
    Uri cloudOrigin, Func<CancellationToken, Task<string>> accessToken, OpsHubInvocationHandler invoke);
