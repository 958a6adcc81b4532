// Stands in for the NorreRo host: the program's start. It creates the shop plug-in and serves it (see PluginHost.Build).
using NorreRo.Host;
using NorreRo.Plugin.Shop;

PluginHost.Build(new ShopPlugin(), args).Run();
