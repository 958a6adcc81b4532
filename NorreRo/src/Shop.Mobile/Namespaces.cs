// Namespaces the app's files import (Shops.xaml.cs and ShopDetail.xaml.cs: Shop.ViewModels; DetailPage.xaml.cs:
// Shop.ModalViews) and use nothing from.
namespace Shop.ViewModels { }
namespace Shop.ModalViews { }
