// Stand-in for UnityEngine.UIElements' StyleSheet (Unity does not run here): an asset reference; no styling is applied.
namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
    }
}
