using CommunityToolkit.Mvvm.ComponentModel;
using IOPath = System.IO.Path;

namespace NorraTia.App.Services;

/// <summary>Per-check preflight verdict. Pure (no host/HAL coupling) so a test reads it as a DTO.</summary>
public sealed record PreflightResult(PreflightStatus Status, string Detail)
{
    /// <summary>
    /// Each factory pins Status to its named outcome. Detail is stored unchanged for every status,
    /// including Passed.
    /// </summary>
    public static PreflightResult Passed(string detail) => new(PreflightStatus.Passed, detail);
    public static PreflightResult Warning(string detail) => new(PreflightStatus.Warning, detail);
    public static PreflightResult Failed(string detail) => new(PreflightStatus.Failed, detail);
}
