namespace RenvaTor.Runtime.Core;

/// <summary>Which end of its block a train faces: toward the block's start or toward its end.</summary>
public enum TrainFacingOrientation
{
    TowardBlockStart,
    TowardBlockEnd,
}
