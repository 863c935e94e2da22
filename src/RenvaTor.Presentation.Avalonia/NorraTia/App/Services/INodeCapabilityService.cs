namespace NorraTia.App.Services;

public sealed record NodeBenchmark(double CpuScore, double GpuScore, int MemoryMb, double NetworkLatencyMs, bool HasHardware);

public sealed record NodeCapabilityDetail(string Label, string Value, string? Note = null)
{
    // Las notas explicativas sólo se renderizan cuando existen, para no añadir ruido en pantalla.
    public bool HasNote => !string.IsNullOrEmpty(Note);
}

/// <summary>
/// Benchmark is null until this node has been calibrated; IsCalibrated reflects that.
/// </summary>
public sealed record NodeCapabilityView(string NodeName, string ConfigTier, NodeBenchmark? Benchmark, IReadOnlyList<MeshWorkloadCategory> AssignedWorkloads)
{
    private readonly string? _cpuScoreText;
    private readonly string? _gpuScoreText;

    public bool IsCalibrated => Benchmark is not null;

    // Valores extendidos calculados de la misma calibración, separados del perfil simple.
    public IReadOnlyList<NodeCapabilityDetail> Details { get; init; } = [];

    public string? AssignmentNote { get; init; }

    public string? ReportNote { get; init; }

    // Indica al panel que ya hay un nodo distribuido en ejecución, para gobernar la acción de distribución.
    public bool IsRunning { get; init; }

    /// <summary>
    /// An init value overrides the formatted score; otherwise the CPU score uses the current
    /// culture with one decimal, and it is empty without a benchmark.
    /// </summary>
    public string CpuScoreText
    {
        get => _cpuScoreText ?? Benchmark?.CpuScore.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) ?? "";
        init => _cpuScoreText = value;
    }

    /// <summary>
    /// Same rule as the CPU text: an explicit value wins, and a missing benchmark gives an empty
    /// string.
    /// </summary>
    public string GpuScoreText
    {
        get => _gpuScoreText ?? Benchmark?.GpuScore.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) ?? "";
        init => _gpuScoreText = value;
    }

    /// <summary>
    /// Known categories get display names, for example Ai shows as "AI" and HardwareIo as "Hardware
    /// I/O"; unknown values fall back to the enum name, and an empty list shows "None".
    /// </summary>
    public string AssignedWorkloadsText => AssignedWorkloads.Count > 0
        ? string.Join(", ", AssignedWorkloads.Select(workload => workload switch
        {
            MeshWorkloadCategory.Sequencer => "Sequencer",
            MeshWorkloadCategory.Compute => "Compute",
            MeshWorkloadCategory.Ai => "AI",
            MeshWorkloadCategory.Presentation => "Presentation",
            MeshWorkloadCategory.HardwareIo => "Hardware I/O",
            _ => workload.ToString()
        }))
        : "None";
}

/// <summary>
/// Accepted reports whether a calibration was started; Message carries the text shown to the
/// operator.
/// </summary>
public sealed record NodeCalibrationRequest(bool Accepted, string Message);

public interface INodeCapabilityService
{
    Task<NodeCapabilityView> GetLocalNodeCapabilityAsync(CancellationToken cancellationToken = default);

    // La calibración es una acción deliberada del operador: por defecto no está disponible.
    Task<NodeCalibrationRequest> RunBenchmarkAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new NodeCalibrationRequest(false, "This computer's benchmark cannot be run again from here."));
}
