using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

// Bounds pairing admission at the transport boundary: a per-source and a total
// attempt limit per window, so the 000000-999999 PIN space cannot be brute forced
// even though this deliberately has no PIN lockout.
internal sealed class MeshPairingGate(int perSource, int total, TimeSpan window)
{
    private const int MaximumSources = 256;
    private const int MaximumFailures = 3;

    private readonly object gate = new();
    private readonly Dictionary<string, int> sources = new(StringComparer.Ordinal);
    private DateTimeOffset? windowStarted;
    private int attempts;
    private string pin = NewPin();
    private int failures;
    private DateTimeOffset? offeredUntil;

    // PIN entropy is therefore 10^6 per offering window.
    internal static string NewPin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

    internal MeshSessionPin Offer(DateTimeOffset now)
    {
        lock (gate)
        {
            offeredUntil = now + MeshTransportProtocol.SessionPinOffer;
            // Remaining guesses are counted from the failure limit, so an offer after one failure
            // reports 2.
            return new(pin, 3 - failures, offeredUntil.Value);
        }
    }

    internal string? OfferedPin(DateTimeOffset now)
    {
        // Once the offer expires or the PIN is retired, no PIN is returned, so no proof can match.
        lock (gate) return offeredUntil is { } until && now < until ? pin : null;
    }

    internal bool TryAdmit(string source, DateTimeOffset now)
    {
        lock (gate)
        {
            // A clock that moved backwards also starts a new window, so a step back cannot stretch
            // the old window's counts.
            if (windowStarted is not { } started || now - started >= window || now < started)
            {
                windowStarted = now;
                attempts = 0;
                sources.Clear();
            }
            sources.TryGetValue(source, out var remembered);
            // Once 256 distinct sources are tracked, only sources already seen can be admitted
            // until the window resets.
            if (attempts >= total || remembered >= perSource || (remembered == 0 && sources.Count >= MaximumSources)) return false;
            attempts++;
            sources[source] = remembered + 1;
            return true;
        }
    }

    internal void Failed(DateTimeOffset now)
    {
        lock (gate)
        {
            // A third local proof failure retires this PIN to a fresh one before
            // another guess; an accepted proof resets the count.
            if (++failures < MaximumFailures) return;
            pin = NewPin();
            failures = 0;
            // The new PIN is not offered until Offer is called again.
            offeredUntil = null;
        }
    }

    internal void Succeeded()
    {
        lock (gate) failures = 0;
    }
}
