namespace NorraTia.App.Services;

/// <summary>
/// Host platform predicates for path and surface decisions, supplied by the composition root so the
/// shared UI assemblies do not read <c>OperatingSystem</c> themselves. Tests supply their own implementation.
/// </summary>
public interface IPlatformInfo
{
    /// <summary>True only on a macOS (Darwin) host.</summary>
    bool IsMacOS { get; }

    /// <summary>True only on a Windows host.</summary>
    bool IsWindows { get; }

    /// <summary>True only on a Linux host.</summary>
    bool IsLinux { get; }

    /// <summary>True only on a phone or tablet host (Android today).</summary>
    bool IsMobile { get; }

    /// <summary>True on a desktop host.</summary>
    bool IsDesktop { get; }
}
