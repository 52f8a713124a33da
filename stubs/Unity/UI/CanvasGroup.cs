// Stand-in for UnityEngine's CanvasGroup (Unity does not run here): its values are read by Selectable.IsInteractable.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
