// Stand-in for UnityEngine.EventSystems' input modules (Unity does not run here): the host dispatches events itself.
namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        /// <summary>
        /// Does nothing, also in StandaloneInputModule, which in Unity reads input and sends
        /// events.
        /// </summary>
        public virtual void Process()
        {
        }

        public virtual bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }
    }

    public class StandaloneInputModule : BaseInputModule
    {
        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;
    }
}
