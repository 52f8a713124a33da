// Stand-in for UnityEngine.EventSystems' UIBehaviour, the base of every UI component (Unity does not run here).
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unity's UIBehaviour also has OnBeforeTransformParentChanged, OnDidApplyAnimationProperties
    /// and OnCanvasHierarchyChanged as empty virtual methods. This stub does not declare them.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnValidate()
        {
        }

        protected virtual void Reset()
        {
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        protected virtual void OnTransformParentChanged()
        {
        }

        protected virtual void OnCanvasGroupChanged()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        public bool IsDestroyed()
        {
            return this == null;
        }
    }
}
