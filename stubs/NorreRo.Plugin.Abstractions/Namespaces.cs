// Stand-in for the NorreRo host's plug-in SDK: the namespaces the plug-in imports.
namespace NorreRo.Plugin.Abstractions { internal static class NamespaceMarker { } }
namespace NorreRo.Plugin.Buffered { internal static class NamespaceMarker { } }
namespace NorreRo { internal static class NamespaceMarker { } }
