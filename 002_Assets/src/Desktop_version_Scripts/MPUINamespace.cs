// Desktop_version_Scripts/DesktopSetupFlowController.cs imports this namespace but uses no type from it.
// A C# namespace exists only when it holds a type, so this one internal marker
// keeps that using directive compiling; nothing refers to it.
namespace MPUI
{
    internal static class MPUINamespaceMarker
    {
    }
}
