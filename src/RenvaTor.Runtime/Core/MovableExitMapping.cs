namespace RenvaTor.Runtime.Core;

/// <summary>Which track of a movable device serves one layout exit.</summary>
internal sealed record MovableExitMapping(int Exit, int Track);
