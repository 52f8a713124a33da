// Stand-in for UnityEngine namespaces that some files only import (UnityEngine.Audio, UnityEngine.Playables): nothing in them is used.
namespace UnityEngine.Audio
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Playables
{
    internal static class NamespaceMarker
    {
    }
}
