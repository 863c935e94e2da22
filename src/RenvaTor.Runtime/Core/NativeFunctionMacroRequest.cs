namespace RenvaTor.Runtime.Core;

/// <summary>
/// One request to run a vehicle's function macro for a new function state.
/// </summary>
internal sealed record NativeFunctionMacroRequest(Guid VehicleId, RuntimeDecoderFunctionMacro Macro, bool On)
{
    /// <summary>
    /// The roster body whose actions this state orders.
    /// </summary>
    internal Guid? BodyId => On ? Macro.OnBodyId : Macro.OffBodyId;
    /// <summary>
    /// The Module whose actions this state orders. Null when the package carries none: nothing runs.
    /// </summary>
    internal Guid? ModuleId => On ? Macro.OnModuleId : Macro.OffModuleId;
    /// <summary>
    /// The ordering ledger's key — one per vehicle and role, case-insensitively.
    /// </summary>
    internal (Guid VehicleId, string Role) StateKey => (VehicleId, Macro.Role.ToUpperInvariant());
}
