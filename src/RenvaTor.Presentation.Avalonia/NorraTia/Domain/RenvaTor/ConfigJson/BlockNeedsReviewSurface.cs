namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>The surface a block configuration is read for.</summary>
public enum BlockNeedsReviewSurface
{
    BlockList,
}
