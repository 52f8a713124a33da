// Stand-in for the namespace "MPUIKit" that some flows import (the plug-in's own is MPUIKIT); nothing in it is used.
namespace MPUIKit
{
    internal static class NamespaceMarker
    {
    }
}
