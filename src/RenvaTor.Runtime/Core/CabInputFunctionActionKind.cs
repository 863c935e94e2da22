/*
 * Whether a cab input function action is a key or forces a state.
 */
namespace RenvaTor.Runtime.Core;

internal enum CabInputFunctionActionKind
{
    Key = 0,
    ForceState = 1,
}
