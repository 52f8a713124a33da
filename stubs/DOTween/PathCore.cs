// Stand-in for DOTween's namespace DG.Tweening.Plugins.Core.PathCore, which MfgFrequency only imports.
namespace DG.Tweening.Plugins.Core.PathCore
{
    internal static class NamespaceMarker
    {
    }
}
