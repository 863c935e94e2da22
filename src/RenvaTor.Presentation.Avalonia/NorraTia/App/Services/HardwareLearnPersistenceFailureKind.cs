namespace NorraTia.App.Services;

/// <summary>Why saving or reading a persisted learn session failed.</summary>
public enum HardwareLearnPersistenceFailureKind
{
    Unspecified,
    NotFound,
}
