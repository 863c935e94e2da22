namespace RenvaTor.Runtime.Core;

/// <summary>
/// How a calibration run spends its budget.
/// </summary>
internal sealed record NodeCalibrationOptions
{
    /// <summary>
    /// How long the process must be up before the first run.
    /// </summary>
    internal TimeSpan StartupSettle { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long one probe is allowed to run before it reports.
    /// </summary>
    internal TimeSpan ProbeBudget { get; init; } = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// The longest stretch one slice does real work before it yields.
    /// </summary>
    internal TimeSpan SliceBusy { get; init; } = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// The rest taken after every slice, so one benchmark is not a load spike.
    /// </summary>
    internal TimeSpan Rest { get; init; } = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Hard ceiling on the units one slice may complete, whatever the clock says. This
    /// is what keeps a probe finite under a clock that stops (a paused or mocked
    /// provider): a per-slice stopwatch could otherwise never expire.
    /// </summary>
    internal int MaximumUnitsPerSlice { get; init; } = 4096;

    /// <summary>
    /// Drives the probe budget and the run timestamps. Slice timing always uses the system
    /// stopwatch.
    /// </summary>
    internal TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>
    /// Called after every slice, so a pacer that never waits removes the rest.
    /// </summary>
    internal INodeBenchmarkPacer Pacer { get; init; } = SystemNodeBenchmarkPacer.Instance;

    /// <summary>
    /// Reads memory in MB, or null where no probe exists. Injected rather than
    /// taken from <see cref="NodeAvailableMemory"/> directly.
    /// </summary>
    internal Func<int?> SampleMemoryMb { get; init; } = NodeAvailableMemory.SampleMb;

    /// <summary>
    /// Hook called once per probe before it runs.
    /// </summary>
    internal Action<string>? BeforeProbe { get; init; }
}
