namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>How a turntable orients a train; only the default is named.</summary>
public enum OrientationStrategy
{
    Default,
}
