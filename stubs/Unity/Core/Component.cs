// Stand-in for UnityEngine's Component (Unity does not run here): belongs to a GameObject and forwards lookups to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        internal override string NameCore
        {
            get => m_GameObject?.name ?? string.Empty;
            set
            {
                if (m_GameObject is not null)
                {
                    m_GameObject.name = value;
                }
            }
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);

        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);

        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type);

        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);

        public Component GetComponentInParent(Type type, bool includeInactive) => m_GameObject.GetComponentInParent(type, includeInactive);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInParent(type, includeInactive);

        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();

        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        // Brings the lifecycle up to date with the object's activation (MonoBehaviour does the work).
        internal virtual void RefreshState()
        {
        }

        internal override void DestroyCore()
        {
            m_GameObject?.m_Components.Remove(this);
            base.DestroyCore();
        }
    }
}
