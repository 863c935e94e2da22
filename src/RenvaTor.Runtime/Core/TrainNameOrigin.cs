/*
 * Seven train name origins, numbered zero to six; an unset value reads Default.
 */
namespace RenvaTor.Runtime.Core;

internal enum TrainNameOrigin
{
    Default,
    Initial,
    LegacyGenerated,
    Operator,
    System,
    Typed,
    User,
}
