// Stand-in for UnityEngine's GameObject (Unity does not run here): components, activation, tags, hierarchy search.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal SceneState m_Scene;
        private Transform m_Transform;
        private string m_Tag = "Untagged";

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            components = components ?? Type.EmptyTypes;
            m_Transform = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_Scene = PlayerLoop.TargetScene;
            m_Scene.Roots.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public string tag
        {
            get => m_Tag;
            // This stub accepts any string as a tag and turns null or empty into Untagged, whereas
            // Unity rejects a tag that is not defined in the tag manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This stub stores any integer, whereas Unity allows only layers from 0 to 31 and reports
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }

        public Scene scene => new Scene(m_Transform.root.m_GameObject.m_Scene);

        /// <summary>
        /// This stub only compares strings, whereas Unity reports an error when the tag compared
        /// against is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }

            m_ActiveSelf = value;
            RefreshTree();
        }

        // Runs Awake/OnEnable/OnDisable wherever the activation state changed, down the tree.
        internal void RefreshTree()
        {
            foreach (Component component in m_Components.ToArray())
            {
                component.RefreshState();
            }

            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.m_GameObject.RefreshTree();
            }
        }

        internal void SendToLive(string message)
        {
            foreach (Component component in m_Components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.m_Live && !behaviour.m_Destroyed)
                {
                    Messages.Send(behaviour, message);
                }
            }
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    UseRectTransform();
                    return m_Transform;
                }

                return null;
            }

            for (Type t = componentType; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && GetComponent(t) is not null)
                {
                    Debug.LogWarning("The component " + componentType.Name + " can't be added because " + name + " already contains the same component.");
                    return null;
                }
            }

            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) is null)
                    {
                        AddComponent(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            SerializedFields.GiveInstances(component);
            Attach(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.AddBehaviour(behaviour);
            }

            component.RefreshState();
        }

        internal void UseRectTransform()
        {
            Transform old = m_Transform;
            var rect = new RectTransform { m_GameObject = this };
            rect.TakeOver(old);
            m_Components[0] = rect;
            m_Transform = rect;
            old.m_Destroyed = true;
            PlayerLoop.Unregister(old);
        }

        internal void MoveToScene(SceneState scene)
        {
            m_Scene?.Roots.Remove(this);
            m_Scene = scene;
            scene.Roots.Add(this);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_Components)
            {
                if (!component.m_Destroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component is not null;
        }

        public Component[] GetComponents(Type type) => m_Components.FindAll(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        public T[] GetComponents<T>() => Convert<T>(new List<Component>(GetComponents(typeof(T)))).ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(type, includeInactive, found, true);
            }

            return found.Count > 0 ? found[0] : null;
        }

        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(type, includeInactive, found, false);
            }

            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Convert<T>(new List<Component>(GetComponentsInChildren(typeof(T), includeInactive))).ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            Component[] found = GetComponentsInParent(type, includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
            {
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                {
                    found.AddRange(t.m_GameObject.GetComponents(type));
                }
            }

            return found.ToArray();
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => Convert<T>(new List<Component>(GetComponentsInParent(typeof(T), includeInactive))).ToArray();

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            found.AddRange(GetComponents(type));
            foreach (Transform child in m_Transform.m_Children)
            {
                if (firstOnly && found.Count > 0)
                {
                    return;
                }

                if (includeInactive || child.m_GameObject.m_ActiveSelf)
                {
                    child.m_GameObject.CollectInChildren(type, includeInactive, found, firstOnly);
                }
            }
        }

        private static List<T> Convert<T>(List<Component> components) => components.ConvertAll(c => (T)(object)c);

        // Every object of the loaded scenes, then of DontDestroyOnLoad, depth first in sibling order.
        internal static IEnumerable<GameObject> All()
        {
            var scenes = new List<SceneState>(PlayerLoop.LoadedScenes) { PlayerLoop.DontDestroyScene };
            var stack = new Stack<GameObject>();
            foreach (SceneState scene in scenes)
            {
                for (int i = scene.Roots.Count - 1; i >= 0; i--)
                {
                    stack.Push(scene.Roots[i]);
                }

                while (stack.Count > 0)
                {
                    GameObject go = stack.Pop();
                    yield return go;
                    for (int i = go.m_Transform.m_Children.Count - 1; i >= 0; i--)
                    {
                        stack.Push(go.m_Transform.m_Children[i].m_GameObject);
                    }
                }
            }
        }

        // An active object by name, or by path ("a/b", "/root/child").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            bool rooted = name[0] == '/';
            string[] parts = name.Trim('/').Split('/');
            string rest = string.Join("/", parts, 1, parts.Length - 1);
            foreach (GameObject go in All())
            {
                if (go.name != parts[0] || !go.activeInHierarchy || (rooted && go.m_Transform.m_Parent is not null))
                {
                    continue;
                }

                Transform found = rest.Length == 0 ? go.m_Transform : go.m_Transform.Find(rest);
                if (found is not null && found.m_GameObject.activeInHierarchy)
                {
                    return found.m_GameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// This stub gives null for a tag that is not defined, whereas Unity throws for such a tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in All())
            {
                if (go.activeInHierarchy && go.m_Tag == tag)
                {
                    return go;
                }
            }

            return null;
        }

        internal override void DestroyCore()
        {
            Transform parent = m_Transform.m_Parent;
            if (parent is not null)
            {
                parent.m_Children.Remove(m_Transform);
            }
            else
            {
                m_Scene?.Roots.Remove(this);
            }

            foreach (Component component in m_Components.ToArray())
            {
                if (!(component is Transform))
                {
                    PlayerLoop.DestroyNow(component);
                }
            }

            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                PlayerLoop.DestroyNow(child.m_GameObject);
            }

            PlayerLoop.DestroyNow(m_Transform);
            base.DestroyCore();
            if (parent is not null && !parent.m_GameObject.m_Dying)
            {
                parent.m_GameObject.SendToLive("OnTransformChildrenChanged");
            }
        }
    }
}
