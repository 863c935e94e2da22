namespace RenvaTor.Runtime.Core;

/// <summary>
/// A queued change that names only the id of the row it concerns, such as a removal.
/// </summary>
internal sealed record IdPayload<T>(T Id);
