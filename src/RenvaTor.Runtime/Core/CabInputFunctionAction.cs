namespace RenvaTor.Runtime.Core;

/// <summary>
/// A function action from a cab: the function number, whether it is a key press or a forced state,
/// and the key's state or the state to force.
/// </summary>
internal readonly record struct CabInputFunctionAction(int Number, CabInputFunctionActionKind Kind, bool Operand);
