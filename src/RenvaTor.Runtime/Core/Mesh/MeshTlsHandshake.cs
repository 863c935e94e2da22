/*
 * Runs the TLS-side admission of a mesh link and, when needed, an SRP pairing over the same link.
 * OpenAsync exchanges hello messages, checks the peer's claimed node certificate against the
 * envelope sender and the TLS leaf, then exchanges trust flags. If both sides already trust each
 * other the link comes up directly; otherwise the dialling end runs PairAsClientAsync and the
 * accepting end runs PairAsServerAsync. Every step reads through ExpectAsync and refuses through
 * RefuseAsync, so the peer is told the same reason token that the caller gets back in the result.
 * The peer's node certificate is disposed here unless the link takes it on success.
 */
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The mesh handshake's TLS half.
///
/// A TCP connection between two nodes proves nothing about either of them; what proves
/// identity is mutual TLS, and the connection earns its place by showing it. Both ends
/// present a certificate and demand one in return, so each end knows which node — by name
/// and by exact certificate — it is speaking to. An unknown certificate is not refused at
/// the handshake: a node that has never seen a peer must still be able to enrol with it,
/// which is an ordinary thing for the fleet to do. What it cannot do is dial a node that is
/// already enrolled and present someone else's name.
///
/// Only once the TLS stream is up do the two nodes exchange their hello messages, so
/// everything read here is already confidential and tamper-evident.
/// </summary>
internal static class MeshTlsHandshake
{
    // The hash used by SRP pairing.
    private static readonly HashAlgorithmName SrpHash = HashAlgorithmName.SHA256;

