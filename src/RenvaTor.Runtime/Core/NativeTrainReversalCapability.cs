/*
 * Rules triggered by BeforeTrainReversal, or whose action TrainReversalActions.Family accepts,
 * need engine version 16; all other rules need 0.
 */
namespace RenvaTor.Runtime.Core;
internal static class NativeTrainReversalCapability
{
    internal const int EngineVersion = 16;
    internal static bool Hook(string trigger, string action) =>
        trigger == "BeforeTrainReversal" || TrainReversalActions.Family(action);
    internal static int Minimum(string trigger, string action) =>
        Hook(trigger, action) ? EngineVersion : 0;
}
