namespace NorraTia.App.Services.Pairing
{
    /// <summary>
    /// Event payload when the coordinator has accepted a fresh or restored pairing.
    /// </summary>
    /// <param name="BaseAddress">The secured sidecar origin now used by the transport.</param>
    /// <param name="HostPort">The authority component of that origin.</param>
    /// <param name="Origin">The sidecar policy origin identifier for this credential.</param>
    /// <param name="ExpiresAt">Absolute expiry of the persisted pairing credential.</param>
    /// <param name="SessionAuthority">The exact authenticated crew-device authority.</param>
    public sealed record PairedEventArgs(
        string BaseAddress,
        string HostPort,
        string Origin,
        DateTimeOffset ExpiresAt,
        PairedSessionAuthority SessionAuthority)
    {
        /// <summary>
        /// Compatibility projection of <see cref="SessionAuthority"/>.
        /// </summary>
        public PairedOperateAuthority Authority => SessionAuthority.OperateAuthority;
    }
}
