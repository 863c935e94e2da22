namespace RenvaTor.Runtime.Contracts;

/// <summary>A catalog result that can carry the refusal's detail text.</summary>
public interface ICatalogRefusalDetail<out TResult>
{
    TResult WithDetail(string detail);
}
