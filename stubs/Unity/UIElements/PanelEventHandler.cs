// Stand-in for UnityEngine.UIElements' PanelEventHandler (Unity does not run here): present as a component; the host
// delivers clicks to elements itself.
namespace UnityEngine.UIElements
{
    public class PanelEventHandler : MonoBehaviour
    {
    }
}
