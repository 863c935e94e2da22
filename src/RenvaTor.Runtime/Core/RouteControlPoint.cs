namespace RenvaTor.Runtime.Core;

/// <summary>The control point (CTC machine) an interlocking route is worked from.</summary>
internal sealed record RouteControlPoint(Guid Id, string Name);