    /// <summary>
    /// Greets the peer inside an open TLS stream and decides, by both sides' declared
    /// identity and by what the certificates say about it, whether this link may carry mesh
    /// traffic. From a successful outcome the peer's node certificate passes to the link,
    /// which owns it; from a failed one it is disposed here.
    /// </summary>
    /// <remarks>
    /// <see cref="MeshLinkHello.NodeCertificate"/> is an identity claim: its fingerprint must
    /// match the sender named in the envelope, and the remote TLS leaf is checked to agree
    /// with it before the peer is admitted.
    /// </remarks>
    internal static async Task<MeshHandshakeResult> OpenAsync(
        MeshTlsTransport transport,
        MeshTlsLink link,
        X509Certificate2 localLeaf,
        MeshDialCredential? credential,
        CancellationToken cancellationToken,
        Func<Guid, string, bool> admitPeer)
    {
        try
        {
            // Both ends run this same code, so each sends its own hello before reading the peer's,
            // and neither end waits for the other to speak first.
            var credentials = transport.Custody.Credentials;

            if (!await link.SendLinkAsync(new MeshLinkHello(
                1,
                Convert.ToBase64String(credentials.NodeCertificate.RawData)), cancellationToken)
                .ConfigureAwait(false))
            {
                // A failed send means the link is gone, so no refusal is sent; the result carries
                // the token only.
                return MeshHandshakeResult.Failed("mesh_link_closed");
            }

            var hello = await ExpectAsync(link, cancellationToken).ConfigureAwait(false);
            // A refusal from the peer ends the handshake without sending one back.
            if (hello.Refusal is { } refused) return MeshHandshakeResult.Failed(refused);
            if (!MeshWire.TryRead<MeshLinkHello>(hello.Envelope, out var peerHello, out var problem))
            {
                return await RefuseAsync(link, "mesh_link_protocol_violation").ConfigureAwait(false);
            }

            // The envelope's sender is the claimed identity; everything below checks the
            // certificate against it.
            var peer = hello.Envelope.From;
            var now = transport.Clock.GetUtcNow();

            if (peerHello.TransportVersion < 1)
            {
                return await RefuseAsync(link, "mesh_transport_version_unsupported").ConfigureAwait(false);
            }
            // The peer's declared node id equal to our own means this node dialled itself.
            if (peer.NodeId == transport.Local.NodeId)
            {
                return await RefuseAsync(link, "mesh_self_connection").ConfigureAwait(false);
            }

            byte[] claimedDer;
            try { claimedDer = Convert.FromBase64String(peerHello.NodeCertificate); }
            catch (FormatException) { return await RefuseAsync(link, "mesh_peer_certificate_invalid").ConfigureAwait(false); }

            // The fingerprint of the certificate bytes actually sent must match the fingerprint
            // the envelope names, so a sender cannot name one identity and ship another's
            // certificate.
            var claimedFingerprint = MeshCertificates.Fingerprint(claimedDer);
            if (peer.CertificateFingerprint != claimedFingerprint)
            {
                return await RefuseAsync(link, "mesh_peer_identity_mismatch").ConfigureAwait(false);
            }
            // When the dial credential pins a fingerprint, the peer must be exactly that
            // certificate (ordinal comparison); with no credential or no pin this check is
            // skipped.
            if (credential?.ExpectedFingerprint is { } expected &&
                !string.Equals(expected, claimedFingerprint, StringComparison.Ordinal))
            {
                return await RefuseAsync(link, "mesh_tls_fingerprint_mismatch").ConfigureAwait(false);
            }

            // A null here means the bytes did not yield a node certificate for this node id.
            var nodeCertificate = MeshCertificates.ReadNodeCertificate(claimedDer, peer.NodeId);
            if (nodeCertificate is null)
            {
                return await RefuseAsync(link, "mesh_peer_certificate_invalid").ConfigureAwait(false);
            }

            // Set only on success, where the link takes ownership of nodeCertificate; every other
            // exit, early returns and exceptions included, disposes it in the finally below.
            var keep = false;
            try
            {
                if (transport.Custody.Trust.IsRevoked(peer.NodeId, claimedFingerprint))
                {
                    return await RefuseAsync(link, "mesh_peer_revoked").ConfigureAwait(false);
                }

                var remote = link.Ssl.RemoteCertificate;
                if (remote is null)
                {
                    return await RefuseAsync(link, "mesh_peer_certificate_invalid").ConfigureAwait(false);
                }
                // The remote certificate is reloaded from its raw bytes into an X509Certificate2
                // owned and disposed here, independent of the TLS stream's object.
                using var remoteLeaf = X509CertificateLoader.LoadCertificate(remote.GetRawCertData());

                // CheckLeaf returns a reason token when the TLS leaf disagrees with the claimed
                // node certificate, and null when it agrees; the token is sent as the refusal
                // reason.
                var checkedAgainst = MeshCertificates.CheckLeaf(remoteLeaf, nodeCertificate, peer.NodeId, now);
                if (checkedAgainst is not null)
                {
                    return await RefuseAsync(link, checkedAgainst).ConfigureAwait(false);
                }

                // The caller's callback decides whether this peer may hold a link now; a false
                // answer is reported as a duplicate link.
                if (!admitPeer(peer.NodeId, claimedFingerprint))
                {
                    return await RefuseAsync(link, "mesh_link_duplicate").ConfigureAwait(false);
                }

                // NotAfter is a DateTime in local time, so it is converted to UTC and wrapped with
                // a zero offset.
                var peerNotAfter = new DateTimeOffset(remoteLeaf.NotAfter.ToUniversalTime(), TimeSpan.Zero);
                var localTls = MeshCertificates.Fingerprint(localLeaf.RawData);
                var remoteTls = MeshCertificates.Fingerprint(remoteLeaf.RawData);
                // Trust is looked up only after the peer passes every check above, and each side
                // sends its own view to the other.
                var trusted = transport.Custody.Trust.IsTrusted(peer.NodeId, claimedFingerprint);

                if (!await link.SendLinkAsync(new MeshLinkTrust(trusted), cancellationToken).ConfigureAwait(false))
                {
                    return MeshHandshakeResult.Failed("mesh_link_closed");
                }

                var receipt = await ExpectAsync(link, cancellationToken, peer.NodeId).ConfigureAwait(false);
                if (receipt.Refusal is { } refusedReceipt) return MeshHandshakeResult.Failed(refusedReceipt);
                if (!MeshWire.TryRead<MeshLinkTrust>(receipt.Envelope, out var peerTrust, out problem))
                {
                    return await RefuseAsync(link, "mesh_link_protocol_violation").ConfigureAwait(false);
                }

                string trustSource;
                // Both ends receive the same pair of flags, so they agree on whether pairing is
                // needed: it is skipped only when both trust each other, and a one-sided trust
                // still sends both ends into pairing.
                if (trusted && peerTrust.Trusted)
                {
                    trustSource = transport.TrustSourceOf(peer.NodeId);
                }
                else
                {
                    // The dialling end always acts as the SRP client and the accepting end as the
                    // server, so exactly one side of each link starts the pairing exchange.
                    var outcome = link.Dialled
                        ? await PairAsClientAsync(
                            new PairingContext(transport, link, peer, nodeCertificate, claimedFingerprint, localTls, remoteTls),
                            credential, cancellationToken).ConfigureAwait(false)
                        : await PairAsServerAsync(
                            new PairingContext(transport, link, peer, nodeCertificate, claimedFingerprint, localTls, remoteTls),
                            cancellationToken).ConfigureAwait(false);
                    // A non-null Result is a failure that has already been reported; otherwise
                    // Source names how the peer was paired.
                    if (outcome.Result is { } pairingFailure) return pairingFailure;
                    trustSource = outcome.Source!;
                }

                // The clock is read again so the link records when authentication finished rather
                // than when the checks began.
                link.Authenticated(peer, nodeCertificate, claimedFingerprint, trustSource, peerNotAfter, transport.Clock.GetUtcNow());
                keep = true;
                return MeshHandshakeResult.Up;
            }
            finally
            {
                if (!keep) nodeCertificate.Dispose();
            }
        }
        catch (InvalidDataException wire) when (MeshProtocol.IsToken(wire.Message))
        {
            // Raised by ExpectAsync when a message names a sender other than the peer.
            // The reason is a stable token and never carries a peer fingerprint.
            return MeshHandshakeResult.Failed(wire.Message);
        }
        catch (OperationCanceledException) when (!transport.IsStopping)
        {
            // Cancellation while the transport is still running is treated as the handshake
            // running out of time.
            return MeshHandshakeResult.Failed("mesh_handshake_timed_out");
        }
        catch (OperationCanceledException)
        {
            return MeshHandshakeResult.Failed("mesh_transport_stopping");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or CryptographicException)
        {
            // Transport and crypto errors mid-handshake are reported as a closed link, or as
            // stopping when the transport is shutting down.
            return MeshHandshakeResult.Failed(transport.IsStopping ? "mesh_transport_stopping" : "mesh_link_closed");
        }
    }

