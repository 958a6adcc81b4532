// Names that the plug-in's using lines import (ShopPublic.CatalogPage.cs, CatalogState.cs, ShopPublic.Related.cs,
// DocLine.cs) while nothing from them is called; they only need to exist.
namespace NorreRo.Plugin.Shop.Infrastructure { }
namespace NorreRo.Plugin.Shop.ShopTheme.GallerySlider { }
namespace NorreRo.Plugin.Shop { internal static class ShopSchema { } }
