namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// A resume decision: which recovery path is selected, from which sequence, and whether
/// a gap was detected.
/// </summary>
internal readonly record struct OpsMirrorResumeDecision(OpsMirrorResume Mode, ulong FromSeq, bool Gap);
