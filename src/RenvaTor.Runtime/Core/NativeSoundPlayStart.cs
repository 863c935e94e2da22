namespace RenvaTor.Runtime.Core;

/// <summary>The result of starting a sound: the running playback, or why it could not start.</summary>
internal sealed record NativeSoundPlayStart(INativeSoundPlay? Play, string? Refusal);
