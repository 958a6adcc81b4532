// Names that the plug-in's using lines import (ShopPublic.4.cs, CatalogState.cs, ShopPublic.7.cs,
// ShopPublic.8.cs) while nothing from them is called; they only need to exist.
namespace NorreRo.Plugin.Shop.Infrastructure { }
namespace NorreRo.Plugin.Shop.ShopTheme.GallerySlider { }
namespace NorreRo.Plugin.Shop { internal static class ShopSchema { } }
