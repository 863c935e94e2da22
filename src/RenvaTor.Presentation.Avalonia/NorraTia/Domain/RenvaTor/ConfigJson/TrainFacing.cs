namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>Which way a train faces on approach; only the default is named.</summary>
public enum TrainFacing
{
    Unspecified,
}