    // Pairing is SRP, client first, under RFC 5054's 2048-bit group. The password is the
    // session PIN chosen by whoever runs the first fleet, or — for the connection that came
    // the other way round — the pairing secret carried by the package a node downloaded
    // before it had anything to enrol with. Neither secret's value is ever transmitted; a
    // peer that has not paired fails here, when the proofs settle the question, rather than
    // at the handshake.
    private static async Task<PairingOutcome> PairAsClientAsync(
        PairingContext context,
        MeshDialCredential? credential,
        CancellationToken cancellationToken)
    {
        var transport = context.Transport;
        Guid? organization = null;
        Guid? layout = null;
        byte[]? password;
        string source;

        // A session PIN on the dial credential takes priority; without one the node falls back to
        // its package pairing.
        if (credential?.SessionPin is { } pin)
        {
            source = "session_pin";
            password = System.Text.Encoding.ASCII.GetBytes(pin);
        }
        else
        {
            var pairing = await transport.ReadPackagePairingAsync(cancellationToken).ConfigureAwait(false);
            if (pairing is null)
            {
                // With neither a PIN nor a package pairing, there is no password to prove, so the
                // peer is refused as not paired.
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_peer_not_paired").ConfigureAwait(false), null);
            }
            source = "package";
            organization = pairing.OrganizationId;
            layout = pairing.LayoutId;
            password = pairing.Secret;
        }

        try
        {
            // Begin tells the server which secret to use, along with the organization and layout;
            // both ends derive the SRP identity from these same three values.
            if (!await context.Link.SendLinkAsync(new MeshPairBegin(source, organization, layout), cancellationToken).ConfigureAwait(false))
            {
                return new PairingOutcome(MeshHandshakeResult.Failed("mesh_link_closed"), null);
            }

            var challenged = await ExpectAsync(context.Link, cancellationToken, context.Peer.NodeId).ConfigureAwait(false);
            if (challenged.Refusal is { } challengeRefused) return new PairingOutcome(MeshHandshakeResult.Failed(challengeRefused), null);
            if (!MeshWire.TryRead<MeshPairChallenge>(challenged.Envelope, out var challenge, out var problem))
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            var group = MeshSrp.Rfc5054Group2048;
            byte[] salt;
            try { salt = Convert.FromBase64String(challenge.Salt); }
            catch (FormatException) { return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null); }
            // The server's salt must decode to 16 to 64 bytes, and its public value must read as
            // an element of the group; anything else is a protocol violation.
            if (salt.Length is < 16 or > 64 || MeshSrp.ReadElement(group, challenge.ServerPublic) is not { } serverPublic)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            var identity = MeshPairingProof.Identity(source, organization, layout);
            // Standard SRP client steps: a fresh private value and its public value, the
            // multiplier k, x from salt, identity and password, and the scrambler u from both
            // public values.
            var secret = MeshSrp.NewSecret();
            var clientPublic = MeshSrp.ClientPublic(group, secret);
            var multiplier = MeshSrp.K(group, SrpHash);
            var x = MeshSrp.X(SrpHash, salt, identity, password);
            var u = MeshSrp.U(group, SrpHash, clientPublic, serverPublic);
            // A null premaster means the server's values were not acceptable for the computation.
            if (MeshSrp.ClientSecret(group, multiplier, x, secret, serverPublic, u) is not { } premaster)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            var key = MeshPairingProof.Key(group, premaster);
            var clientPublicText = Convert.ToBase64String(MeshSrp.Pad(group, clientPublic));
            // The client lists client-side values first and server-side values second; the server
            // builds its transcript in the same order, so both proofs cover the same bytes,
            // including both TLS leaf fingerprints.
            var transcript = new MeshPairingProof.Transcript(
                identity,
                transport.Local.NodeId,
                context.Peer.NodeId,
                transport.Custody.Credentials.Fingerprint,
                context.PeerFingerprint,
                context.LocalTls,
                context.RemoteTls,
                challenge.Salt,
                clientPublicText,
                challenge.ServerPublic);

            if (!await context.Link.SendLinkAsync(new MeshPairProof(
                clientPublicText,
                Convert.ToBase64String(MeshPairingProof.ClientProof(key, transcript))), cancellationToken).ConfigureAwait(false))
            {
                return new PairingOutcome(MeshHandshakeResult.Failed("mesh_link_closed"), null);
            }

            var confirmed = await ExpectAsync(context.Link, cancellationToken, context.Peer.NodeId).ConfigureAwait(false);
            if (confirmed.Refusal is { } confirmRefused) return new PairingOutcome(MeshHandshakeResult.Failed(confirmRefused), null);
            if (!MeshWire.TryRead<MeshPairConfirm>(confirmed.Envelope, out var confirm, out problem))
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            // Checking the server's proof confirms the peer knew the same password; a package
            // secret that does not match is also reported under the PIN-mismatch token.
            if (!MeshPairingProof.Equal(MeshPairingProof.ServerProof(key, transcript), confirm.Proof))
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_pairing_pin_mismatch").ConfigureAwait(false), null);
            }

