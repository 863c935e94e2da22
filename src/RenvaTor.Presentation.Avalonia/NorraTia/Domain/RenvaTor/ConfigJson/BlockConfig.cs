namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>The editor's block section of a behavioral config blob.</summary>
public sealed class BlockConfig
{
}
