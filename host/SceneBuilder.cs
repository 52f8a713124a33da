using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Quarira.Host
{
    // What a scene file holds, made by code: objects at the paths the scripts look up, with the components they read.
    public static class SceneBuilder
    {
        // The object at a slash path ("Canvas/Home/Title"), made with its missing parents (plain UI objects), plus the given components.
        public static GameObject Ui(string path, params Type[] components)
        {
            Transform parent = null;
            GameObject current = null;
            foreach (string name in path.Split('/'))
            {
                Transform existing = parent != null ? parent.Find(name) : FindRoot(name);
                current = existing != null ? existing.gameObject : new GameObject(name, typeof(RectTransform));
                if (existing == null && parent != null)
                {
                    current.transform.SetParent(parent, false);
                }

                parent = current.transform;
            }

            foreach (Type component in components)
            {
                if (current.GetComponent(component) == null)
                {
                    current.AddComponent(component);
                }
            }

            return current;
        }

        public static T Ui<T>(string path) where T : Component
        {
            return Ui(path, typeof(T)).GetComponent<T>();
        }

        // The EventSystem every uGUI scene holds.
        public static EventSystem AddEventSystem()
        {
            return Ui<EventSystem>("EventSystem");
        }

        private static Transform FindRoot(string name)
        {
            foreach (GameObject root in UnityHost.RootObjects)
            {
                if (root.name == name)
                {
                    return root.transform;
                }
            }

            return null;
        }
    }
}
