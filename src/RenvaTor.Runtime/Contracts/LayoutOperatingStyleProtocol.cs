using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The wire protocol that says whether a layout runs Operations (route requests,
/// clearance, block passage — Trackside's reason for existing) or Home (open running;
/// Trackside stays out entirely).
///
/// Two encodings, because a train protocol version is a counter and a worktable speaks
/// a boolean:
/// <para>
/// <b>A train speaks the train protocol version</b> — a small counter going up one per
/// change a device must understand
/// (<c>RenvaTor.Runtime.Contracts.TrainProtocol.Current</c>): <c>1</c> adds
/// <c>simulateWiFiConditions</c> on the handshake, <c>2</c> adds
/// <see cref="Field"/> on every identity report, and any integer above
/// <c>TrainProtocol.Current</c> means "speak a later dialect than mine, accepted." So
/// <c>TrainProtocol.Current</c> doubles as the highest operating-style encoding a
/// session's two endpoints understand.
/// </para>
/// <para>
/// <b>A worktable speaks a boolean</b> —
/// <c>LayoutTransitionRequest.SupportsOperations</c>. Trackside is part of the same
/// single-PC install as Layout, so they always run the same build; there is no older
/// Trackside to be compatible with. Widening that field to a multi-valued string would
/// make every reader guess what an unrecognized value means.
/// </para>
/// <para>
/// A train's encoding is chosen per device, not per layout:
/// <c>TrainProtocol.UsesStyleText(version)</c> is <c>true</c> only once both endpoints
/// understand <see cref="Field"/> — and version 2 arrives on the same handshake that
/// starts every authoritative session, so in practice a layout running either style
/// carries <see cref="Field"/> and the second, finer distinction between the two operating
/// styles is never lost.
/// </para>
/// </summary>
public static class LayoutOperatingStyleProtocol
{
    /// <summary>
    /// The identity field a device that understands operating-style text reports in
    /// place of the boolean. A field name specific to this project, per the contract
    /// doc's rule against proposing JMRI names.
    /// </summary>
    public const string Field = "operatingStyle";

    /// <summary>A layout running JMRI with nothing else in charge of it.</summary>
    public const string Home = "Home";

    /// <summary>A layout with a dispatcher: Trackside owns trains, turnouts, and detection.</summary>
    public const string Operations = "Operations";

    /// <summary>
    /// What a device that reports nothing is taken to mean. Deliberately not the wire
    /// default of <c>supportsOperations: false</c>: that boolean's meaning predates this
    /// contract, the JMRI automation layered on top of it guards on Operations layouts
    /// only, and a layout with no dispatcher authors no transition requests at all — so
    /// defaulting an unknown device to Home would quietly disarm that guard fleet-wide
    /// until someone set the property by hand. A layout with something authoring
    /// transition requests is, by definition, an Operations layout.
    /// </summary>
    public const string WhenNotStated = Operations;

    /// <summary>
    /// The longest style text a device is allowed: generous for the two words above,
    /// which is all either side defines.
    /// </summary>
    public const int MaximumLength = 32;

    /// <summary>The style that the boolean a worktable reports stands for.</summary>
    public static string FromSupportsOperations(bool supportsOperations) =>
        supportsOperations ? Operations : Home;

    /// <summary>
    /// The canonical spelling of what a device reported, or <see langword="null"/> for
    /// anything unrecognized — which is never guessed at: doing so would let one device's
    /// typo silently become the other style.
    /// </summary>
    public static string? Canonical(string? stated)
    {
        // Matching ignores case but nothing else, so "home" and "HOME" are accepted while " Home"
        // with padding or "Homes" is not. A null statement never equals either constant and falls
        // through to the end.
        if (string.Equals(stated, Home, StringComparison.OrdinalIgnoreCase))
        {
            // Returns the constant rather than the input, so callers always see one spelling:
            // "HOME" comes back as "Home".
            return Home;
        }

        // Home is checked first, but the order does not matter because the two words can never
        // both match one input.
        if (string.Equals(stated, Operations, StringComparison.OrdinalIgnoreCase))
        {
            // Same normalization as Home: "operations" comes back as "Operations".
            return Operations;
        }

        // Null, empty, padded or unknown text all end here. Resolve turns every one of them into
        // Operations, so IsHome is true only for a case-insensitive exact "Home".
        return null;
    }

    /// <summary>
    /// What a device reported, settled to a definite style — an absent or unrecognized
    /// statement resolves to <see cref="WhenNotStated"/> rather than to nothing, because
    /// a caller acting on it always needs an answer.
    /// </summary>
    public static string Resolve(string? stated) =>
        Canonical(stated) ?? WhenNotStated;

    /// <summary>True when what a device reported resolves to an unattended-JMRI layout.</summary>
    public static bool IsHome(string? stated) => Resolve(stated) == Home;
}
