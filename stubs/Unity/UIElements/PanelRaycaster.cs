// Stand-in for UnityEngine.UIElements' PanelRaycaster (Unity does not run here): present as a component only.
namespace UnityEngine.UIElements
{
    public class PanelRaycaster : MonoBehaviour
    {
    }
}
