namespace NorraTia.App.Services;

/// <summary>Whether this session is a simulation or will drive real trains.</summary>
public sealed record CtcDriveSession(CtcDriveKind Kind, Guid SessionId, string Profile, bool Found);
