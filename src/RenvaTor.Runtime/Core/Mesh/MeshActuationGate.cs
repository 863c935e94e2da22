/*
 * Decides whether mesh actuation may proceed by pairing a token captured before an operation with
 * a later check of the same layout. A caller takes a token with Capture and then passes it to
 * Check, which returns null to allow or a reason string to refuse. The standalone gate hands out a
 * fixed token and always allows. MeshOperateGate keeps one immutable State that Publish and
 * Withdraw replace whole, and Check judges tokens against it.
 */
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Shared immutable standalone gate for nodes that have no mesh operate path.
/// The check is always permissive.
/// </summary>
internal static class MeshActuationGates
{
    internal const string StandaloneToken = "standalone";

    /// <summary>
    /// One shared instance serves every caller, since the standalone gate holds no state.
    /// </summary>
    internal static IMeshActuationGate Standalone { get; } = new StandaloneGate();

    private sealed class StandaloneGate : IMeshActuationGate
    {
        public string Capture(Guid layoutId) => StandaloneToken;

        public string? Check(string? token, Guid layoutId) => null;
    }
}

/// <summary>
/// Authority-gate cache: an actuation-gating mesh operates while its precise
/// signed coordinator certificate is currently published, otherwise it fails
/// closed. Publish and Withdraw materialize a replacement snapshot; readers
/// never synchronize with the control plane or each other.
/// </summary>
internal sealed class MeshOperateGate : IMeshActuationGate
{
    private readonly TimeProvider clock;

    /// <summary>
    /// Publish and Withdraw swap the whole reference; volatile lets each reader see the latest
    /// State without taking a lock.
    /// </summary>
    private volatile State state;

    internal MeshOperateGate(TimeProvider clock, string initialReason)
    {
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Until the first Publish, Token is null, so Check returns initialReason for every call.
        state = State.None(initialReason);
    }

    internal State Current => state;

    internal void Publish(
        MeshOperateCertificate certificate,
        string signerFingerprint,
        DateTimeOffset localExpiryUtc)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // A token captured under the previous state stays valid only if the new certificate and
        // fingerprint hash to the same value; otherwise Check reports it as superseded.
        state = new State(TokenOf(certificate, signerFingerprint), certificate, localExpiryUtc, "mesh_operate_certificate_missing");
    }

    internal void Withdraw(string reason)
    {
        state = State.None(reason);
    }

    /// <summary>
    /// With no published certificate, Token is null and so is the result, and a later Check then
    /// refuses with the state's reason.
    /// </summary>
    public string Capture(Guid layoutId) => state.Token!;

    public string? Check(string? token, Guid layoutId)
    {
        // Reads the field once so every test below judges the same State, even if Publish or
        // Withdraw runs concurrently.
        var snapshot = state;
        if (snapshot.Token is null
            || snapshot.Certificate is null
            || snapshot.LocalExpiryUtc is null)
        {
            return snapshot.Reason;
        }
        // The comparison is inclusive, so the exact expiry instant already counts as expired.
        if (clock.GetUtcNow() >= snapshot.LocalExpiryUtc.Value)
            return "mesh_operate_certificate_expired";
        // A certificate without a LayoutId applies to any layout.
        if (snapshot.Certificate.LayoutId is { } certificateLayout && certificateLayout != layoutId)
            return "mesh_operate_layout_mismatch";
        if (token is null)
            return "mesh_operate_certificate_missing";
        return string.Equals(token, snapshot.Token, StringComparison.Ordinal)
            ? null
            : "mesh_operate_certificate_superseded";
    }

    /// <summary>
    /// Joins the fields with newlines, writing "-" for an absent LayoutId or TakeoverId, hashes the
    /// UTF-8 text with SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    internal static string TokenOf(MeshOperateCertificate certificate, string signerFingerprint) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(
            '\n',
            [
                certificate.MeshSessionId.ToString("D", System.Globalization.CultureInfo.InvariantCulture),
                certificate.LayoutId?.ToString("D", System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                certificate.LeaderNodeId.ToString("D", System.Globalization.CultureInfo.InvariantCulture),
                certificate.Term.ToString(System.Globalization.CultureInfo.InvariantCulture),
                certificate.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture),
                certificate.RequiredSetDigest,
                certificate.TakeoverId?.ToString("D", System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                signerFingerprint,
            ]))));

    internal sealed record State(
        string? Token,
        MeshOperateCertificate? Certificate,
        DateTimeOffset? LocalExpiryUtc,
        string Reason)
    {
        /// <summary>
        /// All three nullable fields are null, which is what Check treats as having no certificate.
        /// </summary>
        internal static State None(string reason) => new(null, null, null, reason);
    }
}