            // Enroll returns a reason token on failure and null on success; the client enrolls
            // only after the server's proof checks out.
            if (transport.Enroll(context.Peer, context.PeerNodeCertificate, context.PeerFingerprint,
                    source, organization, layout) is { } enrolled)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, enrolled).ConfigureAwait(false), null);
            }
            return new PairingOutcome(null, source);
        }
        finally
        {
            // Only the array created here from the PIN is wiped; a package secret's array comes
            // from the pairing object, which is left as it is.
            if (source == "session_pin")
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(password);
        }
    }

    /// <summary>
    /// Server side of the SRP exchange; it waits for the client's begin message, and the source
    /// that message names chooses the password.
    /// </summary>
    private static async Task<PairingOutcome> PairAsServerAsync(
        PairingContext context,
        CancellationToken cancellationToken)
    {
        var transport = context.Transport;

        var begun = await ExpectAsync(context.Link, cancellationToken, context.Peer.NodeId).ConfigureAwait(false);
        if (begun.Refusal is { } beginRefused) return new PairingOutcome(MeshHandshakeResult.Failed(beginRefused), null);
        if (!MeshWire.TryRead<MeshPairBegin>(begun.Envelope, out var begin, out var problem))
        {
            return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
        }

        // The rate gate is consulted before any secret is read, keyed by the remote host without
        // its port.
        if (!transport.Gate.TryAdmit(SourceAddress(context.Link.RemoteAddress), transport.Clock.GetUtcNow()))
        {
            return new PairingOutcome(await RefuseAsync(context.Link, "mesh_pairing_rate_limited").ConfigureAwait(false), null);
        }

        byte[]? password;
        if (begin.Source == "session_pin")
        {
            // A PIN-based begin is accepted only while the gate has a PIN on offer at this moment.
            if (transport.Gate.OfferedPin(transport.Clock.GetUtcNow()) is not { } pin)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_session_pin_not_offered").ConfigureAwait(false), null);
            }
            password = System.Text.Encoding.ASCII.GetBytes(pin);
        }
        else
        {
            var pairing = await transport.ReadPackagePairingAsync(cancellationToken).ConfigureAwait(false);
            // The client's declared organization and layout must match this node's package
            // pairing, or the two secrets could not agree.
            if (pairing is null || pairing.OrganizationId != begin.OrganizationId || pairing.LayoutId != begin.LayoutId)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_peer_not_paired").ConfigureAwait(false), null);
            }
            password = pairing.Secret;
        }

        try
        {
            var group = MeshSrp.Rfc5054Group2048;
            var identity = MeshPairingProof.Identity(begin.Source, begin.OrganizationId, begin.LayoutId);
            // The salt is fresh for every attempt and the verifier is derived from the password on
            // the spot; this 16-byte salt sits within the client's accepted 16 to 64 range.
            var salt = RandomNumberGenerator.GetBytes(16);
            var multiplier = MeshSrp.K(group, SrpHash);
            var verifier = MeshSrp.Verifier(group, MeshSrp.X(SrpHash, salt, identity, password));
            BigInteger secret, serverPublic;
            // A zero public value would be rejected by the client, so a new private value is drawn
            // until the result is non-zero.
            do
            {
                secret = MeshSrp.NewSecret();
                serverPublic = MeshSrp.ServerPublic(group, multiplier, verifier, secret);
            }
            while (serverPublic.IsZero);

            var saltText = Convert.ToBase64String(salt);
            var serverPublicText = Convert.ToBase64String(MeshSrp.Pad(group, serverPublic));
            if (!await context.Link.SendLinkAsync(new MeshPairChallenge(saltText, serverPublicText), cancellationToken).ConfigureAwait(false))
            {
                return new PairingOutcome(MeshHandshakeResult.Failed("mesh_link_closed"), null);
            }

            var answered = await ExpectAsync(context.Link, cancellationToken, context.Peer.NodeId).ConfigureAwait(false);
            if (answered.Refusal is { } answerRefused) return new PairingOutcome(MeshHandshakeResult.Failed(answerRefused), null);
            if (!MeshWire.TryRead<MeshPairProof>(answered.Envelope, out var proof, out problem)
                || MeshSrp.ReadElement(group, proof.ClientPublic) is not { } clientPublic)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            var u = MeshSrp.U(group, SrpHash, clientPublic, serverPublic);
            if (MeshSrp.ServerSecret(group, verifier, secret, clientPublic, u) is not { } premaster)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_link_protocol_violation").ConfigureAwait(false), null);
            }

            var key = MeshPairingProof.Key(group, premaster);
            // Same field order as the client's transcript, with the peer in the client positions,
            // so both ends hash identical transcripts.
            var transcript = new MeshPairingProof.Transcript(
                identity,
                context.Peer.NodeId,
                transport.Local.NodeId,
                context.PeerFingerprint,
                transport.Custody.Credentials.Fingerprint,
                context.RemoteTls,
                context.LocalTls,
                saltText,
                proof.ClientPublic,
                serverPublicText);

            if (!MeshPairingProof.Equal(MeshPairingProof.ClientProof(key, transcript), proof.Proof))
            {
                // A session PIN is guessable, so each wrong guess is counted; a package's
                // secret is not.
                if (begin.Source == "session_pin") transport.Gate.Failed(transport.Clock.GetUtcNow());
                return new PairingOutcome(await RefuseAsync(context.Link, "mesh_pairing_pin_mismatch").ConfigureAwait(false), null);
            }
            // A correct PIN is reported to the gate; package pairings never touch the gate's
            // counters.
            if (begin.Source == "session_pin") transport.Gate.Succeeded();

            // The server enrolls before it sends its confirmation, so an enrolment failure reaches
            // the client as a refusal, not a confirm.
            if (transport.Enroll(context.Peer, context.PeerNodeCertificate, context.PeerFingerprint,
                    begin.Source, begin.OrganizationId, begin.LayoutId) is { } enrolled)
            {
                return new PairingOutcome(await RefuseAsync(context.Link, enrolled).ConfigureAwait(false), null);
            }

            if (!await context.Link.SendLinkAsync(new MeshPairConfirm(Convert.ToBase64String(MeshPairingProof.ServerProof(key, transcript))), cancellationToken).ConfigureAwait(false))
            {
                return new PairingOutcome(MeshHandshakeResult.Failed("mesh_link_closed"), null);
            }
            return new PairingOutcome(null, begin.Source);
        }
        finally
        {
            if (begin.Source == "session_pin")
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(password);
        }
    }

    // The remote address without its port, so pairing attempts are counted per host.
    private static string SourceAddress(string remote)
    {
        // For example "hostA:5000" becomes "hostA"; with no colon, or a colon only at index 0, the
        // text is returned whole.
        var colon = remote.LastIndexOf(':');
        return colon <= 0 ? remote : remote[..colon];
    }

    /// <summary>The next handshake message from the peer, or a refusal the peer sent instead.</summary>
    private static async Task<Expected> ExpectAsync(
        MeshTlsLink link,
        CancellationToken cancellationToken,
        Guid? from = null)
    {
        // A null envelope means the link closed, which is reported like a refusal so every caller
        // checks a single field.
        var envelope = await link.ReadLinkAsync(cancellationToken).ConfigureAwait(false);
        if (envelope is null) return new Expected(null, "mesh_link_closed");

        // Once the peer is known, every handshake message must name it as its sender.
        if (from is { } expectedSender && envelope.From.NodeId != expectedSender)
        {
            // Thrown, not returned, so the mismatch escapes any pairing step and is turned back
            // into a failed result by OpenAsync's catch.
            throw new InvalidDataException("mesh_sender_identity_mismatch");
        }

        // Any refusal message is unwrapped into its reason; every other message is returned for
        // the caller to parse as the type it expects.
        return MeshWire.TryRead<MeshLinkRefused>(envelope, out var refused, out _)
            ? new Expected(null, refused.Reason)
            : new Expected(envelope, null);
    }

    /// <summary>
    /// Tells the peer why the link is refused, then returns that same reason as the local failure.
    /// </summary>
    private static async Task<MeshHandshakeResult> RefuseAsync(MeshTlsLink link, string reason)
    {
        await link.RefuseAsync(reason).ConfigureAwait(false);
        return MeshHandshakeResult.Failed(reason);
    }

    /// <summary>
    /// Values fixed by OpenAsync before pairing, passed to whichever pairing role this end plays.
    /// </summary>
    private sealed record PairingContext(
        MeshTlsTransport Transport,
        MeshTlsLink Link,
        MeshNodeIdentity Peer,
        X509Certificate2 PeerNodeCertificate,
        string PeerFingerprint,
        string LocalTls,
        string RemoteTls);

    /// <summary>
    /// Either Result is set, holding an already-reported failure, or Source is set on success.
    /// </summary>
    private sealed record PairingOutcome(MeshHandshakeResult? Result, string? Source);

    /// <summary>
    /// Exactly one field is set: the peer's next envelope, or the refusal reason in its place.
    /// </summary>
    private sealed record Expected(MeshEnvelope? Envelope, string? Refusal);
}
