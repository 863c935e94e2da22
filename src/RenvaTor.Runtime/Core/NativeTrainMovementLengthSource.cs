/*
 * Names the origin of a captured train length; the facts builder carries it alongside that length.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTrainMovementLengthSource
{
    FormedTrain,
    RenginePhysicalFormationReport,
    ScaleConvertedPrototype,
    SummedModelInventory,
    SummedPackageComposition,
}
