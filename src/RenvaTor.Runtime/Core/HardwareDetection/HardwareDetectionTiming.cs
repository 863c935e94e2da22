namespace RenvaTor.Runtime.Core.HardwareDetection
{
    /// <summary>
    /// Hardware detection's settle and timeout windows, one place.
    /// 
    /// - DccExBoot: the wait for a DCC-EX command station to boot.
    /// - ProbeSettle: the settle before a probe's answer is read.
    /// - ModeSetSettle: the settle after the PR3 OPC_MODE_SET write.
    /// - LocoNetDrain: the LocoNet drain window.
    /// - DrainSlice: one bounded slice inside the drain.
    /// - SerialLineRead: the wait for a line on a serial link.
    /// - BroadcastWindow: the UDP wait for a server reply.
    /// - TcpConnect: the TCP connect budget.
    /// - TcpExchange: the TCP answer budget.
    /// - DnsSdWindow: the DNS-SD answer wait.
    /// </summary>
    public sealed record HardwareDetectionTiming
    {
        /// <summary>
        /// Every window is init-only. Derive variants from Default or Immediate with a
        /// with-expression.
        /// </summary>
        public TimeSpan DccExBoot { get; init; } = TimeSpan.FromSeconds(2.5);
        public TimeSpan ProbeSettle { get; init; } = TimeSpan.FromMilliseconds(500);
        public TimeSpan ModeSetSettle { get; init; } = TimeSpan.FromMilliseconds(200);
        public TimeSpan LocoNetDrain { get; init; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// At the defaults, the one-second drain spans 20 slices of 50 ms.
        /// </summary>
        public TimeSpan DrainSlice { get; init; } = TimeSpan.FromMilliseconds(50);
        public TimeSpan SerialLineRead { get; init; } = TimeSpan.FromSeconds(2);
        public TimeSpan BroadcastWindow { get; init; } = TimeSpan.FromSeconds(2);
        public TimeSpan TcpConnect { get; init; } = TimeSpan.FromSeconds(1);
        public TimeSpan TcpExchange { get; init; } = TimeSpan.FromSeconds(1);
        public TimeSpan DnsSdWindow { get; init; } = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// One shared instance; its init-only properties cannot be changed after construction.
        /// </summary>
        public static HardwareDetectionTiming Default { get; } = new HardwareDetectionTiming();

        /// <summary>Zero windows, for tests that must not wait.</summary>
        public static HardwareDetectionTiming Immediate { get; } = new HardwareDetectionTiming
        {
            DccExBoot = TimeSpan.Zero, ProbeSettle = TimeSpan.Zero, ModeSetSettle = TimeSpan.Zero,
            LocoNetDrain = TimeSpan.Zero, DrainSlice = TimeSpan.Zero, SerialLineRead = TimeSpan.Zero,
            BroadcastWindow = TimeSpan.Zero, TcpConnect = TimeSpan.Zero,
            TcpExchange = TimeSpan.Zero, DnsSdWindow = TimeSpan.Zero,
        };
    }
}
