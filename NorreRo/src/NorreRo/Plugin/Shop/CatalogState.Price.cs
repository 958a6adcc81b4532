namespace NorreRo.Plugin.Shop;

internal sealed partial record CatalogState
{
    /// <summary>A price floor or ceiling is set.</summary>
    public bool HasPrice => PriceMin is not null || PriceMax is not null;
}
