namespace RenvaTor.Runtime.Core;

/// <summary>
/// Names one saved layout-state record exactly: its id, its schema version and the SHA-256 of its
/// bytes.
/// </summary>
internal sealed record SavedCheckpointReference(Guid Id, int SchemaVersion, string RecordSha256);
