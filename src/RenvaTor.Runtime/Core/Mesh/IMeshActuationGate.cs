namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// A fail-fast check an accessory turnout or signal command adds to its own path so it cannot dispatch
/// against a dead, unreachable, or entirely absent sequencer, or one serving a different layout than the
/// switch decoders driven are wired to, without this project taking any new dependency on the authority
/// module that owns the real guard. Reasons: CONFIG-CC-CONTROL-PLANE.
/// </summary>
internal interface IMeshActuationGate
{
    /// <summary>Captures the current campaign instance for a chain start; a crossing chain still sees a
    /// hard stop on its very next target through <see cref="Check"/>.</summary>
    string Capture(Guid layoutId);

    /// <summary>Null while acceptance is current; otherwise an operator-facing reason.</summary>
    string Check(string token, Guid layoutId);
}
