// Stand-in for the FenmeFen namespaces that are only imported (Extensions, FCU, FCU.Model, CR, Shared, SVGMeshUnity): nothing in them is used.
namespace FenmeFen.Extensions
{
    internal static class NamespaceMarker
    {
    }
}

namespace FenmeFen.FCU
{
    internal static class NamespaceMarker
    {
    }
}

namespace FenmeFen.FCU.Model
{
    internal static class NamespaceMarker
    {
    }
}

namespace FenmeFen.CR
{
    internal static class NamespaceMarker
    {
    }
}

namespace FenmeFen.Shared
{
    internal static class NamespaceMarker
    {
    }
}

namespace FenmeFen.SVGMeshUnity
{
    internal static class NamespaceMarker
    {
    }
}
