// Stand-in for UnityEngine.EventSystems' RaycastResult (Unity does not run here).
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        private GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
            set { m_GameObject = value; }
        }

        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public int displayIndex;

        public bool isValid => module != null && gameObject != null;

        public void Clear()
        {
            this = default;
        }

        public override string ToString()
        {
            // Unity's version also prints further fields, such as the world position and normal
            // and the screen position.
            return isValid ? "Name: " + gameObject + "\nmodule: " + module + "\ndistance: " + distance + "\ndepth: " + depth : string.Empty;
        }
    }
}
