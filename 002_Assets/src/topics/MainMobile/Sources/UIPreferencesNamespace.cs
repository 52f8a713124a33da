// topics/MainMobile/Sources/MainMobileFlowController.cs imports this namespace but uses no type from it.
// A C# namespace exists only when it holds a type, so this one internal marker
// keeps that using directive compiling; nothing refers to it.
namespace UI.Preferences
{
    internal static class UIPreferencesNamespaceMarker
    {
    }
}
